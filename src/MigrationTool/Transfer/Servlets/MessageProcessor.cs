using System.Collections.Generic;
using MigrationTool.Transfer.Core;
using Newtonsoft.Json.Linq;

namespace MigrationTool.Transfer.Servlets
{
    /// <summary>
    /// Hands the frames that come from a peer device to the context bound to it.
    /// </summary>
    public class MessageProcessor
    {
        private static readonly Dictionary<string, MessageProcessor> messageProcessors = new Dictionary<string, MessageProcessor>();

        public MessageProcessor(CoreContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Peer device ID → its processor.
        /// </summary>
        public static Dictionary<string, MessageProcessor> MessageProcessors
        {
            get { return messageProcessors; }
        }

        public CoreContext Context { get; private set; }

        public void Process(JObject header, byte[] data)
        {
            Context.OnFrame(header, data);
        }
    }
}
