using System.Linq;
using System.Net.NetworkInformation;

namespace DataMigration.Utilities.Helper
{
    public static class NetworkSpeedHelper
    {
        /// <summary>
        /// The link speed (bits per second) of the network interface that holds the address; 0 when none does.
        /// </summary>
        public static double NetworkAdapterSpeed(string localIP)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(adapter => adapter.GetIPProperties().UnicastAddresses.Any(address => address.Address.ToString() == localIP))
                .Select(adapter => adapter.Speed).FirstOrDefault();
        }
    }
}
