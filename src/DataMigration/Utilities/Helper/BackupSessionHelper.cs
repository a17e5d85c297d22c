using System;
using DataMigration.Model;
using MigrationTool.Transfer.Services;

namespace DataMigration.Utilities.Helper
{
    public static class BackupSessionHelper
    {
        /// <summary>
        /// Discards a stored backup session; a null session is ignored.
        /// </summary>
        public static void DropSession(BackupSessionHeader session)
        {
            if (session == null)
                return;
            TransferSessionBackupService.Instance.DropSession(session.SessionId);
            if (PublicData.Instance.LastBackupSession == session)
                PublicData.Instance.LastBackupSession = null;
        }
    }
}
