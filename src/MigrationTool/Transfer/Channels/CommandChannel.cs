namespace MigrationTool.Transfer.Channels
{
    /// <summary>
    /// A context's command channel to the peer.
    /// </summary>
    public class CommandChannel
    {
    }
}
