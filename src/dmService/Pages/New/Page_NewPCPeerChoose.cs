using System;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The new PC's page where the user chooses what to migrate from; it is only shown and hidden.
    /// </summary>
    public class Page_NewPCPeerChoose : Page_Base
    {
        private static Page_NewPCPeerChoose instance;

        public static Page_NewPCPeerChoose Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCPeerChoose();
                        }
                    }
                }
                return instance;
            }
        }

        private Page_NewPCPeerChoose()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

    }
}
