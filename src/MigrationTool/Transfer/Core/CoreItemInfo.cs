/*
 * Models the file tree of a transfer: a CoreItemInfo on its own is a single file, while
 * CoreDirectoryInfo derives its selection, selected size, success, remaining size and file list
 * from its Children, recursively. Checked on a folder is read from its children and written down
 * to them; Clone keeps only the checked or partly checked branches and recomputes Length and
 * FileCount from them. Files flattens a tree to its leaf files, and Parent links let Root climb to
 * the top.
 */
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
        /// <summary>
        /// Starts false, so a new item is unselected; only a folder with children ever reads as
        /// null.
        /// </summary>
        protected bool? m_Checked = false;

        public string ID { get; set; }
        public string Name { get; set; }
        public string FullName { get; set; }
        public string DisplayName { get; set; }
        public CoreItemType Type { get; set; }
        public long Length { get; set; }
        public int SubFolderCount { get; set; }
        public CoreCategoryType Category { get; set; }
        public CoreItemStatus Status { get; set; }
        public ErrorType Error { get; set; }
        public CoreTransferErrorType TransferError { get; set; }
        public CoreItemInfo Parent { get; set; }

        /// <summary>
        /// Selected (true), not selected (false) or, for a folder, partly selected (null).
        /// </summary>
        public virtual bool? Checked
        {
            get { return m_Checked; }
            set { m_Checked = value; }
        }

        public virtual long SelectedLength
        {
            // A file counts its whole Length only when fully checked.
            get { return Checked == true ? Length : 0; }
        }

        public virtual int SelectedCount
        {
            get { return Checked == true ? 1 : 0; }
        }

        public CoreItemInfo Root
        {
            // Follows Parent links upward; an item without a parent is its own root.
            get { return Parent == null ? this : Parent.Root; }
        }

        /// <summary>
        /// A copy that holds only the selected part, under the given parent.
        /// </summary>
        public virtual CoreItemInfo Clone(CoreItemInfo parent)
        {
            // A shallow copy of every field, including the stored selection and status.
            var copy = (CoreItemInfo)MemberwiseClone();
            copy.Parent = parent;
            return copy;
        }

        public virtual bool IsAllSuccessful()
        {
            return Status == CoreItemStatus.Finished;
        }

        /// <summary>
        /// The files of the item: itself, or a folder's files at any depth.
        /// </summary>
        public virtual IEnumerable<CoreItemInfo> Files()
        {
            return new[] { this };
        }

        public virtual long GetNonTransferredItemSize()
        {
            // A finished item has nothing left; any other status counts its whole Length.
            return Status == CoreItemStatus.Finished ? 0 : Length;
        }
    }

    public class CoreFileInfo : CoreItemInfo
    {
        public DateTime LastWriteTime { get; set; }
    }

    /// <summary>
    /// A folder: its selection is that of its children.
    /// </summary>
    public class CoreDirectoryInfo : CoreItemInfo
    {
        public IEnumerable<CoreItemInfo> Children { get; set; }
        public long FileCount { get; set; }
        public DateTime LastWriteTime { get; set; }

        public override bool? Checked
        {
            get
            {
                // A folder without children keeps its own stored value.
                if (Children == null || !Children.Any())
                    return m_Checked;
                bool? first = Children.First().Checked;
                // Children true and true give true; true and false give null; a partial first
                // child gives null unless every child is partial.
                return Children.All(child => child.Checked == first) ? first : null;
            }
            set
            {
                m_Checked = value;
                // Setting null only stores it; it does not reach the children.
                if (value != null && Children != null)
                {
                    foreach (var child in Children)
                        child.Checked = value;
                }
            }
        }

        public override long SelectedLength
        {
            // For example, children of 10 checked bytes and 5 unchecked bytes give 10.
            get { return Children == null ? 0 : Children.Sum(child => child.SelectedLength); }
        }

        public override int SelectedCount
        {
            get { return Children == null ? 0 : Children.Sum(child => child.SelectedCount); }
        }

        public override CoreItemInfo Clone(CoreItemInfo parent)
        {
            var copy = (CoreDirectoryInfo)base.Clone(parent);
            if (Children != null)
            {
                // Unchecked children are dropped, while partly checked subfolders are cloned with
                // their own pruning, so only selected files remain at any depth.
                copy.Children = Children.Where(child => child.Checked != false).Select(child => child.Clone(copy)).ToList();
                copy.Length = copy.Children.Sum(child => child.Length);
                // Counts leaf files at any depth; empty subfolders add nothing.
                copy.FileCount = copy.Files().Count();
            }
            return copy;
        }

        public override bool IsAllSuccessful()
        {
            // An empty folder is judged by its own Status.
            return Children == null || !Children.Any() ? base.IsAllSuccessful() : Children.All(child => child.IsAllSuccessful());
        }

        public override long GetNonTransferredItemSize()
        {
            // A null Children list falls back to the folder's own Status, while an empty list
            // gives 0.
            return Children == null ? base.GetNonTransferredItemSize() : Children.Sum(child => child.GetNonTransferredItemSize());
        }

        public override IEnumerable<CoreItemInfo> Files()
        {
            // Yields only the leaves, never the folders themselves.
            return Children == null ? Enumerable.Empty<CoreItemInfo>() : Children.SelectMany(child => child.Files());
        }
    }
}
