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
        /// Copies the module's settings files (and folders) from the folder into the store.
        /// </summary>
        public void Apply(string sourceDirectory, string module)
        {
            string[] names;
            switch (module)
            {
                case "Wallpaper": names = new[] { "wallpaper.xml", "wallpaper" }; break;
                case "Accessibility": names = new[] { "accessibility.xml" }; break;
                case "TimeZone": names = new[] { "TimeZone.xml" }; break;
                case "MappedDrivers": names = new[] { "mappeddrivers.xml" }; break;
                case "MousePreferences": names = new[] { "mouse.xml" }; break;
                default: throw new ArgumentException("no such settings module: " + module);
            }
            foreach (var name in names)
            {
                string source = Path.Combine(sourceDirectory, name);
                if (File.Exists(source))
                {
                    Directory.CreateDirectory(SettingsStorePath);
                    File.Copy(source, Path.Combine(SettingsStorePath, name), true);
                }
                else if (Directory.Exists(source))
                {
                    foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
                    {
                        string target = Path.Combine(SettingsStorePath, name, file.Substring(source.Length + 1));
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target, true);
                    }
                }
            }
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
