using System;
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

        public void ResetPage()
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }

        public void OnReceivePipeMessage(TransDataType type, object args)
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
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
