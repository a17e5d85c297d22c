using System;
using System.Threading;
using DataMigration.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MigrationTool.Discovery.Discovery;
using MigrationTool.Transfer.Core;

namespace DataMigration.ViewModel
{
    /// <summary>
    /// Finds the old PC on the network: the old PC announces itself (answers searches that prove the
    /// pin), the new PC searches the addresses the app gave and connects to the old PC it finds.
    /// </summary>
    public class DiscoverViewMode : ViewModelBase
    {
        private const int SearchSeconds = 10;
        private int m_SearchRound;

        public DiscoverViewMode()
        {
            StartSearchCommand = new RelayCommand<bool>(StartSearch);
            StartBroadcastCommand = new RelayCommand<bool>(StartBroadcast);
            StopCommand = new RelayCommand(Stop);
        }

        public event Action PinCodeError;

        public event Action CannotFindOldPC;

        public RelayCommand<bool> StartSearchCommand { get; private set; }

        public RelayCommand<bool> StartBroadcastCommand { get; private set; }

        public RelayCommand StopCommand { get; private set; }

        private void StartBroadcast(bool isSearch)
        {
            CoreManager.Instance.StartListening();
            CoreManager.Instance.Discoverable = true;
        }

        /// <summary>
        /// Searches until an old PC is found, one refuses the pin, SearchSeconds pass or Stop is called.
        /// </summary>
        private void StartSearch(bool isSearch)
        {
            int round = Interlocked.Increment(ref m_SearchRound);
            new Thread(() =>
            {
                var deadline = DateTime.UtcNow.AddSeconds(SearchSeconds);
                while (round == m_SearchRound)
                {
                    bool pinRefused;
                    var device = LANDiscovery.Instance.Search(CoreManager.Instance.SecureShareKeyForDiscovery, out pinRefused);
                    if (round != m_SearchRound)
                        return;
                    if (device != null)
                    {
                        ViewModelLocator.NewPCTransferEx.ConnectCommand.Execute(new DeviceInfo(device));
                        return;
                    }
                    if (pinRefused)
                    {
                        PinCodeError?.Invoke();
                        return;
                    }
                    if (DateTime.UtcNow > deadline)
                    {
                        CannotFindOldPC?.Invoke();
                        return;
                    }
                    Thread.Sleep(1000);
                }
            }) { IsBackground = true, Name = "Discovery" }.Start();
        }

        /// <summary>
        /// Stops a running search and the announcement.
        /// </summary>
        private void Stop()
        {
            Interlocked.Increment(ref m_SearchRound);
            CoreManager.Instance.Discoverable = false;
        }
    }
}
