/*
 * Owns the connection to the peer and forwards the current context's events to virtual hooks that
 * subclasses override. Setup creates the shared CoreSharable once. Assigning CurrentContext moves
 * every event subscription from the old context to the new one. When a terminal status arrives,
 * the context is dropped. Commands the peer sent are stored in a locked list that readers receive
 * as a copy.
 */
using System;
using System.Collections.Generic;
using DataMigration.Model;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Core;
using StructureData;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Base of the new-PC and old-PC view models: owns the connection to the peer and forwards the
    /// current context's events to the virtual hooks.
    /// </summary>
    public class TransferViewModel : ViewModelBase
    {
        /// <summary>
        /// Stays null until Setup runs; Disconnect calls it whenever a context is current.
        /// </summary>
        protected CoreSharable m_Sharable;
        protected CoreContext m_CurrentContext;
        private CoreContextStatus m_ContextStatus;
        private DeviceInfo m_TargetDevice;
        private PageProgressStatus m_PageProgress;
        /// <summary>
        /// Every access locks on the list itself, because commands can be added while the UI reads
        /// it.
        /// </summary>
        private readonly List<CommandInfo> m_AllInteractionInfo = new List<CommandInfo>();

        protected TransferViewModel(IMessenger messenger)
            : base(messenger)
        {
            ResetCommand = new RelayCommand(Reset);
        }

        public CoreContext CurrentContext
        {
            get { return m_CurrentContext; }
            protected set
            {
                var old = m_CurrentContext;
                // Returning on the same value keeps handlers from being attached twice, which
                // would make each event reach a hook twice.
                if (old == value)
                    return;
                // Detaching from the old context first means a replaced or ended context no longer
                // reaches the hooks.
                if (old != null)
                {
                    old.ContextStatusChanged -= OnContextStatusChanged;
                    old.ItemListReceived -= OnItemListReceived;
                    old.CmdReceived -= OnCmdReceived;
                    old.ItemStatusChanged -= OnItemStatusChanged;
                    old.ItemBytesTransferredUpdated -= OnItemBytesTransferredUpdated;
                    old.ItemTransferRateChanged -= OnItemTransferRateChanged;
                }
                m_CurrentContext = value;
                if (value != null)
                {
                    value.ContextStatusChanged += OnContextStatusChanged;
                    value.ItemListReceived += OnItemListReceived;
                    value.CmdReceived += OnCmdReceived;
                    value.ItemStatusChanged += OnItemStatusChanged;
                    value.ItemBytesTransferredUpdated += OnItemBytesTransferredUpdated;
                    value.ItemTransferRateChanged += OnItemTransferRateChanged;
                }
            }
        }

        /// <summary>
        /// The change is raised on every set, even when the value is unchanged.
        /// </summary>
        public CoreContextStatus ContextStatus
        {
            get { return m_ContextStatus; }
            set
            {
                m_ContextStatus = value;
                RaisePropertyChanged("ContextStatus");
            }
        }

        public DeviceInfo TargetDevice
        {
            get { return m_TargetDevice; }
            set
            {
                m_TargetDevice = value;
                RaisePropertyChanged("TargetDevice");
            }
        }

        public PageProgressStatus PageProgress
        {
            get { return m_PageProgress; }
            set
            {
                m_PageProgress = value;
                RaisePropertyChanged("PageProgress");
            }
        }

        /// <summary>
        /// The commands the peer sent, oldest first (a copy).
        /// </summary>
        public List<CommandInfo> AllInteractionInfo
        {
            get
            {
                // Building the copy inside the lock lets callers enumerate it while the peer keeps
                // adding.
                lock (m_AllInteractionInfo)
                    return new List<CommandInfo>(m_AllInteractionInfo);
            }
        }

        public RelayCommand ResetCommand { get; private set; }

        /// <summary>
        /// Back to no peer: the connection ends and the interaction list is emptied.
        /// </summary>
        private void Reset()
        {
            // Disconnecting only starts here. CurrentContext stays set until the context reports a
            // terminal status to OnContextStatusChanged.
            Disconnect();
            lock (m_AllInteractionInfo)
                m_AllInteractionInfo.Clear();
            TargetDevice = null;
            ContextStatus = CoreContextStatus.Unknown;
        }

        /// <summary>
        /// Calling this more than once is harmless: the check keeps the handlers from being
        /// attached a second time.
        /// </summary>
        protected void Setup()
        {
            if (m_Sharable != null)
                return;
            m_Sharable = new CoreSharable();
            m_Sharable.PeerRequested += OnPeerRequested;
            m_Sharable.ConnectFailed += OnConnectFailed;
        }

        /// <summary>
        /// The disconnect is started without a callback; its outcome arrives later as a context
        /// status.
        /// </summary>
        protected void Disconnect()
        {
            var context = CurrentContext;
            if (context != null)
                m_Sharable.BeginDisconnect(context, null, null);
        }

        protected void SendCmd(int cmd, string param)
        {
            // Reading the property once into a local keeps a concurrent clearing of CurrentContext
            // from changing it between the check and the send.
            var context = CurrentContext;
            if (context == null)
            {
                LogHelper.LogError("No peer: command {0} not sent", (TransferCmd)cmd);
                return;
            }
            context.SendCmd(cmd, param);
        }

        protected void SendFile(List<CoreItemInfo> items, string sessionId)
        {
            var context = CurrentContext;
            // Unlike SendCmd, this drops the items without logging when there is no peer.
            if (context != null)
                context.SendItems(items, sessionId);
        }

        protected void AddInteractionInfo(CommandInfo info)
        {
            lock (m_AllInteractionInfo)
                m_AllInteractionInfo.Add(info);
            // The change is raised outside the lock, so listeners that read AllInteractionInfo do
            // not wait on it.
            RaisePropertyChanged("AllInteractionInfo");
        }

        protected virtual void OnPeerRequested(CoreContext context)
        {
        }

        /// <summary>
        /// The current context's status becomes ContextStatus; a context that has ended is let go,
        /// so that a new peer can be served.
        /// </summary>
        protected virtual void OnContextStatusChanged(CoreContext context, CoreContextStatus status)
        {
            // A status from any context other than the current one is ignored.
            if (context != CurrentContext)
                return;
            switch (status)
            {
                case CoreContextStatus.Disconnected:
                case CoreContextStatus.ManuallyDisconnected:
                case CoreContextStatus.Canceled:
                case CoreContextStatus.Rejected:
                case CoreContextStatus.PortNotFound:
                case CoreContextStatus.Failed:
                case CoreContextStatus.Finished:
                case CoreContextStatus.Stopped:
                    // Clearing the property detaches every handler. A new context can then be
                    // assigned without events from the ended one mixing in.
                    CurrentContext = null;
                    break;
            }
            // Runs after the context is cleared. With Finished, for example, listeners see
            // CurrentContext null when ContextStatus becomes Finished.
            ContextStatus = status;
        }

        protected virtual void OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
        }

        protected virtual void OnItemListReceived(CoreContext context, string sessionID, IEnumerable<CoreItemInfo> coreItems)
        {
        }

        protected virtual void OnConnectFailed()
        {
        }

        protected virtual void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {
        }

        protected virtual void OnItemTransferRateChanged(CoreItemInfo coreItem, long speed)
        {
        }

        protected virtual void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
        }
    }
}
