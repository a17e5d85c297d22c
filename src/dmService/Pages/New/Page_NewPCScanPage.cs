/*
 * Relays the new PC's scan results and fast-migration answers from the view model to the desktop
 * app over the named pipe. ShowPage attaches a property-change handler and a message handler on
 * the "Token_NewPCTransferViewModel_FastMigrationChosenResponse" token, and HidePage detaches
 * both. The app's choice goes the other way through SendFastMigrationChosen into the view model's
 * command. The response that comes back on the token is forwarded to the app as
 * FastMigrationChosenResponse.
 */
using System;
using System.ComponentModel;
using DataMigration.Utilities.Helper;
using GalaSoft.MvvmLight.Messaging;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The new PC's scan page.
    /// </summary>
    public class Page_NewPCScanPage : Page_Base
    {
        private static Page_NewPCScanPage instance;

        /// <summary>
        /// Built once, on first use, under the shared locker. The second null check stops two
        /// threads that both saw null from each creating a page.
        /// </summary>
        public static Page_NewPCScanPage Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCScanPage();
                        }
                    }
                }
                return instance;
            }
        }

        private Page_NewPCScanPage()
        {
            // This page shares its NewPCTransferEx view model with the other new-PC pages, so
            // their handlers all see the same Scanned, Finished and progress state.
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        private NewPCTransferExViewModel ViewModel
        {
            get { return (NewPCTransferExViewModel)DataContext; }
        }

        /// <summary>
        /// Tells the app when the scan is done (and when the old PC's selection changes) and when the
        /// old PC took the fast-migration choice.
        /// </summary>
        public override void ShowPage()
        {
            // The handler is removed before it is added, so showing the page twice without hiding
            // it keeps one subscription. With two, each RecentFilesInfo message would be sent
            // twice.
            ViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
            ViewModel.PropertyChanged += TransferViewModel_PropertyChanged;
            MvvmLightHelper.RegisterUniqueMessageHandler<string>(Messenger.Default, this, "Token_NewPCTransferViewModel_FastMigrationChosenResponse", OnFastMigrationChosenResponse);
        }

        public override void HidePage()
        {
            ViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
            MvvmLightHelper.UnRegisterUniqueMessageHandler<string>(Messenger.Default, this, "Token_NewPCTransferViewModel_FastMigrationChosenResponse", OnFastMigrationChosenResponse);
        }

        public void SendFastMigrationChosen(string selection)
        {
            ViewModel.FastMigrationChosenCommand.Execute(selection);
        }

        private void TransferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to true is reported; resetting Scanned to false sends nothing.
            if (e.PropertyName == "Scanned" && ViewModel.Scanned)
            {
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.RecentFilesInfo, ViewModel.RecentFilesMgr.RecentFilesInfo);
            }
        }

        private void OnFastMigrationChosenResponse(string response)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.FastMigrationChosenResponse, response);
        }
    }
}
