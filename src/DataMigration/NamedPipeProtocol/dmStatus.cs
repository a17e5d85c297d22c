namespace DataMigration.NamedPipeProtocol
{
    /// <summary>
    /// Service-to-app pipe messages of the new-PC discovery page (ids 200-299).
    /// </summary>
    public enum dmStatus
    {
        ConnectDevice = 200,
        ConnectError,
        PinCodeError,
        NewComputerMessage,
        PCInfoTargetMessage,
        ValidateTargetBackupSessionResult
    }
}
