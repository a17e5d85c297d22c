/*
 * Keeps a measured transfer speed and hands it to subscribers through delegate callbacks, either
 * from a background worker (EstimateTime) or synchronously (SelectedFilesEstimateTime).
 * SelectedFilesTestSpeed must run first to obtain the speed. Until then the stored value is -1,
 * which callbacks receive as -1024. Both paths also refresh the adapter speed for LocalIP at most
 * once a minute.
 */
using System;
using System.ComponentModel;
using DataMigration.Utilities.Helper;
using DataMigration.ViewModel;

namespace DataMigration.Model
{
    public class EstimateTimeMgr
    {
        public string LocalIP { get; set; }

        /// <summary>
        /// -1 marks that no speed test has run yet.
        /// </summary>
        private double selectedFilesTransferSpeed = -1;

        private double SelectedFilesTransferSpeed
        {
            get { return selectedFilesTransferSpeed; }
            set { selectedFilesTransferSpeed = value; }
        }

        private double AdapterSpeed { get; set; }

        private DateTime LastUpdate { get; set; }

        public delegate void StartEstimateTimeDelegate();
        public StartEstimateTimeDelegate StartEstimateTime;

        public delegate void CheckSpeedCompletedDelegate(double downloadSpeed, double transferSpeed);
        public CheckSpeedCompletedDelegate CheckSpeedCompleted;

        public CheckSpeedCompletedDelegate SelectedFilesSizeCompleted;

        private BackgroundWorker m_EstimateTimeWorker;
        private BackgroundWorker m_SelectedFilesEstimateTimeWorker;

        public EstimateTimeMgr()
        {
            m_EstimateTimeWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
            m_EstimateTimeWorker.DoWork += EstimateTime_DoWork;
            m_SelectedFilesEstimateTimeWorker = new BackgroundWorker() { WorkerSupportsCancellation = true };
        }

        /// <summary>
        /// Runs on a BackgroundWorker thread, so StartEstimateTime and CheckSpeedCompleted are
        /// invoked off the caller's thread. The first argument passed is always 0 and the second is
        /// the stored speed times 1024; for example, 2.5 becomes 2560.
        /// </summary>
        private void EstimateTime_DoWork(object sender, DoWorkEventArgs e)
        {
            if (StartEstimateTime != null)
                StartEstimateTime();

            double dblSpeed = SelectedFilesTransferSpeed;
            // LastUpdate starts at DateTime.MinValue, so the first call always queries the
            // adapter; later calls within one minute keep the stored value.
            if (DateTime.Now - LastUpdate > new TimeSpan(0, 1, 0))
            {
                AdapterSpeed = NetworkSpeedHelper.NetworkAdapterSpeed(LocalIP) / 8;
                LastUpdate = DateTime.Now;
            }

            if (CheckSpeedCompleted != null)
            {
                CheckSpeedCompleted(0, dblSpeed * 1024);
            }
        }


        public void SelectedFilesTestSpeed()
        {

            // Blocks until the speed test returns; its result is what later estimates report.
            SelectedFilesTransferSpeed = ViewModelLocator.NewPCTransferEx.DoSpeedTest();

        }

        public void SelectedFilesEstimateTime()
        {

            if (DateTime.Now - LastUpdate > new TimeSpan(0, 1, 0))
            {
                AdapterSpeed = NetworkSpeedHelper.NetworkAdapterSpeed(LocalIP) / 8;
                LastUpdate = DateTime.Now;
            }
            if (SelectedFilesSizeCompleted != null)
            {
                SelectedFilesSizeCompleted(0, SelectedFilesTransferSpeed * 1024);
            }

        }


        public void EstimateTime()
        {
            // A call made while the worker is still running is ignored rather than queued.
            if (!m_EstimateTimeWorker.IsBusy)
            {
                m_EstimateTimeWorker.RunWorkerAsync();
            }
        }

    }
}
