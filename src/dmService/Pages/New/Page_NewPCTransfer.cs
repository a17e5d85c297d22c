using System;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The new PC's transfer page.
    /// </summary>
    public class Page_NewPCTransfer : Page_Base
    {
        private static Page_NewPCTransfer instance;

        public static Page_NewPCTransfer Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCTransfer();
                        }
                    }
                }
                return instance;
            }
        }

        private Page_NewPCTransfer()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        /// <summary>
        /// Detaches the page from the view model.
        /// </summary>
        public void Reset()
        {
        }

        public void SearchBackupSessionHeader(bool databaseUnavailable)
        {
            throw new NotImplementedException("Resume an interrupted transfer from its backup session");
        }

        public void ResumeTransfer()
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }

        public void PauseTransfer()
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }

        public void TransferMore()
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }

        public void CancelTransfer()
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }

        public void OnUserChooseToRecoverBackupSessionCmd(object args)
        {
            throw new NotImplementedException("Resume an interrupted transfer from its backup session");
        }

        public void OnCheckFileOccupied(string args)
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }

        public void OnStartDownload(string args)
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }
    }
}
