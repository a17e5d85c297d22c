using System.Collections.Generic;
using MigrationTool.Transfer.Core;

namespace MigrationTool.Transfer.Servlets
{
    /// <summary>
    /// Processes the messages of one context.
    /// </summary>
    public class MessageProcessor
    {
        private static readonly Dictionary<string, MessageProcessor> messageProcessors = new Dictionary<string, MessageProcessor>();

        public MessageProcessor(CoreContext context)
        {
            Context = context;
        }

        public static Dictionary<string, MessageProcessor> MessageProcessors
        {
            get { return messageProcessors; }
        }

        public CoreContext Context { get; private set; }
    }
}
