using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security;
using MigrationTool.Transfer.Channels;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using Newtonsoft.Json.Linq;
using NLog;

namespace MigrationTool.Discovery.Discovery
{
    /// <summary>
    /// Finds the old PC on the network: asks only the addresses the app hands over, proving the pin.
    /// </summary>
    public class LANDiscovery
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly LANDiscovery instance = new LANDiscovery();

        public static LANDiscovery Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The reachable peer addresses (IPv4 as uint, IPAddress.Address form) that the app sent; null when none.
        /// </summary>
        public List<uint> PeerIpListInfo { get; set; }

        /// <summary>
        /// Asks each address once. Returns the first old PC that accepts the pin; pinRefused tells
        /// whether an old PC answered but refused the pin.
        /// </summary>
        public CoreDevice Search(SecureString pin, out bool pinRefused)
        {
            pinRefused = false;
            foreach (var ip in (PeerIpListInfo ?? new List<uint>()).ToList())
            {
                string address = new IPAddress(ip).ToString();
                var channel = CommandChannel.Connect(address, CoreManager.PeerPort, 2000);
                if (channel == null)
                    continue;
                try
                {
                    var hello = channel.Receive(2000);
                    channel.Send(new JObject { { "Kind", "search" }, { "Proof", SecureStringHelper.Proof(pin, (string)hello["Challenge"]) } });
                    var answer = channel.Receive(2000);
                    if ((bool)answer["Found"])
                    {
                        var device = answer["Device"];
                        return new CoreDevice
                        {
                            ID = (string)device["ID"],
                            Name = (string)device["Name"],
                            DeviceSN = (string)device["DeviceSN"],
                            RemoteAddress = address
                        };
                    }
                    pinRefused = true;
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "No old PC answered at {0}", address);
                }
                finally
                {
                    channel.Close();
                }
            }
            return null;
        }
    }
}
