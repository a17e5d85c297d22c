namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Service-to-app pipe messages of the new-PC view model (ids 400-499).
    /// </summary>
    public enum CmdID
    {
        ReportLoadBackupSessionResult = 400,
        MigrationLockFailed,
        NetworkSpeedTestFinished,
        GetPipeMessageFailNotification,
        FilesOccupiedResponse
    }
}
