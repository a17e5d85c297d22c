using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using DataMigration.Model;
using MigrationTool.Transfer.Channels;
using MigrationTool.Transfer.Helper;
using Newtonsoft.Json.Linq;
using NLog;

namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// The transfer core: the keys that secure pairing and transfer, and the old PC's listener on the
    /// PeerPort setting. A peer first gets a random challenge; a search proves the pin over it, a
    /// connection proves the share key over it, so neither key travels.
    /// </summary>
    public class CoreManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly CoreManager instance = new CoreManager();

        private TcpListener listener;

        public static CoreManager Instance
        {
            get { return instance; }
        }

        public static int PeerPort
        {
            get { return int.Parse(ConfigurationManager.AppSettings["PeerPort"]); }
        }

        /// <summary>
        /// The share key (DATA_TRANSFER_KEY) that a peer must prove to connect.
        /// </summary>
        public SecureString SecureShareKey { get; set; }

        /// <summary>
        /// The pin (DATA_DISCOVERY_KEY) that a search must prove to be answered.
        /// </summary>
        public SecureString SecureShareKeyForDiscovery { get; set; }

        /// <summary>
        /// Whether searches are answered (the old PC announces itself).
        /// </summary>
        public bool Discoverable { get; set; }

        /// <summary>
        /// The connection manager that gets the peers' connection requests.
        /// </summary>
        internal CoreSharable Acceptor { get; set; }

        /// <summary>
        /// Starts listening for peers, once.
        /// </summary>
        public void StartListening()
        {
            lock (this)
            {
                if (listener != null)
                    return;
                listener = new TcpListener(IPAddress.Any, PeerPort);
                // Connections of an earlier run that still linger on the port do not keep it.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
            }
            Logger.Info("Listening for peers on port {0}", PeerPort);
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(state => HandleIncoming(new CommandChannel(client)));
                }
            }) { IsBackground = true, Name = "CoreManager listener" }.Start();
        }

        private void HandleIncoming(CommandChannel channel)
        {
            try
            {
                var challenge = SecureStringHelper.NewChallenge();
                channel.Send(new JObject { { "Kind", "hello" }, { "Challenge", challenge } });
                var request = channel.Receive(10000);
                var kind = (string)request["Kind"];
                if (kind == "search" && Discoverable)
                {
                    // A search is answered only when it proves the pin.
                    var local = CoreLocalDevice.Instance;
                    bool found = SecureStringHelper.ProofMatches(SecureShareKeyForDiscovery, challenge, (string)request["Proof"]);
                    var answer = new JObject { { "Kind", "search-result" }, { "Found", found } };
                    if (found)
                        answer["Device"] = new JObject { { "ID", local.ID }, { "Name", local.Name }, { "DeviceSN", local.DeviceSN } };
                    channel.Send(answer);
                }
                else if (kind == "connect" && Acceptor != null
                    && SecureStringHelper.ProofMatches(SecureShareKey, challenge, (string)request["Proof"]))
                {
                    Acceptor.OnPeerConnecting(channel, request);
                    return;
                }
                else if (kind == "connect")
                {
                    Logger.Warn("Peer {0} refused: wrong share key or no transfer ready", channel.RemoteAddress);
                    channel.Send(new JObject { { "Kind", "rejected" } });
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex, "Peer request failed");
            }
            channel.Close();
        }

        /// <summary>
        /// The old PC offers the items again under the session ID, for the new PC to download.
        /// </summary>
        public void CreateRecoverSession(CoreContext context, IEnumerable<CoreItemInfo> items, string sessionId)
        {
            context.OutGoingSessionHelper.Add(new CoreSession { ID = sessionId, TopItems = items.ToList() });
        }
    }

    /// <summary>
    /// This PC as a device.
    /// </summary>
    public class CoreLocalDevice
    {
        private static readonly CoreLocalDevice instance = new CoreLocalDevice();

        private CoreLocalDevice()
        {
            ID = Guid.NewGuid().ToString("N");
        }

        public static CoreLocalDevice Instance
        {
            get { return instance; }
        }

        public string ID { get; set; }

        public string Name
        {
            get { return Environment.MachineName; }
        }

        /// <summary>
        /// This PC's serial: made once and kept in the service's data folder.
        /// </summary>
        public string DeviceSN
        {
            get
            {
                lock (this)
                {
                    string path = Path.Combine(PublicData.Instance.PCMProgramDataPath, "device.sn");
                    if (!File.Exists(path))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllText(path, Guid.NewGuid().ToString("N"));
                    }
                    return File.ReadAllText(path);
                }
            }
        }
    }
}
