/*
 * Drives the new computer's side of finding and connecting to the old computer, reporting each
 * stage to the UI process over the named pipe. It watches connection-status changes on the
 * transfer view model, stopping the discovery view model's search on connect and restarting it on
 * an unexpected disconnect. Once connected, it sends this machine's user, model and OS version to
 * the old computer, then reports whether the last backup session belongs to the connected device.
 * ShowPage hooks the handlers and HidePage or Reset unhooks them, so each ShowPage should be
 * matched by one of them, since the discovery events are added without a prior removal.
 */
#region

using System;
using System.ComponentModel;
using System.Security;
using System.Threading;
using DataMigration;
using DataMigration.Model;
using DataMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using MigrationTool.Discovery.Discovery;
using MigrationTool.Transfer.Core;

#endregion

namespace dmService.Pages.New
{
    internal class Page_NewPCDiscovery : Page_Base
    {
        #region static property

        private static Page_NewPCDiscovery instance;
        /// <summary>
        /// Set true by ShowPage and false by HidePage and Reset; a Disconnected status restarts
        /// searching only while it is true.
        /// </summary>
        private bool isPageVisible;

        public static Page_NewPCDiscovery Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        // The second null check inside the lock lets only one of two threads that
                        // passed the outer check together create the page.
                        if (instance == null)
                        {
                            instance =
                                new Page_NewPCDiscovery();
                        }
                    }
                }
                return instance;
            }
        }

        #endregion

        #region Interface Function

        /// <summary>
        /// Unhooks the status handler and stops discovery, but unlike HidePage it leaves the
        /// pin-code and cannot-find handlers attached and the peer list in place.
        /// </summary>
        public void Reset()
        {
            //remove property change handler
            isPageVisible = false;
            if (DataContext is NewPCTransferExViewModel)
            {
                ((NewPCTransferExViewModel)DataContext).PropertyChanged -=
                    TransferViewModel_PropertyChanged;
            }

            var viewModel = ViewModelLocator.Discover;
            if (viewModel != null)
            {
                viewModel.StopCommand.Execute(null);
            }
        }

        public Page_NewPCDiscovery()
        {
            // The data context is fixed here; the handlers cast it back and return without acting
            // if it is not a NewPCTransferExViewModel.
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        public override void ShowPage()
        {
            CoreManager.Instance.SecureShareKeyForDiscovery = null;
            var viewModel = ViewModelLocator.Discover;
            if (viewModel != null)
            {
                viewModel.PinCodeError += DiscoverViewMode_PinCodeError;
                viewModel.CannotFindOldPC += DiscoverViewMode_CannotFindOldPC;
            }

            isPageVisible = true;
            try
            {
                // A new 32-hex-digit ID ("N" format, no hyphens) is issued on every showing, and
                // again on each visible disconnect below.
                CoreLocalDevice.Instance.ID = Guid.NewGuid().ToString("N");
                if (DataContext is NewPCTransferExViewModel)
                {
                    ((NewPCTransferExViewModel)DataContext).PropertyChanged -=
                        TransferViewModel_PropertyChanged;
                    ((NewPCTransferExViewModel)DataContext).PropertyChanged +=
                        TransferViewModel_PropertyChanged;
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged; isPageVisible is already true, so the page still
                // counts as visible.
                LogHelper.LogError(LogHelper.Logger, "An error occur when showing discovery Page :{0}", ex.Message);
            }
        }

        private void DiscoverViewMode_CannotFindOldPC()
        {
            // Discovery failures reach the UI only as a status code with no payload.
            ServiceMain.namedPipeServerPort.SendMessage((int)dmStatus.ConnectError, null);
        }

        private void DiscoverViewMode_PinCodeError()
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)dmStatus.PinCodeError, null);
        }

        public override void HidePage()
        {
            var viewModel = ViewModelLocator.Discover;
            if (viewModel != null)
            {
                viewModel.PinCodeError -= DiscoverViewMode_PinCodeError;
                viewModel.CannotFindOldPC -= DiscoverViewMode_CannotFindOldPC;
            }

            // Clears the peers found in the last search so none carry over to the next showing.
            LANDiscovery.Instance.PeerIpListInfo = null;
            isPageVisible = false;
        }

        #endregion

        private void TransferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
            {
                return;
            }

            switch (e.PropertyName)
            {
                case "ContextStatus":
                    Logger.Debug("NewPCDiscoveryPage>>>ContextStatus changed:" + viewModel.ContextStatus);
                    // On Connected the search is stopped first, then the UI gets "Connected,
                    // <device name>", then PC info goes to the old computer and the backup-session
                    // check runs, in that order.
                    if (viewModel.ContextStatus == CoreContextStatus.Connected)
                    {
                        var dvm = ViewModelLocator.Discover;
                        if (dvm != null)
                        {
                            dvm.StopCommand.Execute(null);
                        }

                        namePipeSend("Connected, " + viewModel.TargetDevice.Name);
                        SendNewPCInfoToOldPC();
                        ValidateBackupSession();
                    }
                    else if (viewModel.ContextStatus == CoreContextStatus.Connecting)
                    {
                        var dvm = ViewModelLocator.Discover;
                        if (dvm != null)
                        {
                            dvm.StopCommand.Execute(null);
                        }

                        namePipeSend("Connecting");
                    }
                    else if (viewModel.ContextStatus == CoreContextStatus.Canceled ||
                             viewModel.ContextStatus == CoreContextStatus.PortNotFound ||
                             viewModel.ContextStatus == CoreContextStatus.Rejected)
                    {
                        // The two-second sleep blocks the thread raising the event, and happens
                        // only when a discover view model exists, before "Failed" is reported.
                        if (ViewModelLocator.Discover != null)
                        {
                            Thread.Sleep(2000); //ms
                        }

                        namePipeSend("Failed");
                    }
                    else if (viewModel.ContextStatus == CoreContextStatus.Disconnected)
                    {
                        // Only a disconnect while the page is visible gets a fresh ID and a new
                        // search; either way the UI is told "Disconnected".
                        if (isPageVisible)
                        {
                            CoreLocalDevice.Instance.ID = Guid.NewGuid().ToString("N");
                            StartSearch();
                        }

                        namePipeSend("Disconnected");
                    }
                    else if (viewModel.ContextStatus == CoreContextStatus.ManuallyDisconnected)
                    {
                        namePipeSend("ManuallyDisconnected");
                    }
                    
                    break;
            }
        }

        private void SendNewPCInfoToUI()
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)dmStatus.NewComputerMessage,
                string.Format("{0}|{1}|{2}", Environment.UserName,
                    ComputerSystemHelper.GetModel(),
                    ComputerSystemHelper.GetOS_Version()));
        }

        private void SendNewPCInfoToOldPC()
        {
            var viewModel = ViewModelLocator.NewPCTransferEx;
            // For example user "u1" on model "M" with OS version "10" gives "u1|M|10".
            var sendMsg = string.Format("{0}|{1}|{2}", Environment.UserName, ComputerSystemHelper.GetModel(),
                ComputerSystemHelper.GetOS_Version());
            // The handler is set before the command runs so the old computer's reply is routed to
            // PCInfoEvent.
            viewModel.PCInfoHandle = PCInfoEvent;
            viewModel.SendPCInfoCommand.Execute(sendMsg);
        }

        /// <summary>
        /// Receives the old computer's PC info and passes it to the UI unchanged under
        /// PCInfoTargetMessage.
        /// </summary>
        private void PCInfoEvent(string obj)
        {
            /* Send PCInfo to UI
             * Format: Username|MachineModel|OSVersion
             */
            ServiceMain.namedPipeServerPort.SendMessage((int)dmStatus.PCInfoTargetMessage, obj);
        }

        private void namePipeSend(string connectStatus)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)dmStatus.ConnectDevice, connectStatus);
        }

        private void ValidateBackupSession()
        {
            var viewModel = ViewModelLocator.NewPCTransferEx;
            if (viewModel != null)
            {
                // Result is "skip" without a target device or a recoverable last session,
                // "matched" when the session owner equals the device serial number, otherwise
                // "unmatched"; TargetDevice itself must be non-null.
                string checkResult = "skip"; //no device, no backup session or function not set
                var device = viewModel.TargetDevice.Device;
                if (device != null)
                {
                    var backupSession = PublicData.Instance.LastBackupSession;
                    if (backupSession != null && backupSession.IsRecover)
                    {
                        if (backupSession.SessionOwnner == device.DeviceSN)
                        {
                            checkResult = "matched";
                        }
                        else
                        {
                            checkResult = "unmatched";
                        }
                    }
                }
                ServiceMain.namedPipeServerPort.SendMessage((int)dmStatus.ValidateTargetBackupSessionResult, checkResult);
                return;
            }

            // Reached only when the view model is null; nothing is sent to the UI in that case.
            LogHelper.LogError(Logger, "transferViewModel can not be null");
        }

        /// <summary>
        /// Handles the UI's answer to an "unmatched" result; args must be non-null because ToString
        /// is called on it.
        /// </summary>
        public void OnBackupSessionUnmatchedTargetMachineResponse(object args)
        {
            var res = args.ToString();
            // "retry" disconnects from the current device and starts a new search; any other
            // answer drops the last backup session and keeps the connection.
            if (res == "retry")
            {
                var viewModel = ViewModelLocator.NewPCTransferEx;
                if (viewModel != null)
                {
                    viewModel.DisconnectCommand.Execute(null);
                }

                StartSearch();
            }
            else
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }
        }

        public void OnStopSearch()
        {
            var viewModel = ViewModelLocator.Discover;
            if (viewModel != null)
            {
                viewModel.StopCommand.Execute(null);
            }
        }

        public void StartSearch()
        {
            var viewModel = ViewModelLocator.Discover;
            if (viewModel != null)
            {
                // Does nothing when no discover view model is available.
                viewModel.StartSearchCommand.Execute(true);
            }
        }

    }
}
