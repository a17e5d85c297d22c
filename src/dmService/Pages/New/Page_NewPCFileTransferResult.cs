using System;
using System.ComponentModel;
using System.Linq;
using MigrationTool.Transfer.Core;
using DataMigration.Utilities.Helper;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The new PC's transfer-result page.
    /// </summary>
    public class Page_NewPCFileTransferResult : Page_Base
    {
        private static Page_NewPCFileTransferResult instance;

        public static Page_NewPCFileTransferResult Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCFileTransferResult();
                        }
                    }
                }
                return instance;
            }
        }

        private Page_NewPCFileTransferResult()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        /// <summary>
        /// Nothing of an earlier result is kept by the page: it reads the files' states when asked.
        /// </summary>
        public void ResetPage()
        {
        }

        public override void ShowPage()
        {
            SendResult();
        }

        /// <summary>
        /// TRANSFER_PAUSE_RESULT and TRANSFER_COMPLETE_RESULT: the app gets the files that failed.
        /// </summary>
        public void OnReceivePipeMessage(TransDataType type, object args)
        {
            SendResult();
        }

        private void SendResult()
        {
            var failed = ((NewPCTransferExViewModel)DataContext).RecentFilesMgr.RecentFiles.SelectMany(group => group.FailedFiles).ToList();
            ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.TransferResult, JsonHelper.ToJson(failed));
        }

        /// <summary>
        /// Retries the files that failed: they go back to None (so the backup session learns it)
        /// and ResumeFailedTask sends them again; the app is told when a started retry ends.
        /// </summary>
        public void OnReceiveCreateRetrySession(object args)
        {
            var viewModel = (NewPCTransferExViewModel)DataContext;
            var context = viewModel.CurrentContext;
            if (context == null)
                return;
            foreach (var group in viewModel.RecentFilesMgr.RecentFiles.Where(group => !group.IsAllSuccessful))
            {
                foreach (var id in group.FailedFiles)
                    context.SetItemStatus(group.Files[id], CoreItemStatus.None);
            }
            PublicData.Instance.RetrySession = true;
            // The end is awaited only once a retry session starts: with nothing to retry no Finished comes.
            viewModel.ResumeFailedTaskEventObserver = () =>
            {
                viewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
                viewModel.PropertyChanged += TransferViewModel_PropertyChanged;
            };
            viewModel.ResumeFailedTaskCommand.Execute(null);
        }

        /// <summary>
        /// Stops a running retry.
        /// </summary>
        public void OnReceiveAbortRetryCommand(object args)
        {
            PublicData.Instance.RetrySession = false;
            ((NewPCTransferExViewModel)DataContext).CancelDownloadCommand.Execute(null);
        }

        private void TransferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var viewModel = (NewPCTransferExViewModel)DataContext;
            if (e.PropertyName == "Finished" && viewModel.Finished)
            {
                viewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
                PublicData.Instance.RetrySession = false;
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.TransferFinished,
                    viewModel.RecentFilesMgr.IsAllSuccessful() ? "true" : "false");
            }
        }
    }
}
