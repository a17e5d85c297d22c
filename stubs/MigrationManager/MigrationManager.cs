// Stand-in for Windows' native settings engine, which is not on this platform. The machine's
// settings are files in a per-user folder (the settings store); capture copies them out and apply
// copies them in.
using System;
using System.IO;

namespace MigrationManager
{
    /// <summary>
    /// Setting modules of the engine.
    /// </summary>
    public enum MigrationType
    {
        Account,
        Taskbar,
        VPN,
        Desktop,
        AssociateRecentLinks,
        ApplicationList
    }
}

namespace dmService
{
    public class MigrationManager
    {
        private string m_Key;

        /// <summary>
        /// &lt;ApplicationData&gt;/Evritra/Settings of the user the service runs for.
        /// </summary>
        public static string SettingsStorePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evritra", "Settings"); }
        }

        public void Init(string key)
        {
            m_Key = key;
        }

        /// <summary>
        /// Copies every settings file of the store into the folder.
        /// </summary>
        public void Capture(string targetDirectory)
        {
            Directory.CreateDirectory(targetDirectory);
            if (!Directory.Exists(SettingsStorePath))
                return;
            foreach (var file in Directory.GetFiles(SettingsStorePath, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(targetDirectory, file.Substring(SettingsStorePath.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
