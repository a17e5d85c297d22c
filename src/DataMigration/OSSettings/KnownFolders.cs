using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Unix;

namespace DataMigration.OSSettings
{
    /// <summary>
    /// Groups of Windows settings shown in the settings list; the first member is not listed.
    /// </summary>
    public enum SettingsGroupType
    {
        None,
        Wallpaper,
        Accessibility,
        TimeZone,
        MappedDrivers,
        MousePreferences
    }

    public static class KnownFolders
    {
        /// <summary>
        /// True when the folder is writable by every user, as a folder made before it was protected
        /// is: the service may then delete it.
        /// </summary>
        public static bool ValidateDirPermission(string path)
        {
            var info = new UnixDirectoryInfo(UnixPath(path));
            return (info.FileAccessPermissions & FileAccessPermissions.OtherWrite) != 0;
        }

        /// <summary>
        /// Creates the folder and lets only its owner write to it.
        /// </summary>
        public static void ProtectFolder(string path)
        {
            Directory.CreateDirectory(path);
            new UnixDirectoryInfo(UnixPath(path)).FileAccessPermissions =
                FileAccessPermissions.UserReadWriteExecute | FileAccessPermissions.GroupRead | FileAccessPermissions.GroupExecute
                | FileAccessPermissions.OtherRead | FileAccessPermissions.OtherExecute;
        }

        private static string UnixPath(string path)
        {
            return Path.GetFullPath(path.Replace('\\', '/'));
        }
    }

    public static class DmKnownFolders
    {
        public static List<string> GetDriveList(DriveType type)
        {
            return DriveInfo.GetDrives().Where(drive => drive.DriveType == type).Select(drive => drive.RootDirectory.FullName).ToList();
        }
    }
}
