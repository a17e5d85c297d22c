/*
 * Serves the cloud client's guide page from the service. Its data context is the shared
 * NewPCTransferEx view model, and both of its actions just forward to that view model: one
 * launches the client on the old PC, the other starts the install again.
 */
using System;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The cloud client's guide page.
    /// </summary>
    public class Page_NewPCDropboxGuide : Page_Base
    {
        private static Page_NewPCDropboxGuide instance;

        public static Page_NewPCDropboxGuide Instance
        {
            get
            {
                // Double-checked creation: the lock is taken only while there is no instance, and
                // the second test stops two threads from both constructing one.
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCDropboxGuide();
                        }
                    }
                }
                return instance;
            }
        }

        private Page_NewPCDropboxGuide()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        /// <summary>
        /// Launches the client on the old PC.
        /// </summary>
        public void LaunchDropboxClient()
        {
            ViewModelLocator.NewPCTransferEx.LaunchDropboxClientOnOldPC();
        }

        public void RetryInstallDropbox()
        {
            ViewModelLocator.NewPCTransferEx.DownloadAndInstallDropbox();
        }
    }
}
