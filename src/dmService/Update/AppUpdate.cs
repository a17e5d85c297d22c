/*
 * Checks for, downloads and launches application updates, and reports update state to the client
 * over the named pipe. A lazily created singleton keeps one UpdateStateInfo, moved between None,
 * Downloading, DownloadSuccess and DownloadFail as UpdateChecker's download events fire. Init sets
 * that state from any local updater and subscribes to those events. The check methods run on pool
 * threads and answer with pipe messages. LaunchUpdateFromServer downloads a missing package and
 * launches it on success, and LaunchInstaller copies the package to a fresh temp folder, checks
 * its signature and starts it hidden.
 */
using dmService;
using DataMigration.AutoUpdate;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace dmService.Update
{
    class AppUpdate
    {
        /// <summary>
        /// Unlike the pages' double-checked pattern, Instance takes this lock on every access.
        /// </summary>
        private static readonly object locker = new object();
        private static AppUpdate appUpdate;

        /// <summary>
        /// The update state sent to the client. It is written from pool threads and event handlers
        /// as well as from direct callers.
        /// </summary>
        private UpdateStateInfo updateInfo = new UpdateStateInfo();

        private AppUpdate()
        {
            Init();
        }

        public static AppUpdate Instance
        {
            get
            {
                lock (locker)
                {
                    if (appUpdate == null)
                    {
                        appUpdate = new AppUpdate();
                    }

                    return appUpdate;
                }
            }
        }

        public void CheckUpdateFromServerAndSave()
        {
            // Runs on a pool thread; an exception inside this callback is logged here, so that it
            // does not end the process.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                try
                {
                    UpdateCheckResult checkResult = UpdateChecker.Instance.IsUpdationRequired();
                    // A null result, or one that needs no update, ends the work item without
                    // logging.
                    if (checkResult == null || !checkResult.IsUpdationRequired)
                        return;

                    Uri downloadUrl = new Uri(checkResult.UpdatePackageAddr);
                    // Example: an address ending in /files/setup.exe gives the fileName setup.exe,
                    // which is saved under the update folder in common application data.
                    string fileName = Path.GetFileName(downloadUrl.LocalPath);
                    string updateFileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Update");

                    if (!string.IsNullOrEmpty(updateFileDir) && !string.IsNullOrEmpty(fileName))
                    {
                        string fileFullPath = Path.Combine(updateFileDir, fileName);
                        // An existing file with that name counts as already downloaded, so nothing
                        // is fetched again.
                        if (!MigrationTool.Transfer.Core.CoreLongPathHelper.Instance.FileExists(fileFullPath))
                        {
                            DownloadUpdatePackage(checkResult.UpdatePackageAddr, fileFullPath);
                        }
                    }
                    else
                    {
                        // Thrown only to reach the catch below, which logs it.
                        throw new ArgumentNullException();
                    }
                }
                catch (Exception ex)
                {
                    LogHelper.LogError(ex, "Update check and download failed");
                }
            });
        }

        public void CheckUpdateFromServer()
        {
            // Sends the raw check result, null included, as the NewVersionChecked payload.
            ThreadPool.QueueUserWorkItem((state) =>
            {
                // check remote update.
                UpdateCheckResult resultRemote = UpdateChecker.Instance.IsUpdationRequired();
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.NewVersionChecked, resultRemote);
            });
        }

        public void CheckUpdateLocally()
        {
            ThreadPool.QueueUserWorkItem((state) =>
            {
                string fullName = string.Empty;
                var di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Update"));
                if (di.Exists)
                {
                    // Only the first file that GetFiles returns is examined. It is chosen when it
                    // has an .exe extension and CompareVersions on its product version returns a
                    // negative value; otherwise an empty path is sent.
                    FileInfo[] installs = di.GetFiles();
                    if (installs != null && installs.Length > 0)
                    {
                        if (installs[0].Extension.Equals(".exe", StringComparison.InvariantCultureIgnoreCase))
                        {
                            FileVersionInfo fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(installs[0].FullName);
                            if (fv != null && UpdateChecker.Instance.CompareVersions(fv.ProductVersion) < 0)
                            {
                                fullName = installs[0].FullName;
                            }
                        }
                    }
                }
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.LocalVersionChecked, fullName);
            });
        }

        public void LaunchUpdateFromServer(string downloadUrl, string fileFullPath)
        {
            // When the file already exists, no download happens: SoftwareUpdate is sent at once
            // and the installer is launched.
            if (!MigrationTool.Transfer.Core.CoreLongPathHelper.Instance.FileExists(fileFullPath))
            {
                // The handler is attached before the download starts so a fast completion is not
                // missed; it detaches itself once it runs, and a failed download detaches it.
                UpdateChecker.Instance.PackageDownloadSuccess += OnPackageDownloadSuccess;
                DownloadUpdatePackage(downloadUrl, fileFullPath);
            }
            else
            {
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.SoftwareUpdate, string.Empty);
                LaunchInstaller(fileFullPath);
            }
        }

        private void OnPackageDownloadSuccess(string fileFullPath)
        {
            // Runs once per LaunchUpdateFromServer call because it removes itself. The lambda in
            // Init also handles this event and records DownloadSuccess.
            ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.SoftwareUpdate, string.Empty);
            UpdateChecker.Instance.PackageDownloadSuccess -= OnPackageDownloadSuccess;
            if (MigrationTool.Transfer.Core.CoreLongPathHelper.Instance.FileExists(fileFullPath))
            {
                LaunchInstaller(fileFullPath);
            }
        }

        public void LaunchInstaller(string fullName)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                // A random folder under the temp path keeps each launch's copy separate. The
                // signature check runs on the copy that is started, not on the original file.
                string fileDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                MigrationTool.Transfer.Core.CoreLongPathHelper.Instance.CreateTheDirectory(fileDir);

                // Example: C:\Data\Update\setup.exe gives the index of the last backslash and the
                // fileName setup.exe. A name with no backslash gives -1, so the whole string is
                // kept.
                int index = fullName.LastIndexOf("\\");
                string fileName = fullName.Substring(index + 1);
                string filePath = Path.Combine(fileDir, fileName);

                //Copy to temporary directory.
                MigrationTool.Transfer.Core.CoreLongPathHelper.Instance.CopyTheFile(fullName, filePath);

                // A copy without the expected signature is logged and not started, and it stays in
                // the temp folder.
                if (!ServiceMain.SignatureVerification.IsEvritraSignature(filePath))
                {
                    LogHelper.Logger.Error(@"Try to launch application without evritra sigature: {0}", filePath);
                    return;
                }

                ProcessStartInfo info = new ProcessStartInfo();
                info.FileName = filePath;
                // Passes GetIfInstalledByIMC's result, formatted by ToString, as the /IMC=
                // argument.
                info.Arguments = "/IMC=" + UpdateChecker.Instance.GetIfInstalledByIMC().ToString();
                info.WindowStyle = ProcessWindowStyle.Hidden;
                Process.Start(info);
            }
          );
        }

        private void DownloadUpdatePackage(string downloadUrl, string fileFullPath)
        {
            // A true return sets Downloading. Success is recorded later by the
            // PackageDownloadSuccess handler that Init attaches.
            if (UpdateChecker.Instance.DownloadUpdatePackage(downloadUrl, fileFullPath))
            {
                updateInfo.SwitchToState(UpdateState.Downloading);
            }
            else
            {
                // download fail
                updateInfo.SwitchToState(UpdateState.DownloadFail);
                // A refused download also detaches OnPackageDownloadSuccess, so that handler stays
                // attached only while its own download is pending.
                UpdateChecker.Instance.PackageDownloadSuccess -= OnPackageDownloadSuccess;
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.UpdateDownloadStatus, updateInfo);
            }
        }

        public void QueryUpdateStateInfo()
        {
            // While a download is in progress, the stored state is sent unchanged; otherwise it is
            // first refreshed from disk. Example: with no local updater, SetUpdateDownloadInfo
            // sends None itself and this method sends it again, so the client gets two messages.
            if (updateInfo.updateState != UpdateState.Downloading)
            {
                SetUpdateDownloadInfo();
            }

            ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.UpdateDownloadStatus, updateInfo);
        }

        private void Init()
        {
            SetUpdateDownloadInfo();
            // This handler stays attached for the singleton's whole life and records the path of
            // every successful download.
            UpdateChecker.Instance.PackageDownloadSuccess += (fullPath) =>
            {
                this.updateInfo.SwitchToState(UpdateState.DownloadSuccess, fullPath);
            };
            UpdateChecker.Instance.PackageDownloadFailure += () =>
            {
                updateInfo.SwitchToState(UpdateState.DownloadFail);
                // A failure also detaches OnPackageDownloadSuccess, so a pending launch is
                // dropped, and the failed state is sent at once.
                UpdateChecker.Instance.PackageDownloadSuccess -= OnPackageDownloadSuccess;
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.UpdateDownloadStatus, updateInfo);
            };
        }

        private void SetUpdateDownloadInfo()
        {
            // An empty path means there is no local updater, and the None state is sent right
            // away. A found path sets DownloadSuccess with that path but sends nothing here.
            string filePath = UpdateChecker.Instance.CheckLocalUpdater();
            if (string.IsNullOrEmpty(filePath))
            {
                this.updateInfo.SwitchToState(UpdateState.None);
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.UpdateDownloadStatus, updateInfo);
            }
            else
            {
                this.updateInfo.SwitchToState(UpdateState.DownloadSuccess, filePath);
            }
        }
    }
}
