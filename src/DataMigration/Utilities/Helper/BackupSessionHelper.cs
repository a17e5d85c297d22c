using System;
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
            throw new NotImplementedException("Resume an interrupted transfer from its backup session");
        }
    }
}
