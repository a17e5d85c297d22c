/*
 * View model for the new PC in a PC-to-PC migration. It turns UI commands into numbered
 * TransferCmd messages sent with SendCmd. It also routes item lists, status changes, byte counts
 * and commands from the transfer core to two modules kept in m_Modules, system settings and recent
 * files. Completion is judged from those modules' Finished and TransferFinished flags plus the
 * _isTransferringSettings/_isTransferringFiles pair, and when every expected part is done a
 * CompleteTransferSession command goes out. It also covers recovery of a saved backup session with
 * a per-drive free-space check, retry of failed files, pause/resume/cancel of downloads and
 * polling of the Dropbox installer, and reports results to the local UI as CmdID messages on the
 * named pipe server port. Most commands do nothing until Connect has created CurrentContext.
 */
namespace DataMigration.ViewModel
{
    using DataMigration.Model;
    using DataMigration.Model.CmdParam;
    using dmService.helper;
    using dmService.Model;
    using dmService;
    using DataMigration.Utilities.Helper;
    using DataMigration.Utilities;
    using GalaSoft.MvvmLight.Command;
    using GalaSoft.MvvmLight.Messaging;
    using Evritra.DropboxAPI;
    using DMigration.NamedPipeProtocol;
    using MigrationTool.Transfer.Core;
    using MigrationTool.Transfer.Download;
    using MigrationTool.Transfer.Services;
    using MigrationTool.Transfer.Helper;
    using MigrationTool.Transfer.Safe;
    using NLog;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using Utilities;
    using System.Diagnostics;
    using Microsoft.Win32;

    /// <summary>
    /// Adds to the base transfer view model the module dispatch, the completion bookkeeping and the
    /// recovery, retry and Dropbox handling used on the receiving PC.
    /// </summary>
    public class NewPCTransferExViewModel : TransferViewModel
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Invoked by ResumeFailedTask just before a retry session is created, and only when at
        /// least one item was found to retry; left null, the call is skipped.
        /// </summary>
        public Action ResumeFailedTaskEventObserver { get; set; }

        /// <summary>
        /// Receives the payload of GetTotalTransferSizeResponse; OnCmdReceived invokes it without a
        /// null check, so it has to be assigned before a size response can arrive.
        /// </summary>
        public Action<string> TransferSizeResponseHandle { get; set; }

        /// <summary>
        /// Receives the payload of SentSelectFileResult; when null the response is dropped.
        /// </summary>
        public Action<string> FileSelectResponseHandle { get; set; }

        /// <summary>
        /// Receives the payload of SentBatteryLeftTime; when null the response is dropped.
        /// </summary>
        public Action<string> GetBatteryLeftTimeResponseHandle { get; set; }

        /// <summary>
        /// Receives the payload of GetPcInfo; like TransferSizeResponseHandle it is called without
        /// a null check, so it must be set before that command can arrive.
        /// </summary>
        public Action <string> PCInfoHandle { get; set; }

        /// <summary>
        /// Order is fixed by the constructor: index 0 is the system settings module and index 1 the
        /// recent files module. SystemSettings and RecentFilesMgr read these slots directly, and
        /// every dispatch loop stops at the first matching module, so the order also decides which
        /// module wins when both match.
        /// </summary>
        private ArrayList m_Modules = new ArrayList();

        private TransferItemEx m_TransferringItem;

        /// <summary>
        /// Backing field for LoadBackupSessionResult, written only through the property so
        /// listeners are notified.
        /// </summary>
        private ResultStatus loadBackupSessionResult;

        /// <summary>
        /// Element 0 is a session ID and the rest are IDs of files that may be locked on the old
        /// PC; OnItemListReceived rebuilds it and OnCheckFilesOccupiedStatus replaces it with the
        /// old PC's reply.
        /// </summary>
        private List<string> m_OccupiedFiles = new List<string>();

        public ResultStatus LoadBackupSessionResult
        {
            get { return this.loadBackupSessionResult; }
            // Raises the change notification on every assignment, including when the value is
            // unchanged.
            set
            {
                this.loadBackupSessionResult = value;
                this.RaisePropertyChanged("LoadBackupSessionResult");
            }
        }

        /// <summary>
        /// Runs the Dropbox installer poll loop; it is started only by
        /// FetchOldPCDropboxInstallStatus and cancelled on pipe disconnect.
        /// </summary>
        private BackgroundWorker dropboxInstallStatusMonitor = new BackgroundWorker();

        /// <summary>
        /// Registers messenger handlers first, then creates the modules in the order m_Modules
        /// relies on, then binds each command to its handler.
        /// </summary>
        public NewPCTransferExViewModel(IMessenger messenger)
            : base(messenger)
        {
            RegisterMessages();

            // Must stay first: SystemSettings reads index 0.
            m_Modules.Add(new Module.LDMSystemSettings(messenger));
            // Must stay second: RecentFilesMgr reads index 1.
            m_Modules.Add(new Module.LDMRecentFilesMgr(messenger));

            this.ConnectCommand = new RelayCommand<DeviceInfo>(this.Connect);
            this.DisconnectCommand = new RelayCommand(this.Disconnect);
            this.ScanCommand = new RelayCommand(this.Scan);
            this.FastMigrationChosenCommand = new RelayCommand<string>(this.FastMigrationChosen);
            // StartMigrationCommand is enabled only when CanStartMigration reports both modules
            // scanned.
            this.StartMigrationCommand = new RelayCommand(this.StartMigration, this.CanStartMigration);
            this.ResetModulesCommand = new RelayCommand(this.ResetAllModules);
            this.CancelCommand = new RelayCommand(this.Cancel);

            // Custom Migration Commands
            this.GetFileListCommand = new RelayCommand<FileList_Item>(this.GetFileListOfDirectory);
            this.SelectFileCommand = new RelayCommand<FileList_Item>(this.SelectFile);
            this.GetRecentFilesInfoCommand = new RelayCommand(this.GetRecentFilesInfo);
            this.GetRootDrivesSelectedFilesSizeCommand = new RelayCommand(GetRootDrivesSelectedFilesInfo);
            this.RemoveOldPCCommand = new RelayCommand(SendRemoveOldPC);

            // network speed test task
            this.SpeedTestCommand = new RelayCommand(DoSpeedTestTask);

            // Download Control Click Command
            this.PauseDownloadCommand = new RelayCommand(FirePauseDownloadEvent);
            this.TransferMoreCommand = new RelayCommand(TransferMoreEvent);
            this.StartDownloadCommand = new RelayCommand<string>(FireStartDownloadEvent);
            this.ResumeDownloadCommand = new RelayCommand(FireResumeDownloadEvent);
            this.CancelDownloadCommand = new RelayCommand(FireCancelDownloadEvent);
            this.ResumeFailedTaskCommand = new RelayCommand(ResumeFailedTask);
            // retrieve the total size of the files which will be transferred
            this.GetTransferTotalSizeCommand = new RelayCommand(GetTransferTotalSize);
            // retrieve the selected settings size
            this.GetSelectedSettingsSizeCommand = new RelayCommand(GetSelectedSettingsSize);

            this.GetBatteryTimeRequestCommand = new RelayCommand(GetBatteryTimeRequest);

            // uncheck all selections
            this.UnCheckAllCommand = new RelayCommand(UnCheckAll);

            // Send computer info
            this.SendPCInfoCommand = new RelayCommand<string>(SendPCInfo);
            // Removed again in Cleanup; until then the global event holds a reference to this
            // instance through the handler.
            GlobalEvents.Instance.PipeDisconnected += this.Instance_PipeDisconnected;

            // CancelAsync is used on pipe disconnect, so cancellation has to be enabled before the
            // worker can be stopped.
            dropboxInstallStatusMonitor.WorkerSupportsCancellation = true;
            dropboxInstallStatusMonitor.DoWork += DropboxInstallStatusMonitor_DoWork;
        }

