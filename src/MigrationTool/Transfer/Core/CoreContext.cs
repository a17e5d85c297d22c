/*
 * Keeps one link to a peer device and the transfers over it. On the new PC, Connect runs the
 * handshake: each side proves the share key over the other's challenge. On the old PC, Accept or
 * Reject answers an incoming connection. StartChannel then starts the reader, whose frames pass
 * through the device's MessageProcessor into OnFrame. Request matches answers to questions by
 * RequestId through waiters kept in m_Requests. When a channel closes without a goodbye,
 * OnChannelClosed marks the link as losing, wakes all waiters, and gives RecoverySeconds for a new
 * channel to take its place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Channels;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Servlets;
using Newtonsoft.Json.Linq;
using NLog;

namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// A peer device.
    /// </summary>
    public class CoreDevice
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string RemoteAddress { get; set; }
        public string DeviceSN { get; set; }
    }

    /// <summary>
    /// One connection to a peer and the transfers over it. A link that drops is recovered: the new PC
    /// connects again as a recovery and the old PC gives the same context the new channel.
    /// </summary>
    public class CoreContext
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The recovery loop sleeps one second per pass and stops at this deadline. An initiator
        /// therefore makes at most about fifteen reconnect attempts, and fewer when attempts block
        /// on their own timeouts.
        /// </summary>
        private const int RecoverySeconds = 15;

        /// <summary>
        /// True once the context has ended or a goodbye was sent or received. OnChannelClosed and
        /// the recovery thread read it so they do not start or keep trying a recovery. Accept
        /// clears it again.
        /// </summary>
        private bool m_Ended;
        /// <summary>
        /// Waiters of open requests, keyed by RequestId. Request adds and removes them, while the
        /// reader thread completes them in OnFrame, so every use takes the lock.
        /// </summary>
        private readonly Dictionary<string, TaskCompletionSource<KeyValuePair<JObject, byte[]>>> m_Requests =
            new Dictionary<string, TaskCompletionSource<KeyValuePair<JObject, byte[]>>>();

        public CoreContext()
        {
            IncomingSessionsHelper = new CoreIncomingSessionsHelper();
            OutGoingSessionHelper = new CoreOutGoingSessionHelper();
        }

        /// <summary>
        /// Changed only through SetStatus, which also raises ContextStatusChanged.
        /// </summary>
        public CoreContextStatus Status { get; private set; }
        public bool IsRecovery { get; set; }
        public bool IsConnectionInitiator { get; set; }
        public CoreDevice TargetDevice { get; set; }
        public CommandChannel CommandChannel { get; set; }
        public CoreIncomingSessionsHelper IncomingSessionsHelper { get; private set; }
        public CoreOutGoingSessionHelper OutGoingSessionHelper { get; private set; }

        /// <summary>
        /// The challenge the connecting peer asked this side to prove the share key over.
        /// </summary>
        internal string PeerChallenge { get; set; }

        public DownloadManager DownloadManager
        {
            get { return DownloadManager.Instance; }
        }

        public Func<bool> IsCustomizeDelegate { get; set; }
        public Func<bool> IsSystemFolderFilesChosenDelegate { get; set; }
        public Func<bool> IsRecentFilesChosenDelegate { get; set; }
        public Func<bool> IsCustomFilesChosenDelegate { get; set; }
        public Func<bool> IsSystemSettingsChosenDelegate { get; set; }

        /// <summary>
        /// Each of these flags is false while its delegate is unset; otherwise it is whatever the
        /// delegate returns at the moment of the call.
        /// </summary>
        public bool IsCustomizeMigration
        {
            get { return IsCustomizeDelegate != null && IsCustomizeDelegate(); }
        }

        public bool FilesChosenInCustomMigration
        {
            get { return IsCustomFilesChosenDelegate != null && IsCustomFilesChosenDelegate(); }
        }

        public bool RecentFilesChosenInFastMigration
        {
            get { return IsRecentFilesChosenDelegate != null && IsRecentFilesChosenDelegate(); }
        }

        public bool SystemFolderFilesChosenInFastMigration
        {
            get { return IsSystemFolderFilesChosenDelegate != null && IsSystemFolderFilesChosenDelegate(); }
        }

        public bool SystemSettingsChosenInFastMigration
        {
            get { return IsSystemSettingsChosenDelegate != null && IsSystemSettingsChosenDelegate(); }
        }

        public event Action<CoreFileInfo> BeforeTransferSpecialFileItem;
        public event Action<string> OnDiskFullEvent;
        public event Action<CoreContext, CoreContextStatus> ContextStatusChanged;
        public event Action<CoreContext, string, IEnumerable<CoreItemInfo>> ItemListReceived;
        public event Action<CoreContext, string, int, string> CmdReceived;
        public event Action<CoreItemInfo, CoreItemStatus> ItemStatusChanged;
        public event Action<CoreItemInfo, long> ItemBytesTransferredUpdated;
        public event Action<CoreItemInfo, long> ItemTransferRateChanged;

        /// <summary>
        /// Sets the item's status and tells the listeners.
        /// </summary>
        internal void SetItemStatus(CoreItemInfo item, CoreItemStatus status)
        {
            // The previous status is read before it is overwritten, because ItemStatusChanged
            // passes the old status, not the new one.
            var oldStatus = item.Status;
            item.Status = status;
            ItemStatusChanged?.Invoke(item, oldStatus);
        }

        internal void OnBytesTransferred(CoreItemInfo item, long bytes, long bytesPerSecond)
        {
            ItemBytesTransferredUpdated?.Invoke(item, bytes);
            ItemTransferRateChanged?.Invoke(item, bytesPerSecond);
        }

        internal void OnBeforeSpecialFile(CoreFileInfo item)
        {
            BeforeTransferSpecialFileItem?.Invoke(item);
        }

        internal void OnDiskFull(string drive)
        {
            OnDiskFullEvent?.Invoke(drive);
        }

        /// <summary>
        /// Retries the items as one pack that the old PC compresses (Compress_Request).
        /// </summary>
        public void CreateRetryFolderMessageSession(List<CoreItemInfo> items)
        {
            // The retry runs in DownloadManager, which gets this context so it can send its
            // requests over this link.
            DownloadManager.BeginRetry(this, items);
        }

        public void SendCmd(int cmd, string param)
        {
            // A fresh MessageId goes with each command, but nothing waits for a reply; on the peer
            // the command surfaces through CmdReceived.
            Send(new JObject { { "Kind", "cmd" }, { "MessageId", Guid.NewGuid().ToString("N") }, { "Cmd", cmd }, { "Param", param } });
        }

        /// <summary>
        /// Sends the items of a new outgoing session.
        /// </summary>
        public void SendItems(List<CoreItemInfo> items, string sessionId)
        {
            // The session is registered before its items are sent, so read requests for its files
            // already pass the Offers check in ServeRead.
            OutGoingSessionHelper.Add(new CoreSession { ID = sessionId, TopItems = items });
            Send(new JObject { { "Kind", "items" }, { "SessionId", sessionId }, { "Items", CoreItemJson.ToJson(items) } });
        }

        /// <summary>
        /// Asks the peer and waits for its answer: the answer's bytes, or null when none comes in time.
        /// </summary>
        internal byte[] Request(JObject request, int timeoutMilliseconds, out JObject answer)
        {
            // The waiter is stored before the request is sent, so an answer arriving at once on
            // the reader thread still finds it.
            string id = Guid.NewGuid().ToString("N");
            var waiter = new TaskCompletionSource<KeyValuePair<JObject, byte[]>>();
            lock (m_Requests)
                m_Requests[id] = waiter;
            request["RequestId"] = id;
            Send(request);
            // A link lost before the waiter was there gets no answer: it is not waited for.
            bool answered = Status == CoreContextStatus.Connected && waiter.Task.Wait(timeoutMilliseconds);
            // The waiter is removed in every case, so an answer that comes after the timeout finds
            // no waiter in OnFrame and is dropped.
            lock (m_Requests)
                m_Requests.Remove(id);
            // A timeout, or a lost link whose waiters OnChannelClosed completed with a null
            // header, gives a null answer and null bytes. A real answer whose data block was empty
            // gives a zero-length array instead, because Send writes null data as an empty block.
            answer = answered ? waiter.Task.Result.Key : null;
            return answer == null ? null : waiter.Task.Result.Value;
        }

        internal void SetStatus(CoreContextStatus status)
        {
            // Listeners run on the calling thread, which may be a reader thread or the recovery
            // thread.
            Status = status;
            Logger.Debug("Context of {0}: {1}", TargetDevice == null ? "?" : TargetDevice.Name, status);
            ContextStatusChanged?.Invoke(this, status);
        }

        /// <summary>
        /// The new PC's side: connects to the old PC and proves the share key; as a recovery it
        /// keeps the status until the link is back. True when connected.
        /// </summary>
        internal bool Connect(bool recovery)
        {
            // A recovery keeps the LosingConnection status and never ends the context here, so a
            // failed attempt only returns false and the recovery loop can try again.
            if (!recovery)
                SetStatus(CoreContextStatus.Connecting);
            var channel = CommandChannel.Connect(TargetDevice.RemoteAddress, CoreManager.PeerPort, 5000);
            if (channel == null)
            {
                if (!recovery)
                    End(CoreContextStatus.PortNotFound);
                return false;
            }
            try
            {
                // The old PC opens with a hello that carries its challenge; the proof sent back
                // answers it with the share key.
                var hello = channel.Receive(10000);
                // A challenge of this side's own makes the old PC prove the share key as well, so
                // both sides are checked.
                var myChallenge = SecureStringHelper.NewChallenge();
                var local = CoreLocalDevice.Instance;
                channel.Send(new JObject
                {
                    { "Kind", "connect" }, { "Recovery", recovery }, { "Challenge", myChallenge },
                    { "Proof", SecureStringHelper.Proof(CoreManager.Instance.SecureShareKey, (string)hello["Challenge"]) },
                    { "Device", new JObject { { "ID", local.ID }, { "Name", local.Name }, { "DeviceSN", local.DeviceSN } } }
                });
                // The longest wait of the handshake, covering the time until the old PC answers
                // through Accept or Reject.
                var answer = channel.Receive(30000);
                // An "accepted" answer whose proof does not match counts as a failure. Only an
                // explicit "rejected" kind maps to the Rejected status.
                if ((string)answer["Kind"] != "accepted"
                    || !SecureStringHelper.ProofMatches(CoreManager.Instance.SecureShareKey, myChallenge, (string)answer["Proof"]))
                {
                    channel.Close();
                    if (!recovery)
                        End((string)answer["Kind"] == "rejected" ? CoreContextStatus.Rejected : CoreContextStatus.Failed);
                    return false;
                }
                IsRecovery = recovery;
                // Replaces any processor left from the lost link, so frames for this device go to
                // this context.
                MessageProcessor.MessageProcessors[TargetDevice.ID] = new MessageProcessor(this);
                // StartChannel runs before the Connected status is set, so CommandChannel already
                // holds the new channel when listeners or a waiting Request see Connected.
                StartChannel(channel);
                SetStatus(CoreContextStatus.Connected);
                if (recovery)
                    DownloadManager.OnReconnected(this);
                return true;
            }
            catch (Exception ex)
            {
                // Timeouts, unparsable frames and missing handshake fields all land here.
                Logger.Warn(ex, "Connecting to {0} failed", TargetDevice.RemoteAddress);
                channel.Close();
                if (!recovery)
                    End(CoreContextStatus.Failed);
                return false;
            }
        }

        /// <summary>
        /// The old PC's side: answers the peer's request and proves the share key back.
        /// </summary>
        internal void Accept(bool retry)
        {
            // Expects CommandChannel and PeerChallenge to be set for the incoming connection
            // before the call. Clearing m_Ended lets a later loss of this link start a recovery
            // again.
            m_Ended = false;
            var channel = CommandChannel;
            channel.Send(new JObject
            {
                { "Kind", "accepted" },
                { "Proof", SecureStringHelper.Proof(CoreManager.Instance.SecureShareKey, PeerChallenge) }
            });
            // A retry keeps the existing processor and status, so the context goes straight back
            // to Connected.
            if (!retry)
            {
                MessageProcessor.MessageProcessors[TargetDevice.ID] = new MessageProcessor(this);
                SetStatus(CoreContextStatus.TargetDeviceReady);
            }
            StartChannel(channel);
            SetStatus(CoreContextStatus.Connected);
        }

        internal void Reject()
        {
            try
            {
                // A failed send does not stop the close and the end that follow.
                CommandChannel.Send(new JObject { { "Kind", "rejected" } });
            }
            catch (Exception)
            {
            }
            CommandChannel.Close();
            End(CoreContextStatus.Rejected);
        }

        /// <summary>
        /// Ends the connection on purpose: the peer learns it was disconnected manually.
        /// </summary>
        internal void Disconnect()
        {
            var channel = CommandChannel;
            if (channel != null)
            {
                // Set before the channel is closed so the reader's closing callback sees an ended
                // context and starts no recovery.
                m_Ended = true;
                try
                {
                    channel.Send(new JObject { { "Kind", "bye" } });
                }
                catch (Exception)
                {
                }
                channel.Close();
            }
            // Ends the context even when there is no channel.
            End(CoreContextStatus.Disconnected);
        }

        /// <summary>
        /// A frame from the peer, handed over by this context's MessageProcessor.
        /// </summary>
        internal void OnFrame(JObject header, byte[] data)
        {
            // Runs on the reader thread. Kinds that are not listed are ignored.
            switch ((string)header["Kind"])
            {
                case "cmd":
                    CmdReceived?.Invoke(this, (string)header["MessageId"], (int)header["Cmd"], (string)header["Param"]);
                    break;
                case "items":
                    var items = CoreItemJson.FromJson((JArray)header["Items"]);
                    var sessionId = (string)header["SessionId"];
                    // The session is stored before listeners hear of it, so GetSessionIdOf can
                    // already find its items.
                    IncomingSessionsHelper.Add(new CoreSession { ID = sessionId, TopItems = items });
                    ItemListReceived?.Invoke(this, sessionId, items);
                    break;
                case "answer":
                    TaskCompletionSource<KeyValuePair<JObject, byte[]>> waiter;
                    lock (m_Requests)
                        m_Requests.TryGetValue((string)header["RequestId"], out waiter);
                    if (waiter != null)
                        waiter.TrySetResult(new KeyValuePair<JObject, byte[]>(header, data));
                    break;
                case "read":
                    ServeRead(header);
                    break;
                case "speed":
                    // The answer carries as many zero bytes as the request asks for; a Bytes of
                    // 1048576 sends 1 MiB.
                    Send(new JObject { { "Kind", "answer" }, { "RequestId", header["RequestId"] } }, new byte[(int)header["Bytes"]]);
                    break;
                case "bye":
                    // Marked ended before the close, so the reader's closing callback does not
                    // start a recovery.
                    m_Ended = true;
                    CommandChannel.Close();
                    End(CoreContextStatus.ManuallyDisconnected);
                    break;
            }
        }

        /// <summary>
        /// The old PC's side of a download: a part of a file that an outgoing session offers.
        /// </summary>
        private void ServeRead(JObject request)
        {
            var answer = new JObject { { "Kind", "answer" }, { "RequestId", request["RequestId"] } };
            byte[] data = null;
            string path = (string)request["Path"];
            try
            {
                // The Path is either the ID of a retry pack or the ID of a file some outgoing
                // session offers. Anything else throws, and its message goes back in Error.
                var pack = OutGoingSessionHelper.GetCompressionItemByID(path);
                if (pack == null && !OutGoingSessionHelper.Offers(path))
                    throw new UnauthorizedAccessException(path + " is in no session");
                // Only a pack compressed into memory is read from its buffer. With no buffer, the
                // path is opened as a file, shared so other writers do not block the read.
                var buffer = pack != null && pack.CompressionStrategy == CompressionStrategy.MemoryStream ? MemoryStreamBufferHelper.Instance.GetBuffer(path) : null;
                using (var file = buffer != null ? (System.IO.Stream)new System.IO.MemoryStream(buffer, false)
                    : new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    file.Position = (long)request["Offset"];
                    // The count is clipped to the bytes left in the stream. For example, with
                    // Length 1000, Offset 900 and Count 256, the result is min(256, 100) = 100
                    // bytes. An offset past the end gives an empty array.
                    data = new byte[Math.Min((int)request["Count"], Math.Max(0, file.Length - file.Position))];
                    int read = 0;
                    while (read < data.Length)
                    {
                        int count = file.Read(data, read, data.Length - read);
                        // Stops when the stream has no more bytes to give.
                        if (count <= 0)
                            break;
                        read += count;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bad Offset or Count, is reported to the requester in
                // Error instead of being thrown.
                answer["Error"] = ex.Message;
            }
            // The answer is sent even on error, so the requester's waiter completes.
            Send(answer, data);
        }

        /// <summary>
        /// Sending never throws to the caller, and a missing channel only logs. Callers on the
        /// reader thread and in Request keep running, and a lost link is noticed by the reader.
        /// </summary>
        private void Send(JObject frame, byte[] data = null)
        {
            var channel = CommandChannel;
            if (channel == null)
            {
                Logger.Warn("No connection: {0} not sent", frame["Kind"]);
                return;
            }
            try
            {
                channel.Send(frame, data);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Sending {0} failed", frame["Kind"]);
            }
        }

        private void StartChannel(CommandChannel channel)
        {
            // Set before reading starts so the reader's channel == CommandChannel check passes for
            // this channel.
            CommandChannel = channel;
            // Only the side that opened the connection hands this context to DownloadManager.
            if (IsConnectionInitiator)
                DownloadManager.Context = this;
            var deviceId = TargetDevice.ID;
            channel.StartReading((header, data) =>
            {
                MessageProcessor processor;
                // Frames from a channel that a newer one has replaced are dropped, and so are
                // frames for a device with no registered processor.
                if (channel == CommandChannel && MessageProcessor.MessageProcessors.TryGetValue(deviceId, out processor))
                    processor.Process(header, data);
            }, () => OnChannelClosed(channel));
        }

        /// <summary>
        /// A link that ends without a goodbye is being lost: the new PC connects again, the old PC
        /// waits for that; after RecoverySeconds the context is disconnected.
        /// </summary>
        private void OnChannelClosed(CommandChannel channel)
        {
            // Closes of replaced channels, of ended contexts, or of links not yet or no longer
            // Connected start no recovery.
            if (channel != CommandChannel || m_Ended || Status != CoreContextStatus.Connected)
                return;
            SetStatus(CoreContextStatus.LosingConnection);
            // Completing every waiter with a null header makes pending Requests return null now
            // instead of waiting out their timeouts.
            lock (m_Requests)
            {
                foreach (var waiter in m_Requests.Values)
                    waiter.TrySetResult(new KeyValuePair<JObject, byte[]>(null, null));
            }
            new Thread(() =>
            {
                var deadline = DateTime.UtcNow.AddSeconds(RecoverySeconds);
                while (DateTime.UtcNow < deadline && !m_Ended)
                {
                    Thread.Sleep(1000);
                    // The new PC reconnects as a recovery and stops on success. The old PC only
                    // watches for an incoming recovery to put a different channel into
                    // CommandChannel.
                    if (IsConnectionInitiator ? Connect(true) : CommandChannel != channel)
                        return;
                }
                // Past the deadline the context ends as Disconnected, unless something ended it in
                // the meantime.
                if (!m_Ended)
                    End(CoreContextStatus.Disconnected);
            }) { IsBackground = true }.Start();
        }

        private void End(CoreContextStatus status)
        {
            // m_Ended is set before listeners hear the new status.
            m_Ended = true;
            SetStatus(status);
        }
    }

    /// <summary>
    /// A transfer session.
    /// </summary>
    public class CoreSession
    {
        public string ID { get; set; }
        public IEnumerable<CoreItemInfo> TopItems { get; set; }
    }

    /// <summary>
    /// A compressed chunk of a retry.
    /// </summary>
    public class CoreCompressionItem
    {
        public string ID { get; set; }
        public CompressionStrategy CompressionStrategy { get; set; }
    }

    /// <summary>
    /// Sessions by ID.
    /// </summary>
    public class CoreSessionsHelper
    {
        /// <summary>
        /// Protected so subclasses can read it; every access locks on the dictionary itself.
        /// </summary>
        protected readonly Dictionary<string, CoreSession> sessions = new Dictionary<string, CoreSession>();

        public void Add(CoreSession session)
        {
            // A session with an ID already present replaces the earlier one.
            lock (sessions)
                sessions[session.ID] = session;
        }

        /// <summary>
        /// The session with this ID, or null.
        /// </summary>
        public CoreSession GetSession(string sessionId)
        {
            CoreSession session;
            lock (sessions)
                return sessionId != null && sessions.TryGetValue(sessionId, out session) ? session : null;
        }
    }

    /// <summary>
    /// Sessions received on the new PC.
    /// </summary>
    public class CoreIncomingSessionsHelper : CoreSessionsHelper
    {
        /// <summary>
        /// The ID of the session the top item came in, or null.
        /// </summary>
        public string GetSessionIdOf(CoreItemInfo topItem)
        {
            // Returns the first session whose top items contain the item by Contains.
            lock (sessions)
                return sessions.Values.Where(session => session.TopItems.Contains(topItem)).Select(session => session.ID).FirstOrDefault();
        }
    }

    /// <summary>
    /// Sessions sent by the old PC, and the packs of its retries.
    /// </summary>
    public class CoreOutGoingSessionHelper : CoreSessionsHelper
    {
        private readonly Dictionary<string, CoreCompressionItem> compressionItems = new Dictionary<string, CoreCompressionItem>();

        public void Reset()
        {
            // Sessions and packs are cleared under their own locks, one after the other, not as
            // one step.
            lock (sessions)
                sessions.Clear();
            lock (compressionItems)
                compressionItems.Clear();
        }

        /// <summary>
        /// Whether a session offers the file with this ID.
        /// </summary>
        public bool Offers(string id)
        {
            lock (sessions)
                return sessions.Values.Any(session => session.TopItems.SelectMany(item => item.Files()).Any(file => file.ID == id));
        }

        public void AddCompressionItem(CoreCompressionItem item)
        {
            lock (compressionItems)
                compressionItems[item.ID] = item;
        }

        /// <summary>
        /// The pack with this ID, or null.
        /// </summary>
        public CoreCompressionItem GetCompressionItemByID(string id)
        {
            CoreCompressionItem item;
            lock (compressionItems)
                return id != null && compressionItems.TryGetValue(id, out item) ? item : null;
        }
    }
}
