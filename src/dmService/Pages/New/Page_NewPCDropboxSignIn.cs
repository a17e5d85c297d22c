using System;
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

        public void SetOauthInfo(string p1, string p2)
        {
            throw new NotImplementedException("Cloud-client migration (the Dropbox path)");
        }

        public void DownloadAndInstallDropboxClient()
        {
            throw new NotImplementedException("Cloud-client migration (the Dropbox path)");
        }
    }
}
