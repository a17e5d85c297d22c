using System;
using System.Collections.Generic;
using DMigration.NamedPipeProtocol;

namespace DataMigration
{
    /// <summary>
    /// Status of a settings module reported by the settings engine.
    /// </summary>
    public enum MigrationStatus
    {
        Running,
        Finished,
        Failed
    }

    /// <summary>
    /// Drives the settings engine (MigrationManager): captures and applies the machine's settings.
    /// </summary>
    public class MigrationManagerCaller
    {
        public delegate void MigrationStatusChangedHandler(string moduleID, MigrationStatus status, int nErrorCode, string strMessage, int nUserData);

        private static readonly MigrationManagerCaller instance = new MigrationManagerCaller();

        private dmService.MigrationManager m_Engine;

        public static MigrationManagerCaller Instance()
        {
            return instance;
        }

        public event MigrationStatusChangedHandler StatusChanged;

        public event Action<string, int> ProgressChanged;

        public event Action<int> CountOfSystemSettingsToApplyObtained;

        /// <summary>
        /// Opens the settings engine with the product key.
        /// </summary>
        public void Init(string key)
        {
            m_Engine = new dmService.MigrationManager();
            m_Engine.Init(key);
        }

        public void Capture(string path, List<MigrationManager.MigrationType> types, int nUserData)
        {
            throw new NotImplementedException("Old PC ready and pairing: capture, search with the pin, connect with the key, PC info, disconnect");
        }

        public void CaptureSync(string path, List<SettingsType> types, int nUserData)
        {
            throw new NotImplementedException("Old PC ready and pairing: capture, search with the pin, connect with the key, PC info, disconnect");
        }

        public void Apply(string directory, List<SettingsType> settings)
        {
            throw new NotImplementedException("Transfer and apply: start, occupied files, download, settings apply, pause, resume, cancel, result page");
        }

        public void Abort()
        {
            throw new NotImplementedException("Old PC ready and pairing: capture, search with the pin, connect with the key, PC info, disconnect");
        }
    }
}
