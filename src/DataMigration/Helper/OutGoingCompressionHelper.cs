using System;
using System.IO;
using DataMigration.Model;
using MigrationTool.Transfer.Core;

namespace DataMigration.Helper
{
    /// <summary>
    /// The old PC's side of a compressed retry for one session: packs the requested items and tells
    /// the new PC through SendCmd.
    /// </summary>
    public class OutGoingCompressionHelper
    {
        private const string RetryIssue = "Retry failed files: the retry session and the compression sub-protocol";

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
        }

        /// <summary>
        /// Stops packing for this session.
        /// </summary>
        public void Cancel()
        {
            m_Canceled = true;
        }

        public void HandleCompressRequest(string param)
        {
            throw new NotImplementedException(RetryIssue);
        }

        public void HandleCompressionResponseAck(string param)
        {
            throw new NotImplementedException(RetryIssue);
        }
    }
}
