/*
 * Holds the state and event hooks shared by the new PC's transfer modules. An owner can ask
 * Matched whether an item belongs to the module, then pass the list, status, byte and command
 * events on to it. Every hook does nothing by default, and OnCmdReceived returns false, which
 * reports the command as not handled.
 */
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Core;
using NLog;

namespace DataMigration.ViewModel.Module
{
    /// <summary>
    /// Base of the new PC's transfer modules (system settings, files): each owns the items it
    /// matches and reports its changes through messenger tokens.
    /// </summary>
    public abstract class LDMModule : ObservableObject
    {
        protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Subclasses send their change notifications through it as token messages.
        /// </summary>
        protected IMessenger m_Messenger;

        protected LDMModule(IMessenger messenger)
        {
            m_Messenger = messenger;
        }

        public int Progress { get; set; }

        public int ItemCount { get; set; }

        public bool Scanned { get; set; }

        public bool Finished { get; set; }

        public bool TransferFinished { get; set; }

        /// <summary>
        /// ItemCount and Scanned are not touched here; a subclass that needs them cleared resets
        /// them itself, as LDMRecentFilesMgr does with Scanned.
        /// </summary>
        public virtual void Reset()
        {
            Progress = 0;
            Finished = false;
            TransferFinished = false;
        }

        public virtual void Cancel()
        {
        }

        public abstract bool Matched(CoreItemInfo coreItem);

        public virtual void OnItemListReceived(CoreContext context, CoreItemInfo coreItem)
        {
        }

        public virtual void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {
        }

        public virtual void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
        }

        /// <summary>
        /// A true result means the module handled the command. LDMRecentFilesMgr returns true only
        /// for its three file commands.
        /// </summary>
        public virtual bool OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            return false;
        }
    }
}
