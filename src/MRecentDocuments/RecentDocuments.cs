using System;
using System.Collections.Generic;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;

namespace MRecentDocuments
{
    /// <summary>
    /// Scans the user's data folders into item trees.
    /// </summary>
    public static class RecentDocuments
    {
        private const string PairingIssue = "Old PC ready and pairing: capture, search with the pin, connect with the key, PC info, disconnect";

        public static void AbortCapture()
        {
            throw new NotImplementedException(PairingIssue);
        }

        public static void CheckRecentFiles(IEnumerable<CoreItemInfo> items, TimeSpan window)
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public static string GetCategoryPath(CoreCategoryType category)
        {
            throw new NotImplementedException(PairingIssue);
        }

        public static void GetItems(CoreCategoryType category, Action<IEnumerable<CoreItemInfo>> onCompleted)
        {
            throw new NotImplementedException(PairingIssue);
        }

        public static void GetItemsEx(string[] drives, CoreCategoryType category, Action<IEnumerable<CoreItemInfo>> onCompleted)
        {
            throw new NotImplementedException(PairingIssue);
        }

        public static DateTime GetLastWritenTime(CoreCategoryType category)
        {
            throw new NotImplementedException(PairingIssue);
        }
    }
}
