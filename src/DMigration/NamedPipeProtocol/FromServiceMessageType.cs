namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Service-to-app pipe messages of the pages and the app update (ids 300-399). The new PC's
    /// scan and choose pages pass on what the old PC answered.
    /// </summary>
    public enum FromServiceMessageType
    {
        NewVersionChecked = 300,
        LocalVersionChecked,
        SoftwareUpdate,
        UpdateDownloadStatus,
        DropboxInstallStatus,
        DropboxInstallFail,
        InteractiveListChanged,
        DeviceConnectionStatus,
        NewPCInfoChanged,
        // The old PC's categories with their selected size and count (JSON), when the scan is done and when the selection changes.
        RecentFilesInfo,
        FastMigrationChosenResponse,
        // The old PC's FileListResponse JSON.
        FileListResponse,
        // The old PC's FileSelectResponse JSON (selection and sizes).
        FileSelectResponse,
        // "bytes|count|battery" of the chosen files.
        TransferTotalSize,
        // "yes", or the new PC's drives without room for the chosen files ("/,/data/").
        CheckSpaceResult,
        BatteryLeftTime,
        // Percent of the chosen data transferred (OverallProgress).
        TransferProgress,
        // The transfer ended: "true" when every file arrived, else "false".
        TransferFinished,
        // The IDs of the files that failed (JSON list).
        TransferResult,
        // The stored backup sessions (JSON list of headers), or "databaseUnavailable".
        BackupSessionHeaders
    }
}
