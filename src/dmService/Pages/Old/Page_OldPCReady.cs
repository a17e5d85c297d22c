/*
 * Reports the old PC's connection and transfer state to the client over the named pipe once a new
 * PC is known. ShowPage sends the NewPCInfo of the shared OldPCTransfer view model and attaches a
 * PropertyChanged handler. HidePage detaches the handler and stops the transfer view model, and
 * ClosePage stops discovery as well. The handler maps ContextStatus, PageProgress and
 * AllInteractionInfo changes to pipe messages. canShowActive lets oldPcFinish fire at most once
 * per connection, and m_LosingConnection tells a reconnect apart from a first connection.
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
    public class Page_OldPCReady : Page_Base
    {
        #region Data Members
        private static Page_OldPCReady instance = null;
        public static Page_OldPCReady Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_OldPCReady();
                        }
                    }
                }
                return instance;
            }
        }
        /// <summary>
        /// Invoked when a transfer is cancelled or fails while canShowActive is set; while it is
        /// null, nothing is called.
        /// </summary>
        public Action oldPcFinish = null;
        private bool canShowActive = false;
        /// <summary>
        /// Set by LosingConnection. A following Connected clears it instead of moving progress to
        /// OldPageVerify.
        /// </summary>
        private bool m_LosingConnection = false;
        #endregion

        #region Construtor
        public Page_OldPCReady()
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
                    // NewPCInfo is sent before the handler is attached, so the client gets the
                    // current value even if it never changes while this page is shown.
                    ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.NewPCInfoChanged, _transferViewModel.NewPCInfo);
                    // Unlike Page_OldPCDiscovery.StartCapture, the handler is added without first
                    // being removed, so each ShowPage must be matched by a HidePage for the page
                    // to hold a single subscription.
                    _transferViewModel.PropertyChanged += this.TransferViewModel_PropertyChanged;
                }

                base.ShowPage();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when showing old pc ready page: {0}", ex.Message);
            }

        }

        void TransferViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OldPCTransferViewModel model = this.DataContext as OldPCTransferViewModel;
            if (model == null) return;

            if (e.PropertyName == "ContextStatus")
            {
                Logger.Debug("ContextStatus changed:" + model.ContextStatus);
                // Example: Disconnected clears both flags, sets progress to OldPCWait and sends
                // "Disconnected". A later Connected then arms canShowActive and moves progress to
                // OldPageVerify.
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
                    m_LosingConnection = true;
                    namePipeSend("LosingConnection");
                }
            }
            else if (e.PropertyName == "PageProgress")
            {

                Logger.Debug("PageProgressStatus changed:" + model.PageProgress);
                // Only TransferCancelled or Error, with canShowActive set, runs oldPcFinish. The
                // flag is cleared first, so a repeated cancel or error within the same connection
                // does nothing more.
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


                ChangeProgressStatus(model.PageProgress);
            }
            else if (e.PropertyName == "AllInteractionInfo")
            {
                // The whole interaction list is forwarded as the payload of
                // InteractiveListChanged.
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.InteractiveListChanged, model.AllInteractionInfo);
                Logger.Debug("AllInteractionInfo changed.");
            }
        }

        public override void HidePage()
        {
            try
            {
                OldPCTransferViewModel _transferViewModel = this.DataContext as OldPCTransferViewModel;
                if (_transferViewModel != null)
                {
                    // The handler is detached before StopCommand runs, so status changes raised by
                    // stopping no longer reach this page's handler.
                    _transferViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
                    _transferViewModel.StopCommand.Execute(null);
                }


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
                base.ClosePage();
                // Discovery and transfer are stopped after base.ClosePage; failures are logged,
                // not rethrown.
                StopAllViewModel();
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when closing old pc ready page :{0}", ex.Message);
            }

        }


        private void StopAllViewModel()
        {
            DiscoverViewMode _discoverViewMode = ViewModelLocator.Discover;
            if (_discoverViewMode != null)
                _discoverViewMode.StopCommand.Execute(null);

            OldPCTransferViewModel _transferViewModel = this.DataContext as OldPCTransferViewModel;
            if (_transferViewModel != null)
                _transferViewModel.StopCommand.Execute(null);
        }
        #endregion Public Methods

        #region Private Methods
        private void ChangeProgressStatus(PageProgressStatus paramStatus)
        {
        }

        /// <summary>
        /// Sends the connection state's name under DeviceConnectionStatus.
        /// </summary>
        void namePipeSend(string connectStatus)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.DeviceConnectionStatus, connectStatus);
        }
        #endregion
    }
}
