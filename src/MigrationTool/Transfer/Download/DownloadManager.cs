using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json.Linq;
using MigrationTool.Transfer.Core;

namespace MigrationTool.Transfer.Download
{
    /// <summary>
    /// A finished download session.
    /// </summary>
    public class TransferSession
    {
    }

    /// <summary>
    /// The new PC's download engine.
    /// </summary>
    public class DownloadManager
    {
        private const string TransferIssue = "Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page";
        private const int SpeedTestBytes = 4 * 1024 * 1024;
        private static readonly DownloadManager instance = new DownloadManager();

        public static DownloadManager Instance
        {
            get { return instance; }
        }

        public event Action<TransferSession> OnTransferSessionFinish;

        public static void CleanTempFiles()
        {
            throw new NotImplementedException(TransferIssue);
        }

        public void CreateTransferSession(IEnumerable<CoreItemInfo> items)
        {
            throw new NotImplementedException(TransferIssue);
        }

        /// <summary>
        /// The connection to the old PC that downloads go over.
        /// </summary>
        internal CoreContext Context { get; set; }

        /// <summary>
        /// Measures the speed of the connection (KB/s). With onResult the test runs in the background
        /// and onResult gets the speed as text; without, the speed is returned.
        /// </summary>
        public double DoSpeedTest(Action<string> onResult)
        {
            if (onResult == null)
                return MeasureSpeed();
            ThreadPool.QueueUserWorkItem(state => onResult(Math.Round(MeasureSpeed()).ToString(CultureInfo.InvariantCulture)));
            return 0;
        }

        /// <summary>
        /// KB/s of SpeedTestBytes sent by the old PC; 0 when it does not answer.
        /// </summary>
        private double MeasureSpeed()
        {
            var context = Context;
            if (context == null)
                return 0;
            var watch = Stopwatch.StartNew();
            JObject answer;
            var data = context.Request(new JObject { { "Kind", "speed" }, { "Bytes", SpeedTestBytes } }, 30000, out answer);
            return data == null ? 0 : data.Length / 1024.0 / Math.Max(watch.Elapsed.TotalSeconds, 0.001);
        }

        public void PauseAsync()
        {
            throw new NotImplementedException(TransferIssue);
        }

        public void ResumeAsync()
        {
            throw new NotImplementedException(TransferIssue);
        }

        /// <summary>
        /// Cancels the running download; nothing happens when none runs.
        /// </summary>
        public void CancelAsync()
        {
        }

        public void OnReceivedCompressionRequestAck(string param)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
        }

        public void OnReceivedCompressionResponse(string param)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
        }
    }
}
