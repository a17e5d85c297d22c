using System;

namespace DMigration.NamedPipeProtocol
{
    /// <summary>
    /// The role this PC plays: "new" restores, "old" backs up.
    /// </summary>
    public enum MIGRATE_MODE
    {
        kMigrateModeRestore,
        kMigrateModeBackup
    }

    /// <summary>
    /// What the new PC migrates from. PEER_OLD is the default, so the old PC announces itself.
    /// </summary>
    public enum MIGRATE_PEER_TYPE
    {
        PEER_OLD = 0,
        PC,
        BACKUP_SESSION
    }

    /// <summary>
    /// Progress of the old PC.
    /// </summary>
    public enum PageProgressStatus
    {
        InitializationSuccess,
        OldPCWait,
        OldPageVerify,
        ReadyCapture,
        Capturing,
        CaptureFinished,
        TransferFinished,
        TransferCancelled,
        Error
    }

    /// <summary>
    /// The Windows settings chosen for migration.
    /// </summary>
    [Flags]
    public enum SettingsType
    {
        Wallpaper = 1,
        Accessibility = 2,
        TimeZone = 4,
        MappedDrivers = 8,
        MousePreferences = 16
    }
}
