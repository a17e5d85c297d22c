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
using MigrationTool.Transfer.Helper;
using MRecentDocuments;
using Newtonsoft.Json;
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
        private string m_RetryId;
        private List<CoreItemInfo> m_RetryItems;
        private string m_InterruptedSession;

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

        /// <summary>
        /// Asks the old PC to pack the items for a retry (Compress_Request).
        /// </summary>
        internal void BeginRetry(CoreContext context, List<CoreItemInfo> items)
        {
            m_Canceled = false;
            m_NotPaused.Set();
            m_RetryId = Guid.NewGuid().ToString("N");
            m_RetryItems = items;
            context.SendCmd((int)TransferCmd.Compress_Request,
                new JObject { { "RetryId", m_RetryId }, { "Items", new JArray(items.Select(item => item.ID)) } }.ToString(Formatting.None));
        }

        /// <summary>
        /// The old PC packs the retry's items.
        /// </summary>
        public void OnReceivedCompressionRequestAck(string param)
        {
            if (param == m_RetryId)
                m_RetryItems.ForEach(item => Context.SetItemStatus(item, CoreItemStatus.Transferring));
        }

        /// <summary>
        /// The pack is ready: it is downloaded and unpacked in place, the old PC is told
        /// (Compress_ResponseAck) and frees it (Compression_Item_Release); the items not in it fail.
        /// </summary>
        public void OnReceivedCompressionResponse(string param)
        {
            var response = JObject.Parse(param);
            if ((string)response["RetryId"] != m_RetryId)
                return;
            var context = Context;
            var items = m_RetryItems;
            string packId = (string)response["PackId"];
            new Thread(() =>
            {
                string part = Path.Combine(TempFolder, Guid.NewGuid().ToString("N"));
                try
                {
                    Directory.CreateDirectory(TempFolder);
                    using (var file = new FileStream(part, FileMode.Create, FileAccess.ReadWrite))
                    {
                        if (!Fetch(context, packId, -1, file, null))
                            return;
                        file.Position = 0;
                        var byId = items.ToDictionary(item => item.ID);
                        CompressionPack.Read(file, (id, data) =>
                        {
                            CoreItemInfo item;
                            if (!byId.TryGetValue(id, out item))
                                return;
                            string target = TargetPath(item, item.Root);
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            File.WriteAllBytes(target, data);
                            context.SetItemStatus(item, CoreItemStatus.Finished);
                            byId.Remove(id);
                        });
                        foreach (var item in byId.Values)
                            context.SetItemStatus(item, CoreItemStatus.Failed);
                    }
                    context.SendCmd((int)TransferCmd.Compress_ResponseAck, packId);
                    context.SendCmd((int)TransferCmd.Compression_Item_Release, packId);
                    OnTransferSessionFinish?.Invoke(new TransferSession { TopItems = items });
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, "Retry pack {0} failed", packId);
                    items.ForEach(item => context.SetItemStatus(item, CoreItemStatus.Failed));
                }
                finally
                {
                    File.Delete(part);
                }
            }) { IsBackground = true, Name = "Retry" }.Start();
        }

        /// <summary>
        /// The link to the old PC is back: a download that the loss interrupted is asked for again.
        /// </summary>
        internal void OnReconnected(CoreContext context)
        {
            string sessionId = m_InterruptedSession;
            m_InterruptedSession = null;
            if (sessionId != null)
                context.SendCmd((int)TransferCmd.Session_Retry_Request, sessionId);
        }

        /// <summary>
        /// Copies the peer's file (of the given length, or up to its end when length is -1) into
        /// target part by part. False when the transfer was canceled.
        /// </summary>
        private bool Fetch(CoreContext context, string path, long length, Stream target, CoreItemInfo item)
        {
            var watch = Stopwatch.StartNew();
            if (m_Canceled)
                return false;
            while (length < 0 || target.Length < length)
            {
                m_NotPaused.Wait();
                if (m_Canceled)
                    return false;
                JObject answer;
                var data = context.Request(new JObject { { "Kind", "read" }, { "Path", path }, { "Offset", target.Length }, { "Count", ChunkBytes } }, 60000, out answer);
                if (answer == null || answer["Error"] != null || data.Length == 0 && length >= 0)
                    throw new IOException(answer == null ? "no answer" : (string)answer["Error"] ?? "file ended early");
                if (data.Length == 0)
                    break;
                target.Write(data, 0, data.Length);
                if (item != null)
                    context.OnBytesTransferred(item, data.Length, (long)(target.Length / Math.Max(watch.Elapsed.TotalSeconds, 0.001)));
            }
            return true;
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
                bool fetched;
                using (var file = new FileStream(part, FileMode.Create, FileAccess.Write))
                    fetched = Fetch(context, item.ID, item.Length, file, item);
                if (!fetched)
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
            catch (IOException ex) when (context.Status == CoreContextStatus.LosingConnection)
            {
                // The link is lost: the item waits and the session is asked for again once it is back.
                Logger.Warn(ex, "Download of {0} interrupted", item.ID);
                File.Delete(part);
                context.SetItemStatus(item, CoreItemStatus.None);
                m_InterruptedSession = context.IncomingSessionsHelper.GetSessionIdOf(top);
                return false;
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
