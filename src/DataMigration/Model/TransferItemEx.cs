using System;
using System.Collections.Generic;
using System.Linq;
using DataMigration.OSSettings;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using MigrationTool.Transfer.Core;

namespace DataMigration.Model
{
    /// <summary>
    /// An item shown in the transfer lists.
    /// </summary>
    public class TransferItemEx : ObservableObject
    {
        private CoreItemStatus status;

        public CoreItemStatus Status
        {
            get { return status; }
            set { Set("Status", ref status, value); }
        }
    }

    /// <summary>
    /// One settings group of the settings list.
    /// </summary>
    public class SettingsTransferItemEx : TransferItemEx
    {
        public SettingsTransferItemEx(SettingsGroupType group)
        {
            Group = group;
        }

        public SettingsGroupType Group { get; private set; }

        public string Icon { get; set; }
    }

    /// <summary>
    /// All system settings as one item.
    /// </summary>
    public class SystemSettingsItemEx : TransferItemEx
    {
    }

    /// <summary>
    /// A group of files being transferred; Files may be read off the UI thread.
    /// </summary>
    public class RecentFileTransferItemEx : TransferItemEx
    {
        private readonly Dictionary<string, CoreItemInfo> files = new Dictionary<string, CoreItemInfo>();
        private List<string> failedFiles;

        /// <summary>
        /// The group's files by ID.
        /// </summary>
        public Dictionary<string, CoreItemInfo> Files
        {
            get { return files; }
        }

        public CoreCategoryType Category { get; set; }

        /// <summary>
        /// The IDs of the files that failed, as CheckSuccessful found them; until then the files' states.
        /// </summary>
        public List<string> FailedFiles
        {
            get { return failedFiles ?? files.Values.Where(item => !item.IsAllSuccessful()).Select(item => item.ID).ToList(); }
        }

        public bool IsAllSuccessful
        {
            get { return FailedFiles.Count == 0; }
        }

        /// <summary>
        /// Marks the group complete: which files failed is kept, whatever their states become later.
        /// </summary>
        public void CheckSuccessful()
        {
            failedFiles = null;
            failedFiles = FailedFiles;
            Status = failedFiles.Count == 0 ? CoreItemStatus.Finished : CoreItemStatus.Failed;
        }
    }
}
