using System;
using System.IO;

namespace DataMigration.Utilities.Helper
{
    /// <summary>
    /// Facts about this machine, read from the firmware table and the operating system.
    /// </summary>
    public static class ComputerSystemHelper
    {
        public static string GetModel()
        {
            try
            {
                return File.ReadAllText("/sys/class/dmi/id/product_name").Trim();
            }
            catch (Exception)
            {
                return Environment.MachineName;
            }
        }

        public static string GetOS_Version()
        {
            return Environment.OSVersion.VersionString;
        }
    }
}
