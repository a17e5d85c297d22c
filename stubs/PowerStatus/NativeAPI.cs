// Stand-in for Windows' power status API (GetSystemPowerStatus), which is not on this platform: it
// reads the kernel's power supplies. A machine without a battery is on AC power.
using System;
using System.IO;
using System.Linq;

namespace ApMigrationUtil
{
    public static class NativeAPI
    {
        private const string PowerSupplies = "/sys/class/power_supply";

        public struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus;
            public int BatteryLifeTime;
        }

        /// <summary>
        /// ACLineStatus 1 on AC power, 0 on battery; BatteryLifeTime in seconds, -1 when unknown.
        /// </summary>
        public static bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS status)
        {
            status.ACLineStatus = 1;
            status.BatteryLifeTime = -1;
            if (!Directory.Exists(PowerSupplies))
                return true;
            var supplies = Directory.GetDirectories(PowerSupplies);
            var battery = supplies.FirstOrDefault(supply => Read(supply, "type") == "Battery");
            if (battery == null || supplies.Any(supply => Read(supply, "type") == "Mains" && Read(supply, "online") == "1"))
                return true;
            status.ACLineStatus = 0;
            long energy, power;
            if (long.TryParse(Read(battery, "energy_now"), out energy) && long.TryParse(Read(battery, "power_now"), out power) && power > 0)
                status.BatteryLifeTime = (int)(energy * 3600 / power);
            return true;
        }

        private static string Read(string supply, string name)
        {
            string path = Path.Combine(supply, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
    }
}
