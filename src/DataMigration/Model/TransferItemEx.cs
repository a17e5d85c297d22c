using System;
using System.Collections.Generic;
using System.Linq;
using DataMigration.OSSettings;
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

        public Dictionary<string, CoreItemInfo> Files
        {
            get { return files; }
        }

        public bool IsAllSuccessful
        {
            get { return files.Values.All(item => item.IsAllSuccessful()); }
        }

        /// <summary>
        /// Marks the group complete.
        /// </summary>
        public void CheckSuccessfull()
        {
            Status = IsAllSuccessful ? CoreItemStatus.Finished : CoreItemStatus.Failed;
        }
    }
}
