using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DMigration.NamedPipeProtocol;
using MigrationTool.Transfer.Services;

namespace DataMigration.Model
{
    /// <summary>
    /// Process-wide state: the data paths, the user's choices and the session state.
    /// </summary>
    public class PublicData
    {
        private static readonly PublicData instance = new PublicData();

        public static PublicData Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// The settings chosen by the user (MIGRATION_METHOD_CHOSEN).
        /// </summary>
        public static SettingsType Settings { get; set; }

        /// <summary>
        /// Whether system settings were chosen in fast migration.
        /// </summary>
        public static bool CheckedSetting { get; set; }

        /// <summary>
        /// &lt;CommonApplicationData&gt;\Evritra\MigrationAssistant\Migration: the service's data folder.
        /// </summary>
        public string PCMProgramDataPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Evritra", "MigrationAssistant", "Migration");
            }
        }

        /// <summary>
        /// Prefix of the capture artefacts (ends with a separator).
        /// </summary>
        public string CaptureFilePath
        {
            get { return Path.Combine(PCMProgramDataPath, "Capture") + Path.DirectorySeparatorChar; }
        }

        public string CaptureSettingsPath
        {
            get { return Path.Combine(PCMProgramDataPath, "Capture", "settings"); }
        }

        public string ApplyFilePath
        {
            get { return Path.Combine(PCMProgramDataPath, "Apply"); }
        }

        public bool CryptoKeyUpdated { get; set; }

        public bool IsCustomizeMigration { get; set; }

        public bool FilesChosenInCustomMigration { get; set; }

        public bool RecentFilesChosenInFastMigration { get; set; }

        public bool SystemFolderFilesChosenInFastMigration { get; set; }

        public bool RetrySession { get; set; }

        public bool isSearchInLoginEvent { get; set; }

        public MIGRATE_MODE PCType_Current { get; set; }

        public MIGRATE_PEER_TYPE PeerType_Current { get; set; }

        public BackupSessionHeader LastBackupSession { get; set; }

        /// <summary>
        /// Each single setting flag chosen in Settings.
        /// </summary>
        public List<SettingsType> SystemSettings
        {
            get
            {
                return Enum.GetValues(typeof(SettingsType)).Cast<SettingsType>()
                    .Where(type => (Settings & type) != 0).ToList();
            }
        }
    }
}
