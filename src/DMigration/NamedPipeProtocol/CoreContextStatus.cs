/*
 * Numbers the states a transfer context's connection can be in, starting at 0.
 */
namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Connection state of a transfer context.
    /// </summary>
    public enum CoreContextStatus
    {
        Unknown = 0,
        NotStart,
        Connecting,
        Connected,
        TargetDeviceReady,
        LosingConnection,
        Disconnected,
        ManuallyDisconnected,
        Canceled,
        /// <summary>
        /// An alias with Canceled's value 8, so Rejected is 9.
        /// </summary>
        ConnectionCanceled = Canceled,
        Rejected,
        PortNotFound,
        Failed,
        ConnectionFailed = Failed,
        Finished,
        Stopped
    }
}