        public InstallPhase GetDropboxInstallStatus()
        {
            // Reads the phase straight from the shared Dropbox model, so it reflects whatever any
            // other caller has done to that model.
            return EvritraDropboxModel.Instance.Phase;
        }

        public void DownloadAndInstallDropbox()
        {
            // Subscribes before the install starts so a fast finish is not missed; the handler
            // unsubscribes itself, and each call to this method adds one more subscription.
            EvritraDropboxModel.Instance.InstallFinished += Instance_InstallFinished;
            EvritraDropboxModel.Instance.DownloadAndInstallDropboxClient();
            // Sends the shared model's Token to the old PC with FetchOldPCDropboxToken right after
            // the local install has been started.
            SendCmd((int)TransferCmd.FetchOldPCDropboxToken, EvritraDropboxModel.Instance.Token);
        }
        public void LaunchDropboxClientOnOldPC()
        {
            // Asks the old PC to start its Dropbox client; no payload is needed.
            SendCmd((int)TransferCmd.LaunchOldPCDropboxClient, null);
        }

        /// <summary>
        /// After the local install ends, a NotInstalled status is reported as
        /// NewPCDropboxInstallFailed and any other status as DropboxInstallStatusChanged, then the
        /// one-shot subscription is removed.
        /// </summary>
        private void Instance_InstallFinished()
        {
            if (EvritraDropboxModel.Instance.GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.NotInstalled)
            {
                RaisePropertyChanged("NewPCDropboxInstallFailed");
            }
            else
            {
                RaisePropertyChanged("DropboxInstallStatusChanged");
            }
            EvritraDropboxModel.Instance.InstallFinished -= Instance_InstallFinished;
        }

        /// <summary>
        /// The old PC sends either the literal "failed" or a status string; any value other than
        /// "failed" is stored as OldPCStatus before the change is raised.
        /// </summary>
        private void OnReceiveOldPCDropboxInstallStatus(string param)
        {
            if (param != "failed")
            {
                EvritraDropboxModel.Instance.OldPCStatus = param;
                RaisePropertyChanged("DropboxInstallStatusChanged");
            }
            else
            {
                RaisePropertyChanged("OldPCDropboxInstallFailed");
            }
        }

