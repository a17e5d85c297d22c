using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using MRecentDocuments;
using Newtonsoft.Json.Linq;
using NLog;

namespace MigrationTool.Transfer.Download
{
    /// <summary>
    /// A finished download session.
    /// </summary>
    public class TransferSession
    {
        public List<CoreItemInfo> TopItems { get; set; }
    }

    /// <summary>
    /// The new PC's download engine: fetches the files of a session from the old PC part by part and
    /// writes each to the same path relative to the matching folder on this PC (the settings to
    /// PublicData.ApplyFilePath as settings.gz).
    /// </summary>
    public class DownloadManager
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const int ChunkBytes = 256 * 1024;
        private const int SpeedTestBytes = 4 * 1024 * 1024;
        private static readonly DownloadManager instance = new DownloadManager();

        private readonly ManualResetEventSlim m_NotPaused = new ManualResetEventSlim(true);
        private volatile bool m_Canceled;

        public static DownloadManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The connection to the old PC that downloads go over.
        /// </summary>
        internal CoreContext Context { get; set; }

        public event Action<TransferSession> OnTransferSessionFinish;

        private static string TempFolder
        {
            get { return Path.Combine(PublicData.Instance.PCMProgramDataPath, "Download"); }
        }

        /// <summary>
        /// Removes the parts of downloads that did not finish.
        /// </summary>
        public static void CleanTempFiles()
        {
            if (Directory.Exists(TempFolder))
                Directory.Delete(TempFolder, true);
        }

        /// <summary>
        /// Downloads the items in the background; items already final (skipped ones) are left.
        /// </summary>
        public void CreateTransferSession(IEnumerable<CoreItemInfo> items)
        {
            var context = Context;
            var topItems = items.ToList();
            m_Canceled = false;
            m_NotPaused.Set();
            new Thread(() =>
            {
                foreach (var item in topItems)
                {
                    if (!Download(context, item, item))
                        return;
                }
                OnTransferSessionFinish?.Invoke(new TransferSession { TopItems = topItems });
            }) { IsBackground = true, Name = "Download" }.Start();
        }

        public void PauseAsync()
        {
            m_NotPaused.Reset();
        }

        public void ResumeAsync()
        {
            m_NotPaused.Set();
        }

        /// <summary>
        /// Cancels the running download; nothing happens when none runs.
        /// </summary>
        public void CancelAsync()
        {
            m_Canceled = true;
            m_NotPaused.Set();
        }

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

        public void OnReceivedCompressionRequestAck(string param)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
        }

        public void OnReceivedCompressionResponse(string param)
        {
            throw new NotImplementedException("Retry failed files: the retry session and the compression sub-protocol");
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

        /// <summary>
        /// False when the session was canceled.
        /// </summary>
        private bool Download(CoreContext context, CoreItemInfo item, CoreItemInfo top)
        {
            var directory = item as CoreDirectoryInfo;
            if (directory != null)
            {
                foreach (var child in directory.Children)
                {
                    if (!Download(context, child, top))
                        return false;
                }
                if (directory.Status == CoreItemStatus.None)
                    context.SetItemStatus(directory, directory.IsAllSuccessful() ? CoreItemStatus.Finished : CoreItemStatus.Failed);
                return true;
            }
            if (item.Status != CoreItemStatus.None)
                return true;
            if (top.Category == CoreCategoryType.Settings)
                context.OnBeforeSpecialFile((CoreFileInfo)item);
            context.SetItemStatus(item, CoreItemStatus.Transferring);
            string target = TargetPath(item, top);
            string part = Path.Combine(TempFolder, Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(TempFolder);
                using (var file = new FileStream(part, FileMode.Create, FileAccess.Write))
                {
                    var watch = Stopwatch.StartNew();
                    while (file.Length < item.Length)
                    {
                        m_NotPaused.Wait();
                        if (m_Canceled)
                            break;
                        JObject answer;
                        var data = context.Request(new JObject { { "Kind", "read" }, { "Path", item.ID }, { "Offset", file.Length }, { "Count", ChunkBytes } }, 60000, out answer);
                        if (answer == null || answer["Error"] != null || data.Length == 0)
                            throw new IOException(answer == null ? "no answer" : (string)answer["Error"] ?? "file ended early");
                        file.Write(data, 0, data.Length);
                        context.OnBytesTransferred(item, data.Length, (long)(file.Length / Math.Max(watch.Elapsed.TotalSeconds, 0.001)));
                    }
                }
                if (m_Canceled)
                {
                    File.Delete(part);
                    context.SetItemStatus(item, CoreItemStatus.Canceled);
                    return false;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Delete(target);
                File.Move(part, target);
                context.SetItemStatus(item, CoreItemStatus.Finished);
            }
            catch (IOException ex)
            {
                Logger.Error(ex, "Download of {0} failed", item.ID);
                File.Delete(part);
                context.SetItemStatus(item, CoreItemStatus.Failed);
                int code = ex.HResult & 0xFFFF;
                // The disk is full (ERROR_HANDLE_DISK_FULL, ERROR_DISK_FULL, or Mono's ENOSPC): the download waits for CONTINUE.
                if (code == 0x27 || code == 0x70 || code == 28)
                {
                    m_NotPaused.Reset();
                    context.OnDiskFull(DriveOf(target));
                }
            }
            return true;
        }

        /// <summary>
        /// Where the item goes on this PC: the same path relative to its category's folder.
        /// </summary>
        private static string TargetPath(CoreItemInfo item, CoreItemInfo top)
        {
            if (top.Category == CoreCategoryType.Settings)
                return Path.Combine(PublicData.Instance.ApplyFilePath, "settings.gz");
            string oldFolder = Path.GetDirectoryName(top.FullName);
            return Path.Combine(RecentDocuments.GetCategoryPath(top.Category), item.FullName.Substring(oldFolder.Length + 1));
        }

        /// <summary>
        /// The mount point the path is on (the kernel's mount table; Mono's DriveInfo leaves most out).
        /// </summary>
        private static string DriveOf(string path)
        {
            return File.ReadAllLines("/proc/self/mounts").Select(line => line.Split(' ')[1].Replace("\\040", " "))
                .Where(root => root == "/" || path == root || path.StartsWith(root + "/")).OrderByDescending(root => root.Length).First();
        }
    }
}
