using System;
using dmService.Model;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The cloud client's sign-in page.
    /// </summary>
    public class Page_NewPCDropboxSignIn : Page_Base
    {
        private static Page_NewPCDropboxSignIn instance;

        public static Page_NewPCDropboxSignIn Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCDropboxSignIn();
                        }
                    }
                }
                return instance;
            }
        }

        private Page_NewPCDropboxSignIn()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        /// <summary>
        /// Keeps the sign-in (both its parts) for the installs.
        /// </summary>
        public void SetOauthInfo(string p1, string p2)
        {
            EvritraDropboxModel.Instance.Token = p1 + "|" + p2;
        }

        /// <summary>
        /// Installs the client here and on the old PC.
        /// </summary>
        public void DownloadAndInstallDropboxClient()
        {
            ViewModelLocator.NewPCTransferEx.DownloadAndInstallDropbox();
        }
    }
}
