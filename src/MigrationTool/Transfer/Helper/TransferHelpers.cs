using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MigrationTool.Transfer.Core;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Services;
using MRecentDocuments;

namespace MigrationTool.Transfer.Helper
{
    public static class StringConverterToCoreItemInfo
    {
        /// <summary>
        /// Items for the given files; null when there are none.
        /// </summary>
        public static IEnumerable<CoreItemInfo> ConverterToCoreItemInfo(string[] files, CoreItemInfo parent)
        {
            var items = files.Where(File.Exists).Select(file => RecentDocuments.ToItem(new FileInfo(file), CoreCategoryType.Unknown, parent)).ToList();
            items.ForEach(item => item.Checked = true);
            return items.Count == 0 ? null : items;
        }
    }

    /// <summary>
    /// Recovery of a stored session on the new PC: its items not yet transferred are asked of the
    /// old PC again and downloaded; the session is dropped once every file is done.
    /// </summary>
    public class RecoverSessionHelper
    {
        private static readonly RecoverSessionHelper instance = new RecoverSessionHelper();
        private BackupSessionHeader m_Session;

        public static RecoverSessionHelper Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The top items of the session that are not all transferred; settings count as done.
        /// </summary>
        public IEnumerable<CoreItemInfo> CoreItemInfoList { get; private set; }

        /// <summary>
        /// Rebuilds the session's item trees (of PublicData.LastBackupSession) with their states.
        /// </summary>
        public void ToCoreItemInfo(CoreContext context, Dictionary<string, List<ItemContent>> itemListGroup)
        {
            m_Session = PublicData.Instance.LastBackupSession;
            var contents = itemListGroup.Values.SelectMany(group => group).ToList();
            var items = contents.ToDictionary(content => content.ItemId, content => content.IsDirectory
                ? (CoreItemInfo)new CoreDirectoryInfo { Type = CoreItemType.COREDIR, Children = new List<CoreItemInfo>() }
                : new CoreFileInfo { Type = CoreItemType.COREFILE });
            foreach (var content in contents)
            {
                var item = items[content.ItemId];
                item.ID = content.ItemId;
                item.FullName = content.FullName;
                item.Name = item.DisplayName = content.Name;
                item.Category = content.Category;
                item.Length = content.Length;
                item.Status = content.Status;
                item.Checked = true;
                if (content.ParentId != null)
                {
                    item.Parent = items[content.ParentId];
                    ((List<CoreItemInfo>)((CoreDirectoryInfo)item.Parent).Children).Add(item);
                }
            }
            foreach (var directory in items.Values.OfType<CoreDirectoryInfo>())
                directory.FileCount = directory.Files().Count();
            CoreItemInfoList = items.Values.Where(item => item.Parent == null && item.Category != CoreCategoryType.Settings && !item.IsAllSuccessful()).ToList();
        }

        /// <summary>
        /// What the old PC is asked to offer again (SendRecoverSessionItems).
        /// </summary>
        public List<StructureData.TemporarySessionParam> GetCategoryTopItemInfo()
        {
            return CoreItemInfoList.Select(item => new StructureData.TemporarySessionParam
            {
                SessionId = m_Session.SessionId,
                TopItemCategory = item.Category,
                TopItemPath = item.FullName
            }).ToList();
        }

        /// <summary>
        /// The old PC offers the items again (path → its item ID): those it has are downloaded, the
        /// files of the others fail. The session becomes the current transfer's, which drops it once
        /// every file is done.
        /// </summary>
        public void OnRemoteReadyForRecoverSession(CoreContext context, Dictionary<string, string> correlation)
        {
            var items = CoreItemInfoList.Where(item => correlation.ContainsKey(item.FullName)).ToList();
            context.IncomingSessionsHelper.Add(new CoreSession { ID = m_Session.SessionId, TopItems = items });
            TransferSessionBackupService.Instance.ResumeSession(m_Session.SessionId);
            foreach (var file in CoreItemInfoList.Except(items).SelectMany(item => item.Files()))
                context.SetItemStatus(file, CoreItemStatus.Failed);
            m_Session.IsRecover = false;
            PublicData.Instance.LastBackupSession = m_Session;
            context.DownloadManager.CreateTransferSession(items);
        }
    }

    /// <summary>
    /// In-memory compression buffers of the old PC, by pack ID.
    /// </summary>
    public class MemoryStreamBufferHelper
    {
        private static readonly MemoryStreamBufferHelper instance = new MemoryStreamBufferHelper();
        private readonly Dictionary<string, byte[]> buffers = new Dictionary<string, byte[]>();

        public static MemoryStreamBufferHelper Instance
        {
            get { return instance; }
        }

        public void AddBuffer(string id, byte[] buffer)
        {
            lock (buffers)
                buffers[id] = buffer;
        }

        /// <summary>
        /// The buffer, or null when there is none.
        /// </summary>
        public byte[] GetBuffer(string id)
        {
            byte[] buffer;
            lock (buffers)
                return buffers.TryGetValue(id, out buffer) ? buffer : null;
        }

        public void RemoveBuffer(string id)
        {
            lock (buffers)
                buffers.Remove(id);
        }

        public void Clear()
        {
            lock (buffers)
                buffers.Clear();
        }
    }
}
