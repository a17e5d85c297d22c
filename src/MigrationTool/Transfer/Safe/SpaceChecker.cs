using System;
using System.Collections.Generic;

namespace MigrationTool.Transfer.Safe
{
    public class RootDriveInfo
    {
        public string DriverLetter { get; set; }
        public long TotalFreeSize { get; set; }
    }

    public class SpaceChecker
    {
        private static readonly SpaceChecker instance = new SpaceChecker();

        public static SpaceChecker Instance
        {
            get { return instance; }
        }

        public List<RootDriveInfo> GetCurrDrivesInfo()
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }
    }
}
