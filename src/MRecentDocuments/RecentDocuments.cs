using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;

namespace MRecentDocuments
{
    /// <summary>
    /// Scans the user's data: each category is one folder of the user's profile; FileList is what
    /// lies in the profile outside the other categories' folders. Hidden entries are left out.
    /// </summary>
    public static class RecentDocuments
    {
        private static readonly Dictionary<CoreCategoryType, string> CategoryFolders = new Dictionary<CoreCategoryType, string>
        {
            { CoreCategoryType.MyDocuments, "Documents" },
            { CoreCategoryType.MyPicture, "Pictures" },
            { CoreCategoryType.MyMusic, "Music" },
            { CoreCategoryType.MyVideo, "Videos" },
            { CoreCategoryType.Desktop, "Desktop" }
        };

        private static int s_ScanRound;

        private static string Profile
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile); }
        }

        /// <summary>
        /// Scans that have not reported yet never report.
        /// </summary>
        public static void AbortCapture()
        {
            Interlocked.Increment(ref s_ScanRound);
        }

        /// <summary>
        /// Selects the files written within the window (in folders too); the other files stay as they are.
        /// </summary>
        public static void CheckRecentFiles(IEnumerable<CoreItemInfo> items, TimeSpan window)
        {
            foreach (var item in items)
            {
                var directory = item as CoreDirectoryInfo;
                if (directory != null)
                    CheckRecentFiles(directory.Children, window);
                else if (DateTime.Now - ((CoreFileInfo)item).LastWriteTime <= window)
                    item.Checked = true;
            }
        }

        /// <summary>
        /// The category's folder; empty for a category that is not scanned.
        /// </summary>
        public static string GetCategoryPath(CoreCategoryType category)
        {
            string folder;
            if (category == CoreCategoryType.FileList)
                return Profile;
            return CategoryFolders.TryGetValue(category, out folder) ? Path.Combine(Profile, folder) : string.Empty;
        }

        /// <summary>
        /// Scans the category on a pool thread and hands its top-level items to onCompleted.
        /// </summary>
        public static void GetItems(CoreCategoryType category, Action<IEnumerable<CoreItemInfo>> onCompleted)
        {
            ScanInBackground(() => Scan(category), onCompleted);
        }

        /// <summary>
        /// As GetItems: one item per drive, the tree of its root folder.
        /// </summary>
        public static void GetItemsEx(string[] drives, CoreCategoryType category, Action<IEnumerable<CoreItemInfo>> onCompleted)
        {
            ScanInBackground(() => drives.Select(drive => ToItem(new DirectoryInfo(drive), category, null)).ToList(), onCompleted);
        }

        /// <summary>
        /// Runs the scan on a pool thread; its items reach onCompleted unless AbortCapture came meanwhile.
        /// </summary>
        private static void ScanInBackground(Func<List<CoreItemInfo>> scan, Action<IEnumerable<CoreItemInfo>> onCompleted)
        {
            int round = s_ScanRound;
            ThreadPool.QueueUserWorkItem(state =>
            {
                var items = scan();
                if (round == s_ScanRound)
                    onCompleted(items);
            });
        }

        public static DateTime GetLastWriteTime(CoreCategoryType category)
        {
            string path = GetCategoryPath(category);
            return Directory.Exists(path) ? Directory.GetLastWriteTime(path) : DateTime.MinValue;
        }

        private static List<CoreItemInfo> Scan(CoreCategoryType category)
        {
            string path = GetCategoryPath(category);
            if (!Directory.Exists(path))
                return new List<CoreItemInfo>();
            var entries = Entries(new DirectoryInfo(path));
            if (category == CoreCategoryType.FileList)
            {
                var otherFolders = CategoryFolders.Values.Select(folder => Path.Combine(Profile, folder)).ToList();
                entries = entries.Where(entry => !otherFolders.Contains(entry.FullName));
            }
            return entries.Select(entry => ToItem(entry, category, null)).ToList();
        }

        private static IEnumerable<FileSystemInfo> Entries(DirectoryInfo directory)
        {
            return directory.GetFileSystemInfos()
                .Where(entry => !entry.Name.StartsWith(".") && (entry.Attributes & (FileAttributes.Hidden | FileAttributes.ReparsePoint)) == 0)
                .OrderBy(entry => entry.Name, StringComparer.Ordinal);
        }

        /// <summary>
        /// The item of a file or (with its tree) a folder.
        /// </summary>
        internal static CoreItemInfo ToItem(FileSystemInfo entry, CoreCategoryType category, CoreItemInfo parent)
        {
            CoreItemInfo item;
            var directory = entry as DirectoryInfo;
            if (directory != null)
            {
                var folder = new CoreDirectoryInfo { Type = CoreItemType.COREDIR, LastWriteTime = directory.LastWriteTime };
                var children = Entries(directory).Select(child => ToItem(child, category, folder)).ToList();
                folder.Children = children;
                folder.Length = children.Sum(child => child.Length);
                folder.FileCount = folder.Files().Count();
                folder.SubFolderCount = children.Count(child => child is CoreDirectoryInfo);
                item = folder;
            }
            else
            {
                item = new CoreFileInfo { Type = CoreItemType.COREFILE, Length = ((FileInfo)entry).Length, LastWriteTime = entry.LastWriteTime };
            }
            item.ID = entry.FullName;
            item.FullName = entry.FullName;
            item.Name = entry.Name;
            item.DisplayName = entry.Name;
            item.Category = category;
            item.Parent = parent;
            return item;
        }
    }
}
