using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Services;

namespace MigrationTool.Transfer.Helper
{
    public static class StringConverterToCoreItemInfo
    {
        /// <summary>
        /// Items for the given files; null when there are none.
        /// </summary>
        public static IEnumerable<CoreItemInfo> ConverterToCoreItemInfo(string[] files, CoreItemInfo parent)
        {
            var items = files.Where(File.Exists).Select(file => new FileInfo(file)).Select(file => (CoreItemInfo)new CoreFileInfo
            {
                ID = file.FullName,
                FullName = file.FullName,
                Name = file.Name,
                DisplayName = file.Name,
                Type = CoreItemType.COREFILE,
                Length = file.Length,
                LastWriteTime = file.LastWriteTime,
                Parent = parent,
                Checked = true
            }).ToList();
            return items.Count == 0 ? null : items;
        }
    }

    /// <summary>
    /// Recovery of a stored session on the new PC.
    /// </summary>
    public class RecoverSessionHelper
    {
        private const string RecoverIssue = "Resume an interrupted transfer from its backup session";
        private static readonly RecoverSessionHelper instance = new RecoverSessionHelper();

        public static RecoverSessionHelper Instance
        {
            get { return instance; }
        }

        public IEnumerable<CoreItemInfo> CoreItemInfoList { get; private set; }

        public void ToCoreItemInfo(CoreContext context, Dictionary<string, List<ItemContent>> itemListGroup)
        {
            throw new NotImplementedException(RecoverIssue);
        }

        public List<StructureData.TemporarySessionParam> GetCategoryTopItemInfo()
        {
            throw new NotImplementedException(RecoverIssue);
        }

        public void OnRemoteReadyForRecoverSession(CoreContext context, Dictionary<string, string> correlation)
        {
            throw new NotImplementedException(RecoverIssue);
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
