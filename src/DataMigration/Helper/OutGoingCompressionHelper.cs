using System;
using System.IO;
using System.Linq;
using DataMigration.Model;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataMigration.Helper
{
    /// <summary>
    /// The old PC's side of a compressed retry for one session: packs the requested items and tells
    /// the new PC through SendCmd.
    /// </summary>
    public class OutGoingCompressionHelper
    {
        private const long MemoryLimit = 4 << 20;

        private readonly CoreContext m_Context;
        private readonly string m_SessionId;
        private volatile bool m_Canceled;

        public OutGoingCompressionHelper(CoreContext context, string sessionId)
        {
            m_Context = context;
            m_SessionId = sessionId;
        }

        public Action<int, string> SendCmd { get; set; }

        /// <summary>
        /// The folder of the packs.
        /// </summary>
        public static string CompressionFolder
        {
            get { return Path.Combine(PublicData.Instance.PCMProgramDataPath, "Compression"); }
        }

        /// <summary>
        /// Removes every pack left on disk.
        /// </summary>
        public static void Clean()
        {
            if (Directory.Exists(CompressionFolder))
                Directory.Delete(CompressionFolder, true);
            MemoryStreamBufferHelper.Instance.Clear();
        }

        /// <summary>
        /// Stops packing for this session.
        /// </summary>
        public void Cancel()
        {
            m_Canceled = true;
        }

        /// <summary>
        /// Acks the request ({"RetryId", "Items": [IDs]}) at once, then packs the items that this
        /// PC's sessions offer and still has (in memory up to MemoryLimit, else in a file named by
        /// its ID) and tells the new PC the pack is ready.
        /// </summary>
        public void HandleCompressRequest(string param)
        {
            var request = JObject.Parse(param);
            SendCmd((int)TransferCmd.Compress_RequestAck, (string)request["RetryId"]);
            var files = request["Items"].Select(id => (string)id).Where(id => m_Context.OutGoingSessionHelper.Offers(id) && File.Exists(id)).ToList();
            var pack = new CoreCompressionItem();
            if (files.Sum(file => new FileInfo(file).Length) <= MemoryLimit)
            {
                pack.ID = Guid.NewGuid().ToString("N");
                pack.CompressionStrategy = CompressionStrategy.MemoryStream;
                using (var buffer = new MemoryStream())
                {
                    CompressionPack.Write(buffer, files);
                    MemoryStreamBufferHelper.Instance.AddBuffer(pack.ID, buffer.ToArray());
                }
            }
            else
            {
                Directory.CreateDirectory(CompressionFolder);
                pack.ID = Path.Combine(CompressionFolder, Guid.NewGuid().ToString("N") + ".pack");
                pack.CompressionStrategy = CompressionStrategy.File;
                using (var file = File.Create(pack.ID))
                    CompressionPack.Write(file, files);
            }
            if (m_Canceled)
                return;
            m_Context.OutGoingSessionHelper.AddCompressionItem(pack);
            SendCmd((int)TransferCmd.Compress_Response,
                new JObject { { "RetryId", request["RetryId"] }, { "PackId", pack.ID } }.ToString(Formatting.None));
        }

        /// <summary>
        /// The new PC has the pack; it frees it with Compression_Item_Release.
        /// </summary>
        public void HandleCompressionResponseAck(string param)
        {
            LogHelper.LogInfo("Pack {0} of session {1} delivered", param, m_SessionId);
        }
    }
}
