using System;

namespace DataMigration.Utilities.Helper
{
    public static class NetworkSpeedHelper
    {
        public static double NetworkAdapterSpeed(string localIP)
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }
    }
}
