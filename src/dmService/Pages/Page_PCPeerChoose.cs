/*
 * Singleton page that records which side of the migration this machine plays. SetPCPeerType writes
 * the choice to the shared PublicData, where Page_OldPCDiscovery.ShowPage reads it to decide
 * whether to start broadcasting.
 */
using dmService;
using dmService.Pages;
using DataMigration;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using DataMigration.ViewModel;

namespace dmService.Pages
{
    public class Page_PCPeerChoose : Page_Base
    {
        private static Page_PCPeerChoose instance = null;
        public static Page_PCPeerChoose Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_PCPeerChoose();
                        }
                    }
                }
                return instance;
            }
        }
        public void SetPCPeerType(MIGRATE_PEER_TYPE mType)
        {
            DataMigration.Model.PublicData.Instance.PeerType_Current = mType;
        }
    }
}
