/*
 * Creates each view model lazily, one instance apiece, under a single lock. The two transfer view
 * models share the default messenger, so token messages sent by one reach subscribers of the
 * other.
 */
using GalaSoft.MvvmLight.Messaging;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Holds the service's view models.
    /// </summary>
    public static class ViewModelLocator
    {
        private static readonly object locker = new object();
        private static NewPCTransferExViewModel newPCTransferEx;
        private static OldPCTransferViewModel oldPCTransfer;
        private static DiscoverViewMode discover;

        public static NewPCTransferExViewModel NewPCTransferEx
        {
            get
            {
                lock (locker)
                {
                    // The lock makes the check and the creation one step, so a background
                    // discovery thread and the UI thread reading at once still get the same
                    // instance.
                    return newPCTransferEx ?? (newPCTransferEx = new NewPCTransferExViewModel(Messenger.Default));
                }
            }
        }

        public static OldPCTransferViewModel OldPCTransfer
        {
            get
            {
                lock (locker)
                {
                    return oldPCTransfer ?? (oldPCTransfer = new OldPCTransferViewModel(Messenger.Default));
                }
            }
        }

        public static DiscoverViewMode Discover
        {
            get
            {
                lock (locker)
                {
                    return discover ?? (discover = new DiscoverViewMode());
                }
            }
        }

        /// <summary>
        /// Cleans up only the transfer view models that already exist, without creating any; the
        /// discovery view model is left alone.
        /// </summary>
        public static void Cleanup()
        {
            lock (locker)
            {
                newPCTransferEx?.Cleanup();
                oldPCTransfer?.Cleanup();
            }
        }
    }
}
