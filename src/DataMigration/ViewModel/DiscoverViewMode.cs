using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Finds the old PC on the network: the old PC announces itself, the new PC searches with the pin.
    /// </summary>
    public class DiscoverViewMode : ViewModelBase
    {
        private const string PairingIssue = "Old PC ready and pairing: capture, search with the pin, connect with the key, PC info, disconnect";

        public DiscoverViewMode()
        {
            StartSearchCommand = new RelayCommand<bool>(isSearch => { throw new NotImplementedException(PairingIssue); });
            StartBroadcastCommand = new RelayCommand<bool>(isSearch => { throw new NotImplementedException(PairingIssue); });
            StopCommand = new RelayCommand(Stop);
        }

        public event Action PinCodeError;

        public event Action CannotFindOldPC;

        public RelayCommand<bool> StartSearchCommand { get; private set; }

        public RelayCommand<bool> StartBroadcastCommand { get; private set; }

        public RelayCommand StopCommand { get; private set; }

        /// <summary>
        /// Stops a running search or announcement; nothing happens when none runs.
        /// </summary>
        private void Stop()
        {
        }
    }
}
