using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MigrationTool.Transfer.Channels;
using Newtonsoft.Json.Linq;

namespace MigrationTool.Transfer.Core
{
    /// <summary>
    /// Makes and ends the connections to peers. The last one made gets the peers' requests that
    /// the listener accepts.
    /// </summary>
    public class CoreSharable
    {
        private readonly Dictionary<string, CoreContext> m_PeerContexts = new Dictionary<string, CoreContext>();

        public CoreSharable()
        {
            CoreManager.Instance.Acceptor = this;
        }

        /// <summary>
        /// A peer that proved the share key asks to connect; the handler accepts or rejects it.
        /// </summary>
        public event Action<CoreContext> PeerRequested;

        public event Action ConnectFailed;

        public CoreContext Initialize(CoreDevice device)
        {
            return new CoreContext { TargetDevice = device, IsConnectionInitiator = true };
        }

        public IAsyncResult BeginConnect(CoreContext context, AsyncCallback callback, object state)
        {
            return Run(() =>
            {
                if (!context.Connect(false))
                    ConnectFailed?.Invoke();
            }, callback, state);
        }

        public IAsyncResult BeginDisconnect(CoreContext context, AsyncCallback callback, object state)
        {
            return Run(context.Disconnect, callback, state);
        }

        public IAsyncResult BeginReject(CoreContext context, AsyncCallback callback, object state)
        {
            return Run(context.Reject, callback, state);
        }

        public void AcceptSync(CoreContext context, bool retry)
        {
            context.Accept(retry);
        }

        /// <summary>
        /// A request from the listener: a recovery of a known peer gets its context back with the
        /// new channel, any other request a new context.
        /// </summary>
        internal void OnPeerConnecting(CommandChannel channel, JObject request)
        {
            var device = request["Device"];
            var target = new CoreDevice
            {
                ID = (string)device["ID"],
                Name = (string)device["Name"],
                DeviceSN = (string)device["DeviceSN"],
                RemoteAddress = channel.RemoteAddress
            };
            bool recovery = (bool)request["Recovery"];
            CoreContext context;
            lock (m_PeerContexts)
            {
                if (!recovery || !m_PeerContexts.TryGetValue(target.ID, out context))
                {
                    context = new CoreContext { TargetDevice = target };
                    m_PeerContexts[target.ID] = context;
                }
            }
            context.IsRecovery = recovery;
            context.PeerChallenge = (string)request["Challenge"];
            context.CommandChannel = channel;
            var handler = PeerRequested;
            if (handler != null)
                handler(context);
            else
                context.Reject();
        }

        private static IAsyncResult Run(Action action, AsyncCallback callback, object state)
        {
            var task = Task.Factory.StartNew(s => action(), state);
            if (callback != null)
                task.ContinueWith(t => callback(t));
            return task;
        }
    }
}
