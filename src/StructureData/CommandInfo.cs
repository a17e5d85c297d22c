using System;
using DMigration.NamedPipeProtocol;

namespace StructureData
{
    /// <summary>
    /// One entry of the old PC's interaction list: which device sent which command.
    /// </summary>
    public class CommandInfo
    {
        public CommandInfo(string deviceName, TransferCmd cmd)
        {
            DeviceName = deviceName;
            Cmd = cmd;
            Time = DateTime.Now;
        }

        public string DeviceName { get; private set; }
        public TransferCmd Cmd { get; private set; }
        public DateTime Time { get; private set; }
    }

    /// <summary>
    /// One top item of a session that the old PC re-creates.
    /// </summary>
    public class TemporarySessionParam
    {
        public string SessionId { get; set; }
        public CoreCategoryType TopItemCategory { get; set; }
        public string TopItemPath { get; set; }
    }
}
