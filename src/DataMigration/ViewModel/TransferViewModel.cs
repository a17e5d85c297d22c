using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataMigration.Model;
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
    /// context's events to the virtual hooks.
    /// </summary>
    public class TransferViewModel : ViewModelBase
    {
        private const string PairingIssue = "Old PC ready and pairing: capture, search with the pin, connect with the key, PC info, disconnect";

        protected CoreSharable m_Sharable;
        protected CoreContext m_CurrentContext;
        private CoreContextStatus m_ContextStatus;
        private DeviceInfo m_TargetDevice;
        private PageProgressStatus m_PageProgress;
        private readonly ObservableCollection<CommandInfo> m_AllInteractionInfo = new ObservableCollection<CommandInfo>();

        protected TransferViewModel(IMessenger messenger)
            : base(messenger)
        {
            ResetCommand = new RelayCommand(Reset);
        }

        public CoreContext CurrentContext
        {
            get { return m_CurrentContext; }
            protected set { throw new NotImplementedException(PairingIssue); }
        }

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

        public ObservableCollection<CommandInfo> AllInteractionInfo
        {
            get { return m_AllInteractionInfo; }
        }

        public RelayCommand ResetCommand { get; private set; }

        private void Reset()
        {
            throw new NotImplementedException(PairingIssue);
        }

        protected void Setup()
        {
            throw new NotImplementedException(PairingIssue);
        }

        protected void Disconnect()
        {
            var context = CurrentContext;
            if (context != null)
                m_Sharable.BeginDisconnect(context, null, null);
        }

        protected void SendCmd(int cmd, string param)
        {
            throw new NotImplementedException(PairingIssue);
        }

        protected void SendFile(List<CoreItemInfo> items, string sessionId)
        {
            throw new NotImplementedException(PairingIssue);
        }

        protected void AddInteractionInfo(CommandInfo info)
        {
            throw new NotImplementedException(PairingIssue);
        }

        protected virtual void OnPeerRequested(CoreContext context)
        {
        }

        protected virtual void OnContextStatusChanged(CoreContext context, CoreContextStatus status)
        {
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
