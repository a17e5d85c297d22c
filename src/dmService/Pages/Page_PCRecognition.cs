/*
 * Resets migration state when the PC recognition step is shown, and records the chosen migration
 * mode. ShowPage resets the new-PC discovery and transfer pages and both transfer view models. It
 * then searches for old-PC backup session headers unless a login event has already done so.
 * SetMigrateMode stores the mode in PublicData.
 */
using dmService;
using dmService.Pages;
using dmService.Pages.New;
using DataMigration;
using DataMigration.Model;
using DataMigration.Utilities;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;


namespace dmService.Pages
{
    public class Page_PCRecognition : Page_Base
    {
        private static Page_PCRecognition instance = null;
        public static Page_PCRecognition Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_PCRecognition();
                        }
                    }
                }
                return instance;
            }
        }

        public override void ShowPage()
        {
            Page_NewPCDiscovery.Instance.Reset();
            Page_NewPCTransfer.Instance.Reset();
            ViewModelLocator.NewPCTransferEx.ResetCommand.Execute(null);
            ViewModelLocator.OldPCTransfer.ResetCommand.Execute(null);

            //seach old pc backup sessions.
            if (PublicData.Instance.isSearchInLoginEvent == true)
            {
                // The flag is one-shot: it skips a single search and is then cleared, so the next
                // ShowPage searches again.
                PublicData.Instance.isSearchInLoginEvent = false;
            }
            else
            {
                Page_NewPCTransfer.Instance.SearchBackupSessionHeader(false);
            }
        }

        public void SetMigrateMode(MIGRATE_MODE mMode)
        {
            PublicData.Instance.PCType_Current = mMode;
        }

    }
}
