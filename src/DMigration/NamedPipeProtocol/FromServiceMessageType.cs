namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// Service-to-app pipe messages of the old-PC pages, the cloud-client pages and the app update
    /// (ids 300-399).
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
        NewPCInfoChanged
    }
}
