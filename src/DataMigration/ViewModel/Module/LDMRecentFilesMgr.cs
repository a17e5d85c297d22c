using System;
using System.Collections.ObjectModel;
using System.Linq;
using DataMigration.Model;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Core;

namespace DataMigration.ViewModel.Module
{
    /// <summary>
    /// The files module of the new PC.
    /// </summary>
    public class LDMRecentFilesMgr : LDMModule
    {
        private readonly ObservableCollection<RecentFileTransferItemEx> m_RecentFiles = new ObservableCollection<RecentFileTransferItemEx>();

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

        public bool IsAllSuccessful()
        {
            return m_RecentFiles.All(item => item.IsAllSuccessful);
        }

        public override bool Matched(CoreItemInfo coreItem)
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }
    }
}