        public void FetchOldPCDropboxInstallStatus()
        {
            // The old PC's status request is sent on every call, whatever the local state.
            SendCmd((int)TransferCmd.FetchOldPCDropboxStatus, null);
            // The monitor is started only while the local install is in InstallingClient, and the
            // IsBusy check keeps a second poll loop from being started.
            if (EvritraDropboxModel.Instance.GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.InstallingClient)
            {
                if (!dropboxInstallStatusMonitor.IsBusy)
                {
                    dropboxInstallStatusMonitor.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Polls the install status every 1.5 seconds until Finished, Failed or cancellation. While
        /// the status is InstallingClient and exactly one DropboxInstaller process exists, it waits
        /// on that process in 800 ms slices so a cancel request is seen between waits. When the
        /// process exits with the status still NotInstalled, the failure is raised; the inner loop
        /// then ends but the outer poll keeps going until a terminal status.
        /// </summary>
        private void DropboxInstallStatusMonitor_DoWork(object sender, DoWorkEventArgs e)
        {
            while (!dropboxInstallStatusMonitor.CancellationPending)
            {
                string currPhase = DropboxAgent.Instance.GetDropboxInstallStatus().ToString();
                if (currPhase == DropboxAgent.DropboxInstallStatus.Finished.ToString())
                {
                    break;
                }
                if (currPhase == DropboxAgent.DropboxInstallStatus.Failed.ToString())
                {
                    break;
                }
                if (currPhase == DropboxAgent.DropboxInstallStatus.InstallingClient.ToString())
                {
                    // check if DropboxInstaller.exe exists
                    Process[] processes = Process.GetProcessesByName("DropboxInstaller");
                    // With zero or several matching processes nothing is waited on; the loop just
                    // sleeps and polls again.
                    if (processes.Length == 1)
                    {
                        while (!dropboxInstallStatusMonitor.CancellationPending)
                        {
                            // check if the process exited
                            if (processes[0].WaitForExit(800))
                            {
                                if (DropboxAgent.Instance.GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.NotInstalled)
                                {
                                    RaisePropertyChanged("NewPCDropboxInstallFailed");
                                }
                                break;
                            }
                        }
                    }
                    // Every Process object returned is disposed on each pass, including the ones
                    // not waited on.
                    foreach (var process in processes)
                        process.Dispose();
                }
                // Paces the outer poll so the status is read about once every 1.5 seconds plus any
                // time spent waiting on the installer.
                Thread.Sleep(1500);       
            }
        }

        /// <summary>
        /// A lost pipe makes the Dropbox state meaningless, so the shared model is reset and the
        /// monitor is asked to stop; CancelAsync only sets the flag, and the loop exits at its next
        /// check.
        /// </summary>
        private void Instance_PipeDisconnected()
        {
            EvritraDropboxModel.Instance.Reset();
            if (dropboxInstallStatusMonitor.IsBusy)
            {
                dropboxInstallStatusMonitor.CancelAsync();
            }
        }

        public Module.LDMSystemSettings SystemSettings
        {
            // Relies on the system settings module being at index 0; the as cast yields null if
            // that slot holds another type.
            get { return this.m_Modules[0] as Module.LDMSystemSettings; }
        }

        public Module.LDMRecentFilesMgr RecentFilesMgr
        {
            // Relies on the recent files module being at index 1.
            get { return this.m_Modules[1] as Module.LDMRecentFilesMgr; }
        }

        /// <summary>
        /// Adds the modules' Progress values without averaging: with settings at 40 and recent
        /// files at 30 the result is 70.
        /// </summary>
        public Int32 OverallProgress
        {
            get
            {
                Int32 sum = 0;

                foreach (Module.LDMModule module in m_Modules)
                {
                    sum += module.Progress;
                }

                return sum;
            }
        }

        /// <summary>
        /// True only when every module reports Scanned; the first unscanned module ends the loop.
        /// </summary>
        public Boolean Scanned
        {
            get
            {
                Boolean scanned = true;

                foreach (Module.LDMModule module in m_Modules)
                {
                    if (module.Scanned == false)
                    {
                        scanned = false;
                        break;
                    }
                }

                return scanned;
            }
        }

        /// <summary>
        /// Counts as finished only when every module whose content the user chose has finished;
        /// parts that were not chosen are ignored. With no context it is false.
        /// </summary>
        public Boolean Finished
        {
            get
            {
                var context = CurrentContext;

                if (context == null)
                    return false;

                // In custom migration only FilesChosenInCustomMigration makes the recent files
                // module count.
                if (context.IsCustomizeMigration)
                {
                    if (context.FilesChosenInCustomMigration && RecentFilesMgr.Finished == false)
                    {
                        return false;
                    }
                }
                else
                {
                    // In fast migration either recent files or system folder files being chosen
                    // makes the recent files module count, since both are handled by that module.
                    if (context.RecentFilesChosenInFastMigration
                        || context.SystemFolderFilesChosenInFastMigration)
                    {
                        if (RecentFilesMgr.Finished == false)
                        {
                            return false;
                        }
                    }
                }

                // The settings check applies in both custom and fast migration.
                if (context.SystemSettingsChosenInFastMigration && SystemSettings.Finished == false)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Use this feild to decide whether OldPC Postive removal task can start, 
        /// as some feature supported in customization migration rely on files on OldPC, 
        /// so OldPC need to keep untoutched until all files are transfered.
        /// </summary>
        public bool CanRemoveOldPC
        {
            // Unlike Finished, this ignores what was chosen: both modules must be finished and no
            // recent file item may hold a failed file.
            get
            {
                if(!SystemSettings.Finished)
                    return false;
                if(!RecentFilesMgr.Finished || HasAnyErrorDuringFileTransfer())
                    return false;
                return true;
            }
        }

        /// <summary>
        /// True as soon as one recent file item is not all successful; an empty list gives false.
        /// </summary>
        private bool HasAnyErrorDuringFileTransfer()
        {
            foreach(RecentFileTransferItemEx recentFile in RecentFilesMgr.RecentFiles)
            {
                if(!recentFile.IsAllSuccessful)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Messenger handlers and the global pipe event are released before the base cleanup runs.
        /// </summary>
        public override void Cleanup()
        {
            UnregisterMessages();
            GlobalEvents.Instance.PipeDisconnected -= this.Instance_PipeDisconnected;

            base.Cleanup();
        }

        public RelayCommand<DeviceInfo> ConnectCommand { get; private set; }

        public RelayCommand DisconnectCommand { get; private set; }

        public RelayCommand ScanCommand { get; private set; }

        public RelayCommand<string> FastMigrationChosenCommand { get; private set; }

        public RelayCommand StartMigrationCommand { get; private set; }

        public RelayCommand ResetModulesCommand { get; private set; }

        public RelayCommand CancelCommand { get; private set; }

        public RelayCommand<FileList_Item> GetFileListCommand { get; private set; }

        public RelayCommand<FileList_Item> SelectFileCommand { get; private set; }

        public RelayCommand GetRecentFilesInfoCommand { get; private set; }

        public RelayCommand GetRootDrivesSelectedFilesSizeCommand { get; private set; }

        public RelayCommand RemoveOldPCCommand { get; private set; }

        public RelayCommand SpeedTestCommand { get; private set; }

        public RelayCommand PauseDownloadCommand { get; private set; }

        public RelayCommand TransferMoreCommand { get; private set; }

        public RelayCommand ResumeDownloadCommand { get; private set; }

        public RelayCommand<string> StartDownloadCommand { get; private set; }

        public RelayCommand ResumeFailedTaskCommand { get; private set; }

        public RelayCommand CancelDownloadCommand { get; private set; }

        public RelayCommand GetTransferTotalSizeCommand { get; private set; }

        public RelayCommand GetSelectedSettingsSizeCommand { get; private set; }

        public RelayCommand UnCheckAllCommand { get; private set; }

        public RelayCommand<string> SendPCInfoCommand { get; private set; }

        public RelayCommand GetBatteryTimeRequestCommand { get; private set; }

        public void CleanTempFiles()
        {
            // Delegates to DownloadManager's static CleanTempFiles; no context is needed.
            DownloadManager.CleanTempFiles();
        }

        public void SendRemoveSessionCommand()
        {
            // Asks the old PC to remove its stored backup session; no payload is sent.
            SendCmd((int)TransferCmd.RemoveBackupSession, null);
        }

        /// <summary>
        /// Does nothing while a context exists, so repeated connect requests are ignored. Otherwise
        /// it creates the context, starts the connect asynchronously and then wires events and
        /// selection delegates. The delegates read PublicData each time they are called, so choices
        /// changed after connecting are still seen by the core.
        /// </summary>
        private void Connect(DeviceInfo device)
        {
            //if already connected to wifi service, do nothing
            if (this.CurrentContext != null)
                return;

            this.Setup();
            this.CurrentContext = m_Sharable.Initialize(device.Device);
            this.TargetDevice = device;
            m_Sharable.BeginConnect(this.CurrentContext, null, null);
            this.CurrentContext.BeforeTransferSpecialFileItem += OnBeforeTransferSpecialFileItem;
            this.CurrentContext.OnDiskFullEvent += OnDiskFullEventHandler;
            this.CurrentContext.IsCustomizeDelegate = () =>
            {
                return PublicData.Instance.IsCustomizeMigration;
            };
            this.CurrentContext.IsSystemFolderFilesChosenDelegate = () =>
            {
                return PublicData.Instance.SystemFolderFilesChosenInFastMigration;
            };
            this.CurrentContext.IsRecentFilesChosenDelegate = () =>
            {
                return PublicData.Instance.RecentFilesChosenInFastMigration;
            };
            this.CurrentContext.IsCustomFilesChosenDelegate = () =>
            {
                return PublicData.Instance.FilesChosenInCustomMigration;
            };
            this.CurrentContext.IsSystemSettingsChosenDelegate = () =>
            {
                return PublicData.CheckedSetting;
            };
            // Removing before adding keeps exactly one subscription on the singleton
            // DownloadManager across repeated connects.
            DownloadManager.Instance.OnTransferSessionFinish -= OnTransferSessionFinish;
            DownloadManager.Instance.OnTransferSessionFinish += OnTransferSessionFinish;
        }
        /// <summary>
        /// Reports a full disk by forwarding the drive name to the local UI as MigrationLockFailed.
        /// </summary>
        private void OnDiskFullEventHandler(string drive)
        {
            //send msg to new PC
            ServiceMain.namedPipeServerPort.SendMessage((Int32)CmdID.MigrationLockFailed, drive, null);
        }

        /// <summary>
        /// Remove old settings file before transferred.
        /// </summary>
        private void OnBeforeTransferSpecialFileItem(CoreFileInfo fileItem)
        {
            // Runs only for the settings item. It deletes the settings*.gz files and the settings
            // folder under ApplyFilePath before new settings arrive; each step swallows its own
            // errors so a missing folder or a locked file does not stop the transfer.
            if (fileItem.Category == CoreCategoryType.Settings)
            {
                try
                {
                    var files = Directory.GetFiles(PublicData.Instance.ApplyFilePath, "settings*.gz");
                    foreach (var f in files)
                    {
                        File.Delete(f);
                    }
                }
                catch
                {
                }
                try
                {
                    Directory.Delete(Path.Combine(PublicData.Instance.ApplyFilePath, "settings"), true);
                }
                catch
                {
                }
                Logger.Debug("remove settings finished");
            }
        }

        /// <summary>
        /// Both modules are reset before the requests go out so stale scan results do not mix with
        /// the new replies.
        /// </summary>
        private void Scan()
        {
            this.RecentFilesMgr.Reset();
            this.SystemSettings.Reset();

            this.SendCmd((int)TransferCmd.CmdId_ReportItemCount, null);
            // A fresh FileListRequest with no ID or category asks for the top-level file list.
            FileListRequest param = new FileListRequest();
            this.SendCmd((int)TransferCmd.CmdId_ReportFileList, param.ToJson());
            // Item count, file list and settings are requested in that order.
            this.SendCmd((int)TransferCmd.CmdId_ReportSettings, null);
        }

        private void FastMigrationChosen(string selection)
        {
            // The selection string is passed to the old PC unchanged.
            SendCmd((int)TransferCmd.FastMigration, selection);
        }

        private void GetRecentFilesInfo()
        {
            // Requests only the item count, without resetting the modules the way Scan does.
            this.SendCmd((int)TransferCmd.CmdId_ReportItemCount, null);
        }

        private void GetRootDrivesSelectedFilesInfo()
        {
            LogHelper.LogInfo("Send check space command");
            // Asks the old PC for drive sizes of the selected files; the reply is handled
            // elsewhere.
            this.SendCmd((int)TransferCmd.CheckDriveSizeRequest, null);
        }

        private void GetTransferTotalSize()
        {
            LogHelper.LogInfo("Send check transfer size command");
            // The reply arrives as GetTotalTransferSizeResponse and is passed to
            // TransferSizeResponseHandle.
            SendCmd((int)TransferCmd.CheckTransferTotalSizeRequest, null);
        }

        private void GetSelectedSettingsSize()
        {
            LogHelper.LogInfo("Send check transfer size command");
            // The current settings selection is sent as JSON so the old PC sizes only the chosen
            // settings.
            SendCmd((int)TransferCmd.CheckSelectedSettingsSizeRequest, JsonHelper.ToJson(PublicData.Settings));
        }

        private void GetBatteryTimeRequest()
        {
            // The reply arrives as SentBatteryLeftTime and goes to
            // GetBatteryLeftTimeResponseHandle.
            SendCmd((int)TransferCmd.GetBatteryLeftTimeRequest, null);
        }

        private void UnCheckAll()
        {
            SendCmd((int)TransferCmd.UnCheckAll, null);
        }

        private void SendPCInfo(string info)
        {
            SendCmd((int)TransferCmd.SendPCInfo, info);
        }

        /// <summary>
        /// True when both modules have scanned; the fallback to Scanned checks the same two modules
        /// through m_Modules.
        /// </summary>
        public Boolean CanStartMigration()
        {
            if (this.SystemSettings.Scanned && this.RecentFilesMgr.Scanned)
            {
                return true;
            }

            return Scanned;
        }

        /// <summary>
        /// Returns the free size of the entry whose DriveLetter equals driveName, with the last
        /// match winning; with no match it returns 0, so an unknown drive counts as having no free
        /// space.
        /// </summary>
        private long GetDriveFreeSpace(IEnumerable<RootDriveInfo> driveInfoList, string driveName)
        {
            long freeSpace = 0;
            foreach (var rootDriveInfo in driveInfoList)
            {
                if (rootDriveInfo.DriveLetter == driveName)
                {
                    freeSpace = rootDriveInfo.TotalFreeSize;
                }
            }
            return freeSpace;
        }

        /// <summary>
        /// Checks each drive's required size against local free space and adds every short drive to
        /// driveList. For example, needing 10 GB on a drive with 8 GB free returns false and lists
        /// that drive, while the other drives are still checked.
        /// </summary>
        private bool CheckSpaceForBackupSession(Dictionary<string, long> DiskDrive2SizeMap, List<string> driveList)
        {
            bool hasEnoughSpaceForRecover = true;

            var localDriveInfoList = SpaceChecker.Instance.GetCurrDrivesInfo();
            foreach (var keyValue in DiskDrive2SizeMap)
            {
                if (GetDriveFreeSpace(localDriveInfoList, keyValue.Key) < keyValue.Value)
                {
                    hasEnoughSpaceForRecover = false;
                    driveList.Add(keyValue.Key);
                }
            }
            return hasEnoughSpaceForRecover;
        }

        /// <summary>
        /// Starts an asynchronous load of the last backup session's content; LastBackupSession must
        /// be set, and the result arrives in OnBackupSessionLoadCallback.
        /// </summary>
        public void LoadBackupSessionAndCheckSpace()
        {
            var backSession = PublicData.Instance.LastBackupSession;
            TransferSessionBackupService.Instance.LoadBackupSessionContentAsync(backSession.SessionId, OnBackupSessionLoadCallback);
        }
        /// <summary>
        /// Picks one of three paths: recovering a saved session, retrying failed files, or a fresh
        /// transfer.
        /// </summary>
        private void StartMigration()
        {

            var backSession = PublicData.Instance.LastBackupSession;

            // Recovery clears both transfer flags so no CompleteTransferSession is sent until the
            // old PC reports a new session mode, then sends the top item info of each category.
            if (backSession != null && backSession.IsRecover)
            {
                _isTransferringSettings = false;
                _isTransferringFiles = false;
                var coreItemInfoList = RecoverSessionHelper.Instance.GetCategoryTopItemInfo();
                SendCmd((int)TransferCmd.SendRecoverSessionItems, JsonHelper.ToJson(coreItemInfoList));
            }
            else if (PublicData.Instance.RetrySession)
            {
                // A retry goes through the command so it follows the same path as a user-started
                // retry.
                ResumeFailedTaskCommand.Execute(null);
            }
            else
            {
                // The begin-transfer command is sent from the thread pool; Finished is raised
                // right after the send, not when the transfer ends.
                ThreadPool.QueueUserWorkItem(
                    delegate (object state)
                    {
                        _isTransferringSettings = false;
                        _isTransferringFiles = false;
                        SendCmd((int)TransferCmd.CmdId_BeginTransfer, JsonHelper.ToJson(PublicData.Settings));
                        RaisePropertyChanged("Finished");
                    });
            }
        }

        /// <summary>
        /// Resets each module in m_Modules order.
        /// </summary>
        private void ResetAllModules()
        {
            foreach (Module.LDMModule module in m_Modules)
            {
                module.Reset();
            }
        }

        /// <summary>
        /// Cancels each module; this does not touch the download manager.
        /// </summary>
        private void Cancel()
        {
            foreach (Module.LDMModule module in m_Modules)
            {
                module.Cancel();
            }
        }

        /// <summary>
        /// Asks the old PC for the children of one node, identified by its ID and category.
        /// </summary>
        private void GetFileListOfDirectory(FileList_Item parentItem)
        {
            FileListRequest param = new FileListRequest();
            param.ID = parentItem.ID;
            param.Category = parentItem.Category;
            SendCmd((int)TransferCmd.CmdId_ReportFileList, param.ToJson());
        }

        private void SelectFile(FileList_Item fileItem)
        {
            FileSelectRequest param = new FileSelectRequest();
            param.ID = fileItem.ID;
            param.Category = fileItem.Category;
            // A null Checked state is sent as unchecked.
            param.Checked = fileItem.Checked ?? false;
            SendCmd((int)TransferCmd.CmdId_FileSelect, param.ToJson());
        }

        private void SendRemoveOldPC()
        {
            SendCmd((int)TransferCmd.CmdId_RemovePositive, null);
        }

        /// <summary>
        /// Runs the speed test with a callback that forwards the result to the local UI as
        /// NetworkSpeedTestFinished; without a context nothing happens.
        /// </summary>
        void DoSpeedTestTask()
        {
            var context = CurrentContext;
            if(context != null)
            {
                Action<string> responseAction = delegate(string speedTestResult)
                    {
                        ServiceMain.namedPipeServerPort.SendMessage((Int32)CmdID.NetworkSpeedTestFinished, speedTestResult, null);
                    };                
                context.DownloadManager.DoSpeedTest(responseAction);
            }
        }

        /// <summary>
        /// Synchronous form that returns the measured value; it returns 0 when there is no context.
        /// </summary>
        public double DoSpeedTest()
        {
            var context = CurrentContext;
            if (context != null)
            {
                return context.DownloadManager.DoSpeedTest(null);
            }
            return 0;
        }

        /// <summary>
        /// Pauses the local download and tells the old PC; both steps are skipped without a
        /// context.
        /// </summary>
        void FirePauseDownloadEvent()
        {
            var context = CurrentContext;
            if(context != null)
            {
                context.DownloadManager.PauseAsync();
                SendCmd((int)TransferCmd.PauseFileDownload, null);
            }
        }

        void TransferMoreEvent()
        {
            // Asks the old PC to offer more content for transfer; no payload is sent.
            SendCmd((int)TransferCmd.TransferMore, null);
        }

        /// <summary>
        /// Resumes locally and then notifies the old PC, mirroring the pause.
        /// </summary>
        void FireResumeDownloadEvent()
        {
            var context = CurrentContext;
            if(context != null)
            {
                context.DownloadManager.ResumeAsync();
                SendCmd((int)TransferCmd.ResumeFileDownload, null);
            }
        }

        /// <summary>
        /// The JSON list has the same layout as m_OccupiedFiles: element 0 is the session ID and
        /// the rest are occupied file IDs. Occupied files are marked failed before the transfer
        /// session is created, so they never start downloading. An unknown session leaves nothing
        /// to do.
        /// </summary>
        void FireStartDownloadEvent(string args)
        {
            var context = CurrentContext;
            List<string> occupiedFiles = JsonHelper.FromJson<List<string>>(args);
            if(context != null)
            {                
                var items = context.IncomingSessionsHelper.GetSession(occupiedFiles[0])?.TopItems.ToList();
                if (items != null)
                {
                    foreach (var coreItem in items)
                    {
                        MarkOccupiedFilesAsFailed(occupiedFiles, coreItem);
                    }

                    context.DownloadManager.CreateTransferSession(items);
                }
            }
        }

        /// <summary>
        /// Walks directories recursively and marks only leaf items whose ID is in the list, setting
        /// the status and both error fields to the file-in-use values.
        /// </summary>
        void MarkOccupiedFilesAsFailed(List<string> occupiedFiles, CoreItemInfo item)
        {
            if (item is CoreDirectoryInfo)
            {
                foreach (var child in (item as CoreDirectoryInfo).Children)
                {
                    MarkOccupiedFilesAsFailed(occupiedFiles, child);
                }
            }
            else
            {
                // The session ID at element 0 is also searched, but it only matches an item whose
                // ID equals it.
                if(occupiedFiles.Contains(item.ID))
                {
                    item.Status = CoreItemStatus.Failed;
                    item.Error = ErrorType.FileIsUsed;
                    item.TransferError = CoreTransferErrorType.FileIsUsed;
                }
            }
        }

        /// <summary>
        /// Cancel stops the local download and notifies the old PC when a context exists.
        /// </summary>
        void FireCancelDownloadEvent()
        {
            var context = CurrentContext;
            if(context != null)
            {
                context.DownloadManager.CancelAsync();
                SendCmd((int)TransferCmd.CancelFileDownload, null);
            }

            // when user cancel the transfer, we assume the task finishes, no retry needed.
            OnTransferSessionFinish(null);
        }

        /// <summary>
        /// Builds a retry list from the files whose status is None inside recent file items that
        /// did not fully succeed. It then switches to files-only mode and clears
        /// RecentFilesMgr.Finished before handing the list to the context.
        /// </summary>
        void ResumeFailedTask()
        {
            var context = CurrentContext;
            if (context != null)
            {
                var coreItemList = new List<CoreItemInfo>();
                foreach (var recentFile in ViewModelLocator.NewPCTransferEx.RecentFilesMgr.RecentFiles)
                {
                    if (!recentFile.IsAllSuccessful)
                    {
                        // we should not read the RecentFiles in recentFile becauses this list
                        // can only be modified in UI thread, so we read RecentFile.Files instead
                        coreItemList.AddRange(recentFile.Files.Values.Where(fileItem => fileItem.Status == CoreItemStatus.None));
                    }
                }

                // With nothing to retry it logs and returns before the observer, the flags or the
                // module state are touched.
                if (coreItemList.Count == 0)
                {
                    Logger.Error("Fail to create retry session, no transfer item is found.");
                    return;
                }

                if (ResumeFailedTaskEventObserver != null)
                {
                    ResumeFailedTaskEventObserver();
                }

                // Files-only mode makes NewPCTransferViewModel_Finished wait only for
                // RecentFilesMgr.TransferFinished before sending CompleteTransferSession.
                this._isTransferringFiles = true;
                this._isTransferringSettings = false;
                RecentFilesMgr.Finished = false;
                context.CreateRetryFolderMessageSession(coreItemList);
            }
            else
            {
                Logger.Error("Fail to create retry session, current context is null.");
            }
        }

        protected override void OnConnectFailed()
        {
            Logger.Trace("NewPCTransferExViewModel::OnConnectFailed enter!");
            // A failed connect is reported to the local UI as GetPipeMessageFailNotification with
            // no payload.
            ServiceMain.namedPipeServerPort.SendMessage((Int32)CmdID.GetPipeMessageFailNotification, null, null);
        }

        /// <summary>
        /// Each received item goes to the first module that matches it, and items no module matches
        /// are dropped. The occupied-file list is then rebuilt with the session ID at position 0
        /// and sent to the old PC; a session S1 holding one .pst file gives [S1, that file's ID].
        /// </summary>
        protected override void OnItemListReceived(CoreContext context, string sessionID, IEnumerable<CoreItemInfo> coreItems)
        {
            foreach (CoreItemInfo coreItem in coreItems)
            {
                foreach (Module.LDMModule module in m_Modules)
                {
                    if (module.Matched(coreItem))
                    {
                        module.OnItemListReceived(context, coreItem);
                        break;
                    }
                }
            }
            // Request Files Occupie Status
            m_OccupiedFiles.Clear();
            FindMayOccupiedFiles(coreItems);
            m_OccupiedFiles.Insert(0, sessionID);
            RequestFilesOccupiedStatus(m_OccupiedFiles);
        }

        public void RequestFilesOccupiedStatus(List<string> files)
        {
            // Logs the exact JSON that is sent.
            Logger.Debug("RequestFilesOccupiedStatus: " + JsonHelper.ToJson(files));
            SendCmd((int)TransferCmd.RequestFilesOccupiedStatus, JsonHelper.ToJson(files));
        }

        /// <summary>
        /// Search the items recursively, once an Outlook data file is found, add it to the occupied list.
        /// </summary>
        private void FindMayOccupiedFiles(IEnumerable<CoreItemInfo> coreItems)
        {
            // Recurses through directories and collects files whose extension is exactly ".pst" or
            // ".ost"; the string comparison is case-sensitive, so ".PST" is not collected.
            foreach (var coreItem in coreItems)
            {
                if (coreItem is CoreFileInfo)
                {
                    string extension = Path.GetExtension(coreItem.ID);
                    if (extension == ".pst" || extension == ".ost")
                    {
                        Logger.Debug("FindMayOccupiedFiles: find file " + coreItem.ID);
                        m_OccupiedFiles.Add(coreItem.ID);
                    }
                }
                else
                {
                    // Every item that is not a CoreFileInfo is treated as a directory here.
                    var coreItemDir = coreItem as CoreDirectoryInfo;
                    if (coreItemDir.Children != null && coreItemDir.Children.Count() > 0)
                    {
                        FindMayOccupiedFiles(coreItemDir.Children);
                    }
                }
            }
        }

        protected override void OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            // Cases that break fall through to the module loop at the end; FastMigrationResponse
            // returns early, so the modules never see that command.
            TransferCmd transferCmd = (TransferCmd)cmd;
            Logger.Error(string.Format("New PC Command Received==================={0}================", transferCmd.ToString()));
            switch (cmd)
            {
                case (Int32)TransferCmd.FastMigrationResponse:
                    // The saved backup session is cleared, then each recover item is replayed to
                    // the first matching module; First throws if no module matches an item.
                    PublicData.Instance.LastBackupSession = null;

                    Dictionary<string, string> dict = JsonHelper.FromJson<Dictionary<string, string>>(param);
                    foreach (var item in RecoverSessionHelper.Instance.CoreItemInfoList)
                        m_Modules.Cast<Module.LDMModule>().First(module => module.Matched(item)).OnItemListReceived(CurrentContext, item);
                    // The parsed dictionary goes to the recover helper along with the current
                    // context.
                    RecoverSessionHelper.Instance.OnRemoteReadyForRecoverSession(CurrentContext, dict);
                    return;
                case (Int32)TransferCmd.ListFilesForCustomization:
                    {
                        if (MessengerInstance != null)
                        {
                            // Only signals the fast-migration listener; the payload is an empty
                            // string and the old PC's param is not used.
                            MessengerInstance.Send<string>(string.Empty, "Token_NewPCTransferViewModel_FastMigrationChosenResponse");
                        }
                    } break;
                case (Int32)TransferCmd.GetTotalTransferSizeResponse:
                    // Invoked without a null check; see the property.
                    TransferSizeResponseHandle(param);
                    break;
                case (Int32)TransferCmd.SentSelectFileResult:
                    if(FileSelectResponseHandle != null)
                        FileSelectResponseHandle(param);
                    break;
                case (Int32)TransferCmd.GetPcInfo:
                    PCInfoHandle(param);
                    break;
                case (Int32)TransferCmd.SentBatteryLeftTime:
                    if (GetBatteryLeftTimeResponseHandle != null)
                        GetBatteryLeftTimeResponseHandle(param);
                    break;
                case (int)TransferCmd.CurrrentTransferSessionParam:
                    // Updates which parts of the session the completion check waits for.
                    OnCurrentTransferSession(param);
                    break;
                case (int)TransferCmd.SendOldPCDropboxStatus:
                    OnReceiveOldPCDropboxInstallStatus(param);
                    break;
                case (int)TransferCmd.CmdId_RetryCompressedSession:
                    {
                        // Both compressed-session messages are handled by the context's
                        // DownloadManager, not by the modules' own handling.
                        context.DownloadManager.OnReceivedCompressionRequestAck(param);
                        break;
                    }
                case (int)TransferCmd.CmdId_RetryCompressedSessioReady:
                    {
                        context.DownloadManager.OnReceivedCompressionResponse(param);
                        break;
                    }
                case (Int32)TransferCmd.StartRetrySesstion:
                    {
                        StartRetrySession(param);
                        break;
                    }
                case (Int32)TransferCmd.RequestFilesOccupiedStatus:
                    {
                        OnCheckFilesOccupiedStatus(param);
                        break;
                    }
                default:
                    break;
            }

            // After the switch the command is offered to each module in order until one reports
            // that it handled it.
            foreach (Module.LDMModule module in m_Modules)
            {
                if (module.OnCmdReceived(context, messageid, cmd, param))
                    break;
            }
        }

        /// <summary>
        /// Set from the old PC's session description and cleared after CompleteTransferSession is
        /// sent; together they decide which module's TransferFinished is required.
        /// </summary>
        private bool _isTransferringSettings = false;
        private bool _isTransferringFiles = false;
        /// <summary>
        /// Accepts "both", "settings" or "files"; any other value leaves both flags as they are.
        /// </summary>
        private void OnCurrentTransferSession(string param)
        {
            if (param == "both")
            {
                _isTransferringFiles = true;
                _isTransferringSettings = true;
            }
            else if (param == "settings")
            {
                _isTransferringSettings = true;
                _isTransferringFiles = false;
            }
            else if (param == "files")
            {
                _isTransferringSettings = false;
                _isTransferringFiles = true;
            }
        }

        /// <summary>
        /// Looks the session up in the current context, so CurrentContext must be set; a missing
        /// session is logged and ignored, and the transfer is created on the DownloadManager
        /// singleton.
        /// </summary>
        protected void StartRetrySession(string sessionId)
        {
            CoreSession session = CurrentContext.IncomingSessionsHelper.GetSession(sessionId);
            if (session == null)
            {
                LogHelper.Logger.Error("recover session not exist: {0}", sessionId);
                return;
            }
            DownloadManager.Instance.CreateTransferSession(session.TopItems);
        }

        protected void OnCheckFilesOccupiedStatus(string param)
        {
            Logger.Debug("Receive-OnCheckFilesOccupiedStatus: " + param);
            // The old PC's reply replaces the list that was sent, and the same list is forwarded
            // to the local UI as FilesOccupiedResponse.
            m_OccupiedFiles = JsonHelper.FromJson<List<string>>(param);
            ServiceMain.namedPipeServerPort.SendMessage((Int32)CmdID.FilesOccupiedResponse, JsonHelper.ToJson(m_OccupiedFiles), null);
        }

        /// <summary>
        /// Item state is persisted to the backup session when the status moves past Transferring in
        /// enum order, or when it is reset to None from another status. Only top-level directories
        /// and files go on to the modules; an Unknown category falls back to the root item's
        /// category, and email and unlisted categories are dropped.
        /// </summary>
        protected override void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {
            if (coreItem.Status > CoreItemStatus.Transferring
                    || (coreItem.Status == CoreItemStatus.None) && oldStatus > CoreItemStatus.None)
            {
                TransferSessionBackupService.Instance.UpdateSessionItemStateAsync(coreItem);
            }

            // Nested directories are skipped, so modules only hear about files and top-level
            // directories.
            if (coreItem is CoreDirectoryInfo && coreItem.Parent != null)
            {
                return;
            }
            CoreCategoryType category = coreItem.Category;
            if (category == CoreCategoryType.Unknown)
            {
                var rootItem = coreItem.Root;
                if (rootItem != null)
                {
                    category = rootItem.Category;
                }
            }

            switch (category)
            {
                case CoreCategoryType.Settings:
                    SystemSettings.OnItemStatusChanged(coreItem, oldStatus);
                    break;
                case CoreCategoryType.RetrievedFile:
                case CoreCategoryType.DesktopFile:
                case CoreCategoryType.AppData:
                case CoreCategoryType.LocalAppData:
                case CoreCategoryType.OtherData:
                case CoreCategoryType.Browser:
                    RecentFilesMgr.OnItemStatusChanged(coreItem, oldStatus);
                    break;
                // Email categories are listed with no action, so no module receives their status
                // changes.
                case CoreCategoryType.EmailData:
                case CoreCategoryType.EmailAccount:
                case CoreCategoryType.EmailSetting:
                    break;
            }
        }

        protected override void OnItemTransferRateChanged(CoreItemInfo coreItem, Int64 speed)
        {

        }

        /// <summary>
        /// Byte counts go to the first module that matches the item, as with item lists.
        /// </summary>
        protected override void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, Int64 size)
        {
            foreach (Module.LDMModule module in m_Modules)
            {
                if (module.Matched(coreItem))
                {
                    module.OnItemBytesTransferredUpdated(coreItem, size);
                    break;
                }
            }
        }

        /// <summary>
        /// Sets every file entry of every recent file item to Finished; any exception is logged and
        /// swallowed.
        /// </summary>
        void SetTopItemsToFinishStatus()
        {
            try
            {
                var recentFiles = RecentFilesMgr.RecentFiles;
                if (recentFiles != null)
                {
                    foreach (var item in recentFiles)
                    {
                        var values = item.Files.Values;
                        if (values != null)
                            foreach (var coreItem in values)
                            {
                                coreItem.Status = CoreItemStatus.Finished;
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError("An error occur when setting top item status: {0}", ex.Message);
            }

        }

        /// <summary>
        /// Handler for session finish action.
        /// 
        /// The parameter is nullable, when user canceled the migration.
        /// </summary>
        public void OnTransferSessionFinish(TransferSession session)
        {
            // Mark each RecentFileTransferItem to compelte, so that btnResume can be shown.
            RecentFilesMgr.RecentFiles.ToList().ForEach(item => item.CheckSuccessful());
            // Runs after CheckSuccessful has been called on every recent file item.
            SetTopItemsToFinishStatus();
            // The flag is set before the Finished change is raised so bound views read the new
            // value.
            RecentFilesMgr.Finished = true;
            RaisePropertyChanged("Finished");

            // The saved backup session is dropped only when every recent file succeeded; otherwise
            // it is kept for a later retry or recovery.
            if (RecentFilesMgr.IsAllSuccessful())
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }

            // A null session means the user cancelled, and then no CompleteTransferSession is
            // sent.
            if (session != null) // trangfer is not cancled by user
            {
                SendCmd((int)TransferCmd.CompleteTransferSession, null);
            }
        }

        /// <summary>
        /// handle session item count list from old pc
        /// </summary>
        protected void OnBackupSessionLoadCallback(ResultStatus resultStatus, Dictionary<string, List<ItemContent>> itemListGroup)
        {
            // The reply to the UI is "yes" or "no" for enough space, "error" for any status other
            // than SUCCESS, or the comma-joined list of short drives, which overrides both. For
            // example, a success where one drive lacks 2 GB sends only that drive's root instead
            // of "no".
            bool hasEnoughSpace = false;
            String result;
            var driveList = new List<string>();
            try
            {
                switch (resultStatus)
                {
                    case ResultStatus.SUCCESS:
                        // In recovery, settings are treated as already done, so only files are
                        // awaited.
                        this.SystemSettings.Finished = true;
                        RecoverSessionHelper.Instance.ToCoreItemInfo(CurrentContext, itemListGroup);
                        var coreItemInfoList = RecoverSessionHelper.Instance.CoreItemInfoList;
                        if (coreItemInfoList == null)
                        {
                            throw new ArgumentNullException("coreItemInfoList");
                        }
                        var session = PublicData.Instance.LastBackupSession;
                        // Count and size are recomputed from scratch using only the bytes not yet
                        // transferred.
                        session.FileCount = 0;
                        session.TotalSize = 0;
                        var DiskDrive2SizeMap = new Dictionary<string, long>();
                        foreach (var item in coreItemInfoList)
                        {
                            // Sizes are grouped by each item's path root, so every drive is
                            // checked against its own free space.
                            var drive = System.IO.Path.GetPathRoot(item.FullName);
                            if (!DiskDrive2SizeMap.ContainsKey(drive))
                            {
                                DiskDrive2SizeMap[drive] = 0;
                            }
                            var fileSize = item.GetNonTransferredItemSize();
                            DiskDrive2SizeMap[drive] += fileSize;
                            session.TotalSize += fileSize;

                            var dir = item as CoreDirectoryInfo;
                            // A file adds 1 to the count, a directory adds its FileCount.
                            if (dir == null)
                            {
                                session.FileCount += 1;
                            }
                            else
                            {
                                session.FileCount += dir.FileCount;
                            }
                        }
                        hasEnoughSpace = CheckSpaceForBackupSession(DiskDrive2SizeMap, driveList);
                        break;
                    case ResultStatus.FILE_NOT_EXIST:
                        //report not exist, then just ignore for continuing recover
                        break;
                    case ResultStatus.IO_EXCEPTION:
                        break;
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                // Any failure while parsing turns into IO_EXCEPTION, which below yields "error"
                // and drops the saved session.
                Logger.Error("parse backup sesssion failed: {0}", e.Message);
                hasEnoughSpace = false;
                resultStatus = ResultStatus.IO_EXCEPTION;
            }

            result = hasEnoughSpace ? "yes" : "no";
            // FILE_NOT_EXIST and IO_EXCEPTION also drop the saved session and report "error".
            if (resultStatus != ResultStatus.SUCCESS)
            {
                result = "error";
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }
            // Only filled on the success path, so drive names replace "no" there.
            if (driveList.Count > 0)
            {
                result = String.Join(",", driveList.ToArray());
            }

            // The property is updated before the pipe message, so listeners already see the status
            // when the UI gets the reply.
            this.LoadBackupSessionResult = resultStatus;

            ServiceMain.namedPipeServerPort.SendMessage((Int32)CmdID.ReportLoadBackupSessionResult, result, null);
            // A battery time request follows every load result, whatever the outcome.
            GetBatteryTimeRequest();
        }

        /// <summary>
        /// Allows connecting only from a status where no connection is active: unknown,
        /// disconnected, failed, finished or stopped.
        /// </summary>
        private bool CanConnect()
        {
            bool ret = false;

            switch (ContextStatus)
            {
                case CoreContextStatus.Unknown:
                case CoreContextStatus.Disconnected:
                case CoreContextStatus.Failed:
                case CoreContextStatus.Finished:
                case CoreContextStatus.Stopped:
                    ret = true;
                    break;
            }

            return ret;
        }

        private void NewPCTransferViewModel_ItemCount(Module.LDMModule module)
        {
            // Module item counts change the total, so TotalTaskCount is re-raised.
            this.RaisePropertyChanged("TotalTaskCount");
        }

        private void NewPCTransferViewModel_Scanned(Module.LDMModule module)
        {
            // Re-raises Scanned; CanStartMigration depends on it.
            this.RaisePropertyChanged("Scanned");
        }

        /// <summary>
        /// Runs each time a module reports finishing. It drops the backup session once both modules
        /// are finished and all files succeeded. It then sends CompleteTransferSession once the
        /// modules required by the current mode report TransferFinished; in both mode, a finished
        /// settings module alone sends nothing, and the send happens when files finish too. After
        /// each send both flags and both TransferFinished values are cleared, so later finish
        /// messages do not send it again.
        /// </summary>
        private void NewPCTransferViewModel_Finished(Module.LDMModule module)
        {
            this.RaisePropertyChanged("Finished");
            if (SystemSettings.Finished && RecentFilesMgr.Finished && RecentFilesMgr.IsAllSuccessful())
            {
                BackupSessionHelper.DropSession(PublicData.Instance.LastBackupSession);
            }

            //blocking new pc end tasks until all sub-modules end up tasks 
            //issue : send "send transferring settings finished cmd" to old pc before backup session data transferring finished, 
            //new PC should do priority test and general download end task only after sending all transfer sessions data to old pc

            //for fix bug 741806: send data comes with "send transferring settings finished cmd" 

            if (_isTransferringSettings && _isTransferringFiles)
            {
                if (SystemSettings.TransferFinished
                    && RecentFilesMgr.TransferFinished)
                {
                    SendCmd((int)TransferCmd.CompleteTransferSession, null);
                    _isTransferringSettings = false;
                    _isTransferringFiles = false;
                    SystemSettings.TransferFinished = false;
                    RecentFilesMgr.TransferFinished = false;
                }
            }
            else if (_isTransferringFiles)
            {
                if (RecentFilesMgr.TransferFinished)
                {
                    SendCmd((int)TransferCmd.CompleteTransferSession, null);
                    _isTransferringSettings = false;
                    _isTransferringFiles = false;
                    SystemSettings.TransferFinished = false;
                    RecentFilesMgr.TransferFinished = false;
                }
            }
            else if (_isTransferringSettings)
            {
                if (SystemSettings.TransferFinished)
                {
                    SendCmd((int)TransferCmd.CompleteTransferSession, null);
                    _isTransferringSettings = false;
                    _isTransferringFiles = false;
                    SystemSettings.TransferFinished = false;
                    RecentFilesMgr.TransferFinished = false;
                }
            }
        }

        private void NewPCTransferViewModel_Progress(Module.LDMModule module)
        {
            // Module progress changes re-raise the summed OverallProgress.
            RaisePropertyChanged("OverallProgress");
        }

        private void NewPCTransferViewModel_SysSettings_Progress(Module.LDMModule module)
        {
            // Re-raises SysSettingsProgress; the property itself is not defined here.
            RaisePropertyChanged("SysSettingsProgress");
        }

        /// <summary>
        /// Registers one handler per module token; Cleanup removes the same five registrations
        /// through UnregisterMessages.
        /// </summary>
        private void RegisterMessages()
        {
            IMessenger msg = this.MessengerInstance;
            MvvmLightHelper.RegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_ItemCount", this.NewPCTransferViewModel_ItemCount);
            MvvmLightHelper.RegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_Scanned", this.NewPCTransferViewModel_Scanned);
            MvvmLightHelper.RegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_Finished", this.NewPCTransferViewModel_Finished);
            MvvmLightHelper.RegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_Progress", this.NewPCTransferViewModel_Progress);
            MvvmLightHelper.RegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_SysSettings_Progress", this.NewPCTransferViewModel_SysSettings_Progress);
        }

        private void UnregisterMessages()
        {
            // Uses the same tokens and handlers as RegisterMessages, so each registration is
            // matched by its removal.
            IMessenger msg = this.MessengerInstance;
            MvvmLightHelper.UnRegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_ItemCount", this.NewPCTransferViewModel_ItemCount);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_Scanned", this.NewPCTransferViewModel_Scanned);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_Finished", this.NewPCTransferViewModel_Finished);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_Progress", this.NewPCTransferViewModel_Progress);
            MvvmLightHelper.UnRegisterUniqueMessageHandler<Module.LDMModule>(msg, this, "Token_NewPCTransferViewModel_SysSettings_Progress", this.NewPCTransferViewModel_SysSettings_Progress);
        }
    }
}
