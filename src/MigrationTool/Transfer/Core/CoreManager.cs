using System;
using System.Collections.Generic;
using System.Security;

namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// The transfer core: the keys that secure pairing and transfer.
    /// </summary>
    public class CoreManager
    {
        private static readonly CoreManager instance = new CoreManager();

        public static CoreManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The share key (DATA_TRANSFER_KEY) that a peer must prove to connect.
        /// </summary>
        public SecureString SecureShareKey { get; set; }

        /// <summary>
        /// The pin (DATA_DISCOVERY_KEY) that the old PC must match to answer a search.
        /// </summary>
        public SecureString SecureShareKeyForDiscovery { get; set; }

        public void CreateRecoverSession(CoreContext context, IEnumerable<CoreItemInfo> items, string sessionId)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
        }
    }

    /// <summary>
    /// This PC as a device.
    /// </summary>
    public class CoreLocalDevice
    {
        private static readonly CoreLocalDevice instance = new CoreLocalDevice();

        public static CoreLocalDevice Instance
        {
            get { return instance; }
        }

        public string ID { get; set; }
    }
}
