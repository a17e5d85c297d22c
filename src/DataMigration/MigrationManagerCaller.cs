using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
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

        private readonly dmService.MigrationManager m_Engine = new dmService.MigrationManager();
        private volatile bool m_Aborted;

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
            m_Engine.Init(key);
        }

        /// <summary>
        /// Captures the modules into path on a thread of its own; each module reports Running, then
        /// module "0" reports Finished (or Failed), with nUserData echoed.
        /// </summary>
        public void Capture(string path, List<MigrationManager.MigrationType> types, int nUserData)
        {
            m_Aborted = false;
            ThreadPool.QueueUserWorkItem(state => CaptureModules(path, types.Select(type => type.ToString()), nUserData));
        }

        public void CaptureSync(string path, List<SettingsType> types, int nUserData)
        {
            m_Aborted = false;
            CaptureModules(path, types.Select(type => type.ToString()), nUserData);
        }

        private void CaptureModules(string path, IEnumerable<string> modules, int nUserData)
        {
            try
            {
                foreach (var module in modules)
                    StatusChanged?.Invoke(module, MigrationStatus.Running, 0, string.Empty, nUserData);
                m_Engine.Capture(path);
                StatusChanged?.Invoke("0", m_Aborted ? MigrationStatus.Failed : MigrationStatus.Finished, 0, string.Empty, nUserData);
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("0", MigrationStatus.Failed, ex.HResult, ex.Message, nUserData);
            }
        }

        /// <summary>
        /// Applies the chosen settings captured in directory on a thread of its own: the count first,
        /// then each module ("M" and the setting's name) reports 100 percent (or Failed), then module
        /// "0" reports Finished.
        /// </summary>
        public void Apply(string directory, List<SettingsType> settings)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                CountOfSystemSettingsToApplyObtained?.Invoke(settings.Count);
                foreach (var setting in settings)
                {
                    string module = "M" + setting;
                    try
                    {
                        StatusChanged?.Invoke(module, MigrationStatus.Running, 0, string.Empty, 0);
                        m_Engine.Apply(directory, setting.ToString());
                        ProgressChanged?.Invoke(module, 100);
                    }
                    catch (Exception ex)
                    {
                        StatusChanged?.Invoke(module, MigrationStatus.Failed, ex.HResult, ex.Message, 0);
                    }
                }
                StatusChanged?.Invoke("0", MigrationStatus.Finished, 0, string.Empty, 0);
            });
        }

        /// <summary>
        /// A running capture ends as failed.
        /// </summary>
        public void Abort()
        {
            m_Aborted = true;
        }
    }
}
