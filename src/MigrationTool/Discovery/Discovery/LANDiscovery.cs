using System.Collections.Generic;

namespace MigrationTool.Discovery.Discovery
{
    /// <summary>
    /// Finds peers on the network; searches only the addresses the app hands over.
    /// </summary>
    public class LANDiscovery
    {
        private static readonly LANDiscovery instance = new LANDiscovery();

        public static LANDiscovery Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The reachable peer addresses (IPv4 as uint) that the app sent; null when none.
        /// </summary>
        public List<uint> PeerIpListInfo { get; set; }
    }
}
