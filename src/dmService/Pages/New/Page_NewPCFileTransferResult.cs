using System;
using System.Linq;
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

        public void OnReceiveCreateRetrySession(object args)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
        }

        public void OnReceiveAbortRetryCommand(object args)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
        }
    }
}
