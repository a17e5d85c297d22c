// Stand-in for Windows' power status API (GetSystemPowerStatus), which is not on this platform.
using System;

namespace ApMigrationUtil
{
    public static class NativeAPI
    {
        public struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus;
            public int BatteryLifeTime;
        }

        public static bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS status)
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }
    }
}
