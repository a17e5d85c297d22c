/*
 * Connects the app's file-choose page to the shared NewPCTransferEx view model: each public method
 * runs one view-model command, and the results go back to the app over the service's named pipe.
 * Answers to size, file-select and battery-time requests come through handlers set once in the
 * constructor, while file-list and space-check results come as Messenger messages that the page
 * receives only between ShowPage and HidePage. ChooseFinish marks the migration as customized with
 * chosen files.
 */
using System;
using DataMigration.Utilities.Helper;
using GalaSoft.MvvmLight.Messaging;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The new PC's file-choose page.
    /// </summary>
    public class Page_NewPCFileChoose : Page_Base
    {
        private static Page_NewPCFileChoose instance;

        public static Page_NewPCFileChoose Instance
        {
            get
            {
                // Double-checked creation, so only one page is built even when threads race here.
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCFileChoose();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// The old PC's answers to this page's requests go to the app as they come.
        /// </summary>
        private Page_NewPCFileChoose()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
            // Assigning a handler replaces any handler set before on the shared view model; these
            // handlers stay in place whether or not the page is shown.
            ViewModel.TransferSizeResponseHandle = response => Send(FromServiceMessageType.TransferTotalSize, response);
            ViewModel.FileSelectResponseHandle = response => Send(FromServiceMessageType.FileSelectResponse, response);
            ViewModel.GetBatteryLeftTimeResponseHandle = response => Send(FromServiceMessageType.BatteryLeftTime, response);
        }

        private NewPCTransferExViewModel ViewModel
        {
            // Reads back the view model that the constructor set as DataContext.
            get { return (NewPCTransferExViewModel)DataContext; }
        }

        public override void ShowPage()
        {
            // Subscribed only while the page is shown; this page does not forward results
            // published under these tokens while it is hidden.
            MvvmLightHelper.RegisterUniqueMessageHandler<string>(Messenger.Default, this, "Token_NewPCTransferViewModel_FileListResponse", OnFileListResponse);
            MvvmLightHelper.RegisterUniqueMessageHandler<string>(Messenger.Default, this, "Token_NewPCTransferViewModel_CheckSpaceResult", OnCheckSpaceResult);
        }

        public override void HidePage()
        {
            // Has to use the same tokens and handlers as ShowPage, or those subscriptions are not
            // removed.
            MvvmLightHelper.UnRegisterUniqueMessageHandler<string>(Messenger.Default, this, "Token_NewPCTransferViewModel_FileListResponse", OnFileListResponse);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<string>(Messenger.Default, this, "Token_NewPCTransferViewModel_CheckSpaceResult", OnCheckSpaceResult);
        }

        /// <summary>
        /// The files chosen here are what the transfer moves.
        /// </summary>
        public void ChooseFinish()
        {
            PublicData.Instance.IsCustomizeMigration = true;
            PublicData.Instance.FilesChosenInCustomMigration = true;
        }

        public void GetFileList(FileList_Item item)
        {
            ViewModel.GetFileListCommand.Execute(item);
        }

        public void SelectFile(FileList_Item item)
        {
            ViewModel.SelectFileCommand.Execute(item);
        }

        /// <summary>
        /// The old PC answers the sizes of the chosen files and settings together.
        /// </summary>
        public void SelectedFilesSizeRequest()
        {
            ViewModel.GetSelectedSettingsSizeCommand.Execute(null);
        }

        public void SelectedSettingsSizeRequest()
        {
            ViewModel.GetSelectedSettingsSizeCommand.Execute(null);
        }

        public void SpeedTestRequest()
        {
            ViewModel.SpeedTestCommand.Execute(null);
        }

        public void TransferTotalSizeRequest()
        {
            ViewModel.GetTransferTotalSizeCommand.Execute(null);
        }

        public void CheckSpace()
        {
            ViewModel.GetRootDrivesSelectedFilesSizeCommand.Execute(null);
        }

        public void Scan()
        {
            ViewModel.ScanCommand.Execute(null);
        }

        /// <summary>
        /// The payload is forwarded unchanged.
        /// </summary>
        private void OnFileListResponse(string response)
        {
            Send(FromServiceMessageType.FileListResponse, response);
        }

        private void OnCheckSpaceResult(string result)
        {
            Send(FromServiceMessageType.CheckSpaceResult, result);
        }

        /// <summary>
        /// The message type goes on the pipe as its integer value, so the app has to number
        /// FromServiceMessageType the same way.
        /// </summary>
        private static void Send(FromServiceMessageType type, string payload)
        {
            ServiceMain.namedPipeServerPort.SendMessage((int)type, payload);
        }
    }
}
