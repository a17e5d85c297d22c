using System;
using MigrationTool.Transfer.Core;

namespace DataMigration.Helper
{
    /// <summary>
    /// The old PC's side of a compressed retry for one session.
    /// </summary>
    public class OutGoingCompressionHelper
    {
        private const string RetryIssue = "Retry failed files: the retry session and the compression sub-protocol";

        public OutGoingCompressionHelper(CoreContext context, string sessionId)
        {
            throw new NotImplementedException(RetryIssue);
        }

        public Action<int, string> SendCmd { get; set; }

        public static void Clean()
        {
            throw new NotImplementedException(RetryIssue);
        }

        public void Cancel()
        {
            throw new NotImplementedException(RetryIssue);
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
