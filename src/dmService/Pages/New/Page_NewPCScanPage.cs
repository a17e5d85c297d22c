using System;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The new PC's scan page.
    /// </summary>
    public class Page_NewPCScanPage : Page_Base
    {
        private static Page_NewPCScanPage instance;

        public static Page_NewPCScanPage Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCScanPage();
                        }
                    }
                }
                return instance;
            }
        }

        private Page_NewPCScanPage()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        public void SendFastMigrationChosen(string selection)
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }
    }
}
