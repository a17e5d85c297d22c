using System;
using System.Collections.Generic;
using System.Linq;
using DMigration.NamedPipeProtocol;

namespace MigrationTool.Transfer.Core
{
    public enum CoreItemType
    {
        COREFILE = 1,
        COREDIR = 2,
        // Used as the recent-files window in days.
        SystemBackFileSystem = 30
    }

    /// <summary>
    /// Transfer state; the order matters: None &lt; Transferring &lt; the final states.
    /// </summary>
    public enum CoreItemStatus
    {
        None,
        Transferring,
        Finished,
        Canceled,
        Failed
    }

    public enum CoreTransferErrorType
    {
        None,
        FileIsUsed
    }

    public enum ErrorType
    {
        None,
        FileIsUsed
    }

    public enum CompressionStrategy
    {
        MemoryStream,
        File
    }

    /// <summary>
    /// A transferable item of a file tree; the ID of a file is its full path on the old PC.
    /// </summary>
    public class CoreItemInfo
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string DisplayName { get; set; }
        public CoreItemType Type { get; set; }
        public long Length { get; set; }
        public bool? Checked { get; set; }
        public long SelectedLength { get; set; }
        public int SelectedCount { get; set; }
        public int SubFolderCount { get; set; }
        public CoreCategoryType Category { get; set; }
        public CoreItemStatus Status { get; set; }
        public ErrorType Error { get; set; }
        public CoreTransferErrorType TransferError { get; set; }
        public CoreItemInfo Parent { get; set; }

        public CoreItemInfo Root
        {
            get { return Parent == null ? this : Parent.Root; }
        }

        public virtual CoreItemInfo Clone(CoreItemInfo parent)
        {
            throw new NotImplementedException("Old PC ready and pairing: capture, search with the pin, connect with the key, PC info, disconnect");
        }

        public virtual bool IsAllSuccessful()
        {
            return Status == CoreItemStatus.Finished;
        }

        public virtual long GetNoneTransferedItemSize()
        {
            return Status == CoreItemStatus.Finished ? 0 : Length;
        }
    }

    public class CoreFileInfo : CoreItemInfo
    {
        public DateTime LastWriteTime { get; set; }
    }

    public class CoreDirectoryInfo : CoreItemInfo
    {
        public IEnumerable<CoreItemInfo> Children { get; set; }
        public long FileCount { get; set; }
        public DateTime LastWriteTime { get; set; }
    }
}
