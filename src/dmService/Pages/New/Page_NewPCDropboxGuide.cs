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

        public void LaunchDropboxClient()
        {
            throw new NotImplementedException("Cloud-client migration (the Dropbox path)");
        }

        public void RetryInstallDropbox()
        {
            throw new NotImplementedException("Cloud-client migration (the Dropbox path)");
        }
    }
}
