/*
 * Relays Dropbox install progress from the shared new-PC transfer view model to the client over
 * the named pipe. The singleton binds to ViewModelLocator.NewPCTransferEx in its constructor.
 * ShowPage attaches a PropertyChanged handler and asks the view model for the old PC's install
 * status, and HidePage detaches the handler. While the handler is attached, each of three
 * recognised property-change names becomes one pipe message, so the view model's events decide
 * what the client is told.
 */
using dmService;
using dmService.Pages;
using dmService.Pages.New;
using DataMigration;
using DataMigration.Model;
using DataMigration.ViewModel;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using DataMigration.AutoUpdate;
using System.Windows;
using NLog;
using System.ComponentModel;
using dmService.Model;

namespace dmService.Pages.New
{
    public class Page_NewPCDropboxFeedbackSelection : Page_Base
    {
        private static Page_NewPCDropboxFeedbackSelection _instance = null;
        /// <summary>
        /// Lazy creation is double-checked under the base class's shared locker, so concurrent
        /// first callers still build one instance.
        /// </summary>
        public static Page_NewPCDropboxFeedbackSelection Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (locker)
                    {
                        if (_instance == null)
                        {
                            _instance = new Page_NewPCDropboxFeedbackSelection();
                        }
                    }
                }
                return _instance;
            }
        }

        private Page_NewPCDropboxFeedbackSelection()
        {
            GlobalEvents.Instance.PipeDisconnected += Instance_PipeDisconnected;
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        void Instance_PipeDisconnected()
        {
        }

        private void NewPCTransferEx_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            NewPCTransferExViewModel viewModel = this.DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
                return;
            // Property names are matched as plain strings, and a name outside these three sends
            // nothing. The install phase is sent as its enum name through ToString, not as its
            // number.
            if (e.PropertyName == "DropboxInstallStatusChanged")
            {
                InstallPhase phase = viewModel.GetDropboxInstallStatus();
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.DropboxInstallStatus, phase.ToString());                                //write pipe msg
            }
            else if (e.PropertyName == "OldPCDropboxInstallFailed")
            {
                // Both failure cases share one message type and are told apart only by the
                // payload, "old" or "new".
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.DropboxInstallFail, "old");                                //write pipe msg
            }
            else if (e.PropertyName == "NewPCDropboxInstallFailed")
            {
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.DropboxInstallFail, "new");                              //write pipe msg
            }
        }

        public override void ShowPage()
        {
            // It subscribes before the null check, so the handler is attached even when the view
            // model has the wrong type; a page shown again keeps one handler.
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= NewPCTransferEx_PropertyChanged;
            ViewModelLocator.NewPCTransferEx.PropertyChanged += NewPCTransferEx_PropertyChanged;

            NewPCTransferExViewModel viewModel = this.DataContext as NewPCTransferExViewModel;
            if (viewModel == null)
                return;
            // The fetch runs after the handler is attached, so any DropboxInstallStatusChanged it
            // raises is already forwarded to the pipe.
            viewModel.FetchOldPCDropboxInstallStatus();

            base.ShowPage();
        }

        public override void ClosePage()
        {
        }

        public override void HidePage()
        {
            // Closing the page leaves the handler attached until the page is hidden or shown again.
            ViewModelLocator.NewPCTransferEx.PropertyChanged -= NewPCTransferEx_PropertyChanged;
            base.HidePage();
        }
    }
}
