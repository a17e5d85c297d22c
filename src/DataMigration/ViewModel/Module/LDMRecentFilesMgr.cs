using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Safe;
using Newtonsoft.Json.Linq;

namespace DataMigration.ViewModel.Module
{
    /// <summary>
    /// The files module of the new PC: takes the old PC's answers about its files and the files of
    /// the transfer.
    /// </summary>
    public class LDMRecentFilesMgr : LDMModule
    {
        private readonly ObservableCollection<RecentFileTransferItemEx> m_RecentFiles = new ObservableCollection<RecentFileTransferItemEx>();
        private long m_TotalBytes;
        private long m_TransferredBytes;

        public LDMRecentFilesMgr(IMessenger messenger)
            : base(messenger)
        {
        }

        /// <summary>
        /// The file groups of the transfer; changed on the UI thread only.
        /// </summary>
        public ObservableCollection<RecentFileTransferItemEx> RecentFiles
        {
            get { return m_RecentFiles; }
        }

        /// <summary>
        /// The old PC's categories with their selected size and count, as it sent them (JSON).
        /// </summary>
        public string RecentFilesInfo { get; private set; }

        public bool IsAllSuccessful()
        {
            return m_RecentFiles.All(item => item.IsAllSuccessful);
        }

        public override void Reset()
        {
            base.Reset();
            m_RecentFiles.Clear();
            m_TotalBytes = 0;
            m_TransferredBytes = 0;
            Scanned = false;
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Scanned");
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Progress");
        }

        /// <summary>
        /// Every item but the settings is a file of this module.
        /// </summary>
        public override bool Matched(CoreItemInfo coreItem)
        {
            return coreItem.Category != CoreCategoryType.Settings;
        }

        /// <summary>
        /// The files of a received item join the group of its category; those done already (of a
        /// recovered session) count as transferred.
        /// </summary>
        public override void OnItemListReceived(CoreContext context, CoreItemInfo coreItem)
        {
            var group = m_RecentFiles.FirstOrDefault(item => item.Category == coreItem.Category);
            if (group == null)
            {
                group = new RecentFileTransferItemEx { Category = coreItem.Category };
                m_RecentFiles.Add(group);
            }
            foreach (var file in coreItem.Files())
            {
                group.Files[file.ID] = file;
                m_TotalBytes += file.Length;
                if (file.IsAllSuccessful())
                    m_TransferredBytes += file.Length;
            }
            Finished = false;
            TransferFinished = false;
        }

        /// <summary>
        /// Progress is the share of the files' bytes transferred, in percent.
        /// </summary>
        public override void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
            m_TransferredBytes += size;
            Progress = m_TotalBytes == 0 ? 100 : (int)(m_TransferredBytes * 100 / m_TotalBytes);
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Progress");
        }

        public override bool OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            switch ((TransferCmd)cmd)
            {
                case TransferCmd.Recent_File_Collector_Info_Get:
                    RecentFilesInfo = param;
                    ItemCount = JArray.Parse(param).Count;
                    m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_ItemCount");
                    Scanned = true;
                    m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Scanned");
                    return true;
                case TransferCmd.FileList_Response:
                    m_Messenger.Send(param, "Token_NewPCTransferViewModel_FileListResponse");
                    return true;
                case TransferCmd.Root_Drives_Selected_Files_Info_Response:
                    m_Messenger.Send(CheckSpace(param), "Token_NewPCTransferViewModel_CheckSpaceResult");
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Each chosen category goes to its folder on this PC: the sizes (a running sum per category,
        /// the last one is the category's) are added up per drive root and compared with the drive's
        /// free space. "yes", or the drives that lack room joined by ",".
        /// </summary>
        private static string CheckSpace(string rootDrivesInfo)
        {
            // Keyed by id: a category's entries share its id, so its last (whole) size stays.
            var sizes = new Dictionary<string, KeyValuePair<string, long>>();
            foreach (var entry in JArray.Parse(rootDrivesInfo))
            {
                string fullName = (string)entry["fullname"];
                string target = string.IsNullOrEmpty(fullName)
                    ? MRecentDocuments.RecentDocuments.GetCategoryPath((CoreCategoryType)(int)entry["type"]) : fullName;
                sizes[(string)entry["id"]] = new KeyValuePair<string, long>(Path.GetPathRoot(target), (long)entry["size"]);
            }
            var drives = SpaceChecker.Instance.GetCurrDrivesInfo();
            var shortDrives = sizes.Values.GroupBy(size => size.Key)
                .Where(drive => drives.Where(info => info.DriveLetter == drive.Key).Select(info => info.TotalFreeSize).FirstOrDefault() < drive.Sum(size => size.Value))
                .Select(drive => drive.Key).ToList();
            return shortDrives.Count == 0 ? "yes" : string.Join(",", shortDrives);
        }
    }
}
