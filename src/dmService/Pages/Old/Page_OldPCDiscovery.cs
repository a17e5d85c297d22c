/*
 * Tracks the old PC's connection and transfer progress while it waits to be discovered, and
 * reports both to the client over the named pipe. ShowPage resets the shared OldPCTransfer view
 * model and starts the discovery broadcast when the current peer type is the old PC. StartCapture
 * then attaches the property handler and begins capture. The handler turns ContextStatus,
 * PageProgress and AllInteractionInfo changes into pipe messages. It keeps two flags:
 * canShowActive lets oldPcFinish fire at most once per connection, and m_LosingConnection tells a
 * reconnect apart from a first connection. HidePage stops discovery and detaches the handler,
 * while ClosePage stops both the discovery and the transfer view models.
 */
using dmService;
using dmService.Pages;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;
using System;
using System.Diagnostics;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration;

namespace dmService.Pages.Old
{
    public class Page_OldPCDiscovery : Page_Base
    {
        #region Data Members
        private static Page_OldPCDiscovery instance = null;
        public static Page_OldPCDiscovery Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_OldPCDiscovery();
                        }
                    }
                }
                return instance;
            }
        }
        /// <summary>
        /// Callback run when a transfer ends in cancellation or error during a connection; while it
        /// is null, no one is notified.
        /// </summary>
        public Action oldPcFinish = null;
        /// <summary>
        /// True from a Connected status until the first cancel or error, or until a disconnect. It
        /// gates oldPcFinish so that it fires once per connection.
        /// </summary>
        private bool canShowActive = false;
        /// <summary>
        /// Set by LosingConnection and cleared by the next Connected, Disconnected or
        /// ManuallyDisconnected status, so a Connected that follows a loss is treated as a
        /// reconnect.
        /// </summary>
        private bool m_LosingConnection = false;
        #endregion

        #region Construtor
        public Page_OldPCDiscovery()
        {
            this.DataContext = ViewModelLocator.OldPCTransfer;
        }
        #endregion

        #region Public Methods

        public override void ShowPage()
        {
            try
            {
                OldPCTransferViewModel _transferViewModel = this.DataContext as OldPCTransferViewModel;
                if (_transferViewModel != null)
                {
                    // Clears the previous target and status so the handler starts from NotStart
                    // rather than from a stale connection.
                    _transferViewModel.TargetDevice = null;
                    _transferViewModel.ContextStatus = CoreContextStatus.NotStart;
                }

                base.ShowPage();

                // Broadcasting starts only when PublicData's peer type, which
                // Page_PCPeerChoose.SetPCPeerType writes, is PEER_OLD. The value false is passed
                // as the command parameter.
                if (PublicData.Instance.PeerType_Current == MIGRATE_PEER_TYPE.PEER_OLD)
                {
                    DiscoverViewMode _discoverViewMode = ViewModelLocator.Discover;
                    if (_discoverViewMode != null)
                        _discoverViewMode.StartBroadcastCommand.Execute(false);
                }

                StartCapture();
            }
            catch (Exception ex)
            {
                // A failure while showing is logged twice, its stack trace at debug level and its
                // message at error level. It is not rethrown, so the caller never sees it.
                LogHelper.LogDebug(LogHelper.Logger, "An error ocurr when showing old pc discovery page: {0}", ex.StackTrace);
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when showing old pc discovery page: {0}", ex.Message);
            }

        }

        public void StartCapture()
        {
            OldPCTransferViewModel _transferViewModel = this.DataContext as OldPCTransferViewModel;
            if (_transferViewModel != null)
            {
                // Removing the handler before adding it keeps one handler attached even when
                // ShowPage runs again without HidePage. Removing a handler that is not attached
                // does nothing.
                _transferViewModel.PropertyChanged -= this.TransferViewModel_PropertyChanged;
                _transferViewModel.PropertyChanged += this.TransferViewModel_PropertyChanged;
                _transferViewModel.StartCaptureCommand.Execute(null);
            }
        }

        void TransferViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OldPCTransferViewModel model = this.DataContext as OldPCTransferViewModel;
            if (model == null) return;

            if (e.PropertyName == "ContextStatus")
            {
                Logger.Debug("ContextStatus changed:" + model.ContextStatus);
                // Example: LosingConnection sets m_LosingConnection. The next Connected then skips
                // the OldPageVerify step and clears the flag, but still sends "Connected" over the
                // pipe.
                if (model.ContextStatus == CoreContextStatus.Connected)
                {
                    canShowActive = true;

                    if (!m_LosingConnection)
                    {
                        ChangeProgressStatus(PageProgressStatus.OldPageVerify);
                    }
                    else
                    {
                        m_LosingConnection = false;
                    }

                    namePipeSend("Connected");
                }
                else if (model.ContextStatus == CoreContextStatus.Disconnected)
                {
                    canShowActive = false;
                    m_LosingConnection = false;

                    ChangeProgressStatus(PageProgressStatus.OldPCWait);
                    namePipeSend("Disconnected");
                }
                else if (model.ContextStatus == CoreContextStatus.ManuallyDisconnected)
                {
                    canShowActive = false;
                    m_LosingConnection = false;

                    ChangeProgressStatus(PageProgressStatus.OldPCWait);
                    namePipeSend("ManuallyDisconnected");
                }
                else if (model.ContextStatus == CoreContextStatus.LosingConnection)
                {
                    // Neither the progress nor canShowActive changes here, so a later Connected
                    // resumes the same connection and oldPcFinish stays armed.
                    m_LosingConnection = true;
                    namePipeSend("LosingConnection");
                }
            }
            else if (e.PropertyName == "PageProgress")
            {

                Logger.Debug("PageProgressStatus changed:" + model.PageProgress);
                // TransferFinished never triggers oldPcFinish; only TransferCancelled or Error do,
                // and only while canShowActive is set. Example: after Connected, an Error calls
                // oldPcFinish and clears the flag, so a second Error before the next Connected
                // calls nothing.
                if (model.PageProgress != PageProgressStatus.TransferFinished)
                {
                    if (model.PageProgress == PageProgressStatus.TransferCancelled ||
                        model.PageProgress == PageProgressStatus.Error)
                    {
                        if (canShowActive == true)
                        {
                            canShowActive = false;
                            if (oldPcFinish != null)
                            {
                                oldPcFinish();
                            }
                        }
                    }
                }

                // Every PageProgress value, finished or not, is still passed on after the callback
                // check.
                ChangeProgressStatus(model.PageProgress);
            }
            else if (e.PropertyName == "AllInteractionInfo")
            {
                // The view model's interaction list is sent as the payload of an
                // InteractiveListChanged message.
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.InteractiveListChanged, model.AllInteractionInfo);
                Logger.Debug("AllInteractionInfo changed.");
            }



        }
        public override void HidePage()
        {
            try
            {

                // Hiding stops the broadcast and detaches the handler but does not run the
                // transfer view model's StopCommand; only ClosePage does that.
                DiscoverViewMode _discoverViewMode = ViewModelLocator.Discover;
                if (_discoverViewMode != null)
                    _discoverViewMode.StopCommand.Execute(null);

                OldPCTransferViewModel _transferViewModel = this.DataContext as OldPCTransferViewModel;
                if (_transferViewModel != null)
                    _transferViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;

                base.HidePage();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when hiding old pc ready page: {0}", ex.Message);
            }
        }

        public override void ClosePage()
        {
            try
            {
                // base.ClosePage runs before the view models are stopped. An exception from either
                // is logged and not rethrown.
                base.ClosePage();
                StopAllViewModel();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when closing old pc ready page :{0}", ex.Message);
            }

        }

        #endregion Public Methods

        #region Private Methods
        private void StopAllViewModel()
        {
            // Stops discovery first, then the transfer view model. Each step is skipped when its
            // reference is null or of another type.
            DiscoverViewMode _discoverViewMode = ViewModelLocator.Discover;
            if (_discoverViewMode != null)
                _discoverViewMode.StopCommand.Execute(null);

            OldPCTransferViewModel _transferViewModel = this.DataContext as OldPCTransferViewModel;
            if (_transferViewModel != null)
                _transferViewModel.StopCommand.Execute(null);
        }

        private void ChangeProgressStatus(PageProgressStatus paramStatus)
        {
        }
        private void DisConnect()
        {
            OldPCTransferViewModel _transferViewModel = this.DataContext as OldPCTransferViewModel;
            if (_transferViewModel == null) return;
            _transferViewModel.StopCommand.Execute(null);
        }


        /// <summary>
        /// Connection states go to the client as plain string names under the
        /// DeviceConnectionStatus message type.
        /// </summary>
        void namePipeSend(string connectStatus)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.DeviceConnectionStatus, connectStatus);
        }

        #endregion
    }
}
