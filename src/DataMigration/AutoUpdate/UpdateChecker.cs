using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DataMigration.AutoUpdate
{
    /// <summary>
    /// Result of an online check; sent to the app as it is.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool IsUpdationRequired { get; set; }
        public string Version { get; set; }
        public string UpdatePackageAddr { get; set; }
    }

    public enum UpdateState
    {
        None,
        Downloading,
        DownloadSuccess,
        DownloadFail
    }

    /// <summary>
    /// The state of the package download; sent to the app as it is.
    /// </summary>
    public class UpdateStateInfo
    {
        public UpdateState updateState { get; private set; }
        public string FilePath { get; private set; }

        public void SwitchToState(UpdateState state)
        {
            SwitchToState(state, null);
        }

        public void SwitchToState(UpdateState state, string filePath)
        {
            updateState = state;
            FilePath = filePath;
        }
    }

    /// <summary>
    /// Checks the update server named by the UpdateServerUrl setting, whose manifest is JSON
    /// {"Version": "x.y.z", "UpdatePackageAddr": "&lt;package URL&gt;"}, and downloads packages.
    /// </summary>
    public class UpdateChecker
    {
        private static readonly UpdateChecker instance = new UpdateChecker();

        public static UpdateChecker Instance
        {
            get { return instance; }
        }

        public event Action<string> PackageDownloadSuccess;

        public event Action PackageDownloadFailure;

        public static string UpdateFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Evritra", "MigrationAssistant", "Update");
            }
        }

        /// <summary>
        /// Null when the server cannot be asked or its manifest cannot be read.
        /// </summary>
        public UpdateCheckResult IsUpdationRequired()
        {
            try
            {
                using (var client = new WebClient())
                {
                    var result = JsonConvert.DeserializeObject<UpdateCheckResult>(client.DownloadString(ConfigurationManager.AppSettings["UpdateServerUrl"]));
                    result.IsUpdationRequired = CompareVersions(result.Version) < 0;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Utilities.LogHelper.LogError(ex, "Update check failed");
                return null;
            }
        }

        /// <summary>
        /// Below zero when the given version is newer than this program's.
        /// </summary>
        public int CompareVersions(string version)
        {
            return Assembly.GetExecutingAssembly().GetName().Version.CompareTo(new Version(version));
        }

        /// <summary>
        /// Starts the download; true when it started. The file appears at localPath only once it is complete.
        /// </summary>
        public bool DownloadUpdatePackage(string url, string localPath)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(localPath));
                string partPath = localPath + ".part";
                var client = new WebClient();
                client.DownloadFileCompleted += (sender, e) =>
                {
                    client.Dispose();
                    if (e.Error == null && !e.Cancelled)
                    {
                        File.Move(partPath, localPath);
                        PackageDownloadSuccess?.Invoke(localPath);
                    }
                    else
                    {
                        File.Delete(partPath);
                        PackageDownloadFailure?.Invoke();
                    }
                };
                client.DownloadFileAsync(new Uri(url), partPath);
                return true;
            }
            catch (Exception ex)
            {
                Utilities.LogHelper.LogError(ex, "Update download failed to start");
                return false;
            }
        }

        /// <summary>
        /// Whether the product was installed by IMC, as the installer recorded it in the registry.
        /// </summary>
        public bool GetIfInstalledByIMC()
        {
            return string.Equals(Convert.ToString(Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Evritra\MigrationAssistant", "InstalledByIMC", null)), "1");
        }

        /// <summary>
        /// The package already downloaded into the Update folder, or an empty string.
        /// </summary>
        public string CheckLocalUpdater()
        {
            if (!Directory.Exists(UpdateFolder))
                return string.Empty;
            return Directory.GetFiles(UpdateFolder, "*.exe").FirstOrDefault() ?? string.Empty;
        }
    }
}
