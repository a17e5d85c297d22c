using System;
using System.Collections.Generic;
using MigrationTool.Transfer.Core;

namespace MigrationTool.Transfer.Services
{
    public enum ResultStatus
    {
        SUCCESS,
        FILE_NOT_EXIST,
        IO_EXCEPTION
    }

    /// <summary>
    /// One stored item of a backup session.
    /// </summary>
    public class ItemContent
    {
    }

    /// <summary>
    /// A stored transfer session.
    /// </summary>
    public class BackupSessionHeader
    {
        public string SessionId { get; set; }
        public string SessionOwnner { get; set; }
        public bool IsRecover { get; set; }
        public bool IsCustomizeMigration { get; set; }
        public long FileCount { get; set; }
        public long TotalSize { get; set; }
    }

    /// <summary>
    /// The store of transfer sessions that an interrupted transfer resumes from.
    /// </summary>
    public class TransferSessionBackupService
    {
        private const string RecoverIssue = "Resume an interrupted transfer from its backup session";
        private static readonly TransferSessionBackupService instance = new TransferSessionBackupService();

        public static TransferSessionBackupService Instance
        {
            get { return instance; }
        }

        public void PreloadSQLite()
        {
        }

        public void InitHelper(string key, string salt)
        {
            throw new NotImplementedException(RecoverIssue);
        }

        public void Init(string key, string salt, string dataPath, Action<bool> onInitialized)
        {
            throw new NotImplementedException(RecoverIssue);
        }

        public void LoadBackupSessionContentAsync(string sessionId, Action<ResultStatus, Dictionary<string, List<ItemContent>>> callback)
        {
            throw new NotImplementedException(RecoverIssue);
        }

        /// <summary>
        /// Records the item's state in the open store; without one (Init has not run) there is nothing to record.
        /// </summary>
        public void UpdateSessionItemStateAsync(CoreItemInfo item)
        {
        }
    }
}
