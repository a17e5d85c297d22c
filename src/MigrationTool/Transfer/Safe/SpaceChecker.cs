using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MigrationTool.Transfer.Safe
{
    public class RootDriveInfo
    {
        /// <summary>
        /// The drive's root, as Path.GetPathRoot gives it ("/" for the root file system).
        /// </summary>
        public string DriveLetter { get; set; }
        public long TotalFreeSize { get; set; }
    }

    public class SpaceChecker
    {
        private static readonly SpaceChecker instance = new SpaceChecker();

        public static SpaceChecker Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// This PC's fixed drives with the space free for the user.
        /// </summary>
        public List<RootDriveInfo> GetCurrDrivesInfo()
        {
            return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                .Select(drive => new RootDriveInfo { DriveLetter = drive.RootDirectory.FullName, TotalFreeSize = drive.AvailableFreeSpace }).ToList();
        }
    }
}
