using System;
using System.Collections.Generic;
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

        public double DoSpeedTest(Action<string> onResult)
        {
            throw new NotImplementedException("Scan and choose: fast and custom migration, sizes, free space, battery, speed test");
        }

        public void PauseAsync()
        {
            throw new NotImplementedException(TransferIssue);
        }

        public void ResumeAsync()
        {
            throw new NotImplementedException(TransferIssue);
        }

        public void CancelAsync()
        {
            throw new NotImplementedException(TransferIssue);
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
