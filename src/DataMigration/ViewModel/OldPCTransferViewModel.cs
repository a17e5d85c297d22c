/*
 * Runs the sending side of a PC-to-PC migration. It accepts one peer connection, captures system
 * settings and recent documents through a capture manager, and answers numbered commands from the
 * peer. Each incoming command is handed to the thread pool and dispatched by CmdProcessor, which
 * first marks that command as pending in a flag dictionary. Reply methods check both a
 * capture-ready flag and that pending flag, and are called both when a command arrives and when
 * capture completes, so the reply goes out on whichever event comes last. StartCapture must run
 * before the handlers that use the capture manager. A background worker polls the Dropbox install
 * status and reports each change to the peer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;

using DataMigration.Model;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Channels;
using DMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.Helper;
using System.ServiceProcess;
using MigrationTool.Transfer;
using MigrationTool.Transfer.Download;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Servlets;
using System.ComponentModel;
using System.Threading;
using ApMigrationUtil;
using StructureData;


namespace DataMigration.ViewModel
{
    /// <summary>
    /// CurrentContext, m_CurrentContext, m_Sharable, SendCmd, PageProgress, TargetDevice and
    /// AddInteractionInfo are not declared here and come from the base class chain.
    /// </summary>
    public class OldPCTransferViewModel : TransferViewModel
    {
        #region Constructor

        /// <summary>
        /// The page starts in InitializationSuccess. The PipeDisconnected subscription made here on
        /// a global singleton is removed again in Cleanup.
        /// </summary>
        public OldPCTransferViewModel(IMessenger messenger)
            : base(messenger)
        {

            this.PageProgress = PageProgressStatus.InitializationSuccess;

            this.StartCaptureCommand = new RelayCommand(this.StartCapture);
            this.StopCommand = new RelayCommand(this.Stop);
            this.DisconnectCommand = new RelayCommand(this.DisconnectClient);

            //Application disconneced while Dropbox install is taking place
            dmService.Model.GlobalEvents.Instance.PipeDisconnected += Instance_PipeDisconnected;
            // Instance_PipeDisconnected calls CancelAsync, which throws InvalidOperationException
            // on a BackgroundWorker that does not support cancellation.
            dropboxInstallStatusMonitor.WorkerSupportsCancellation = true;
            dropboxInstallStatusMonitor.DoWork += DropboxInstallStatusMonitor_DoWork;
        }

        



        /// <summary>
        /// Polls the Dropbox agent every 1.5 seconds and sends the status string to the peer only
        /// when it differs from the last one sent. For example, the polls Installing, Installing,
        /// LoginSucceeded produce two messages. The loop ends on LoginSucceeded, on
        /// InstallCorrupted, or when cancellation is requested.
        /// </summary>
        private void DropboxInstallStatusMonitor_DoWork(object sender, DoWorkEventArgs e)
        {
            var oldStatus = "";
            while (!dropboxInstallStatusMonitor.CancellationPending)
            {
                var currentStatus = Evritra.DropboxAPI.DropboxAgent.Instance.GetDropboxInstallStatus().ToString();
                if (currentStatus != oldStatus)
                {
                    SendCmd((int)TransferCmd.Dropbox_Install_Status, currentStatus);
                    oldStatus = currentStatus;
                }

                // LoginSucceeded and InstallCorrupted are the two terminal states that stop
                // monitoring. Every other status keeps the loop polling.
                if (currentStatus == Evritra.DropboxAPI.DropboxAgent.DropboxInstallStatus.LoginSucceeded.ToString())
                {
                    //Install completed
                    break;
                }
                else if (currentStatus == Evritra.DropboxAPI.DropboxAgent.DropboxInstallStatus.InstallCorrupted.ToString())
                {
                    break;
                }
                // While installing, the loop waits on the installer process itself, so a failed
                // install is caught as soon as the process exits rather than only at the next
                // poll.
                if (currentStatus == Evritra.DropboxAPI.DropboxAgent.DropboxInstallStatus.Installing.ToString())
                {
                    // Each Process object holds an OS handle. The foreach below disposes all of
                    // them, whether or not any were waited on.
                    Process[] installers = Process.GetProcessesByName("DropboxInstaller");
                    // The wait happens only when exactly one installer process exists. With none
                    // or several, the loop just sleeps and polls again.
                    if (installers.Length == 1)
                    {
                        // The wait is taken in 800 ms slices so that a cancellation request is
                        // seen within about that time instead of blocking until the installer
                        // exits.
                        while (!dropboxInstallStatusMonitor.CancellationPending)
                        {
                            if (installers[0].WaitForExit(800))//waiting for DropboxInstall process exit
                            {
                                // After the installer exits, a status that is back at
                                // NotInstalledYet means the install did not take, so the peer gets
                                // "failed". Either way the inner loop ends and the outer loop
                                // continues polling.
                                if (Evritra.DropboxAPI.DropboxAgent.Instance.GetDropboxInstallStatus() == Evritra.DropboxAPI.DropboxAgent.DropboxInstallStatus.NotInstalledYet)
                                {
                                    SendCmd((int)TransferCmd.Dropbox_Install_Status, "failed");
                                    break;
                                }
                                break;
                            }

                        }
                    }
                    foreach (var process in installers)
                        process.Dispose();
                }
                Thread.Sleep(1500);
            }
        }

        /// <summary>
        /// Cancellation is cooperative. The worker stops at its next CancellationPending check,
        /// which comes at the latest after one 800 ms wait slice or one 1.5 s sleep. The Dropbox
        /// model is reset right away and does not wait for the worker.
        /// </summary>
        private void Instance_PipeDisconnected()
        {
            if (dropboxInstallStatusMonitor.IsBusy)
                dropboxInstallStatusMonitor.CancelAsync();
            dmService.Model.EvritraDropboxModel.Instance.Reset();
        }

        #endregion

        /// <summary>
        /// Unsubscribing first stops the global event singleton from calling back into a view model
        /// that is being torn down. Stop then disconnects the peer and releases the capture manager
        /// before the base class cleans up.
        /// </summary>
        public override void Cleanup()
        {
            dmService.Model.GlobalEvents.Instance.PipeDisconnected -= Instance_PipeDisconnected;
            Stop();
            base.Cleanup();
        }

        /// <summary>
        /// True only when all three capture flags are set.
        /// </summary>
        private bool IsOldPCReady
        {
            get { return IsSettingsCaptured && IsApplistCaptured && IsRecentFilesCaptured; }
        }

        private bool m_IsSettingsCaptured;
        /// <summary>
        /// The setters are private. They are set to true by the capture-manager ready events and
        /// reset to false together in UnInitFileSourceManager. Each change is raised so that bound
        /// views update.
        /// </summary>
        public bool IsSettingsCaptured
        {
            get { return m_IsSettingsCaptured; }
            private set
            {
                m_IsSettingsCaptured = value;
                RaisePropertyChanged("IsSettingsCaptured");
            }
        }

        private bool m_IsApplistCaptured;
        public bool IsApplistCaptured
        {
            get { return m_IsApplistCaptured; }
            private set
            {
                m_IsApplistCaptured = value;
                RaisePropertyChanged("IsApplistCaptured");
            }
        }

        private bool m_IsRecentFilesCaptured;
        public bool IsRecentFilesCaptured
        {
            get { return m_IsRecentFilesCaptured; }
            private set
            {
                m_IsRecentFilesCaptured = value;
                RaisePropertyChanged("IsRecentFilesCaptured");
            }
        }

        /// <summary>
        /// Bound in the constructor to StartCapture, Stop and DisconnectClient.
        /// </summary>
        public RelayCommand StartCaptureCommand { get; private set; }
        public RelayCommand StopCommand { get; private set; }

        public RelayCommand DisconnectCommand { get; private set; }

        /// <summary>
        /// Maps each command code to whether the peer has sent it and still awaits a reply.
        /// CmdProcessor writes true on arrival, reply methods write false after answering, and
        /// ResetAllCmd clears the map. A missing key reads as false through IsExistCmd.
        /// </summary>
        private Dictionary<TransferCmd, bool> TransferCmdDictionary = new Dictionary<TransferCmd, bool>();
        /// <summary>
        /// One lock covers the pending-command map and the clearing of the file-list queue, so that
        /// ResetAllCmd clears both as one step.
        /// </summary>
        private object m_cmdLocker = new object();



        /// <summary>
        /// Null until StartCapture and null again after Stop. Most command handlers dereference it
        /// without a check, so they require a capture to have been started.
        /// </summary>
        private CFileSourceManager m_CaptureMgr = null;
        /// <summary>
        /// Holds one helper per outgoing session. Every place that replaces it first cancels the
        /// previous helper, so only one compresses at a time.
        /// </summary>
        private OutGoingCompressionHelper mOutgoingCompressionHelper;

        
        /// <summary>
        /// Clears the previous connection context and pending commands, then starts a fresh
        /// capture. Results arrive through the SystemSettingsReady and RecentFilesReady handlers
        /// that InitFileSourceManager subscribes. Any exception is only logged, with its stack
        /// trace.
        /// </summary>
        private void StartCapture()
        {
            try
            {
                this.CurrentContext = null;
                ResetAllCmd();
                this.Setup();

                // InitFileSourceManager returns early when a manager already exists. Without
                // aborting and nulling the old one here, a second StartCapture would keep reusing
                // the old manager.
                if (m_CaptureMgr != null)
                {
                    m_CaptureMgr.AbortCapture();
                    m_CaptureMgr = null;
                }


                InitFileSourceManager();

             
                m_CaptureMgr.CaptureSystemSettings();
                // These six categories are the sources scanned for recent documents. FileList is
                // kept apart from the others when selected sizes are split into file-list and
                // quick-select totals.
                CoreCategoryType[] categorys = {
                                                   CoreCategoryType.MyDocuments,
                                                   CoreCategoryType.MyPicture,
                                                   CoreCategoryType.MyMusic,
                                                   CoreCategoryType.MyVideo,
                                                   CoreCategoryType.Desktop,
                                                   CoreCategoryType.FileList
                                               };
                m_CaptureMgr.GetRecentDocuments(categorys);
                
            }
            catch (Exception e)
            {
                Logger.Trace("StartCapture exception: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// The context is read once into a local so that a concurrent change cannot turn the
        /// checked value into null before it is used. The disconnect is started asynchronously with
        /// no callback.
        /// </summary>
        protected void DisconnectClient()
        {
            var c = CurrentContext;
            if (c != null)
                m_Sharable.BeginDisconnect(c, null, null);
        }

        /// <summary>
        /// The order matters: the manager is aborted while the field still references it, and only
        /// then does UnInitFileSourceManager clear it, unhook its events and reset the capture
        /// flags.
        /// </summary>
        private void Stop()
        {
            
            DisconnectClient();

            if (m_CaptureMgr != null)
                m_CaptureMgr.AbortCapture();

            UnInitFileSourceManager();
        }

        /// <summary>
        /// Serialises peer connection requests so that two requests cannot both become
        /// CurrentContext.
        /// </summary>
        readonly object m_PeerRequestedLocker = new object();
        /// <summary>
        /// Decides the fate of an incoming connection. A different request while a live context
        /// exists is rejected. A recovery request for an existing session rebinds that session to
        /// the new command channel and accepts with retry set to true. A recovery request with no
        /// session is disconnected. A fresh request becomes the current context and is accepted
        /// with retry set to false.
        /// </summary>
        protected override void OnPeerRequested(CoreContext context)
        {
            bool retry = false;
            lock (m_PeerRequestedLocker)
            {
                // A context counts as live unless it is ConnectionCanceled or ConnectionFailed. A
                // repeated request for the same context object is not rejected and is handled by
                // the code below.
                if (CurrentContext != null && CurrentContext.Status != CoreContextStatus.ConnectionCanceled && CurrentContext.Status != CoreContextStatus.ConnectionFailed)
                {
                    if (CurrentContext != context)
                    {
                        m_Sharable.BeginReject(context, null, null);
                        return;
                    }
                }

                retry = context.IsRecovery;
                if (context.IsRecovery)
                {
                    if (CurrentContext != null)
                    {
                        CurrentContext.CommandChannel = context.CommandChannel;
                        // Clearing before adding leaves exactly one message processor, keyed by
                        // the current target device's ID and bound to the existing context.
                        MessageProcessor.MessageProcessors.Clear();
                        MessageProcessor.MessageProcessors.Add(CurrentContext.TargetDevice.ID, new MessageProcessor(CurrentContext));

                        // Removing before adding keeps each handler attached exactly once, whether
                        // or not it was already attached. Removing a handler that is not attached
                        // is a no-op in C#.
                        m_CurrentContext.ContextStatusChanged-= OnContextStatusChanged;
                        m_CurrentContext.ItemListReceived-= OnItemListReceived;
                        m_CurrentContext.CmdReceived-= OnCmdReceived;

                        m_CurrentContext.ContextStatusChanged += OnContextStatusChanged;
                        m_CurrentContext.ItemListReceived += OnItemListReceived;
                        m_CurrentContext.CmdReceived += OnCmdReceived;


                        // From here on the accept uses CurrentContext, whose command channel now
                        // comes from the recovery request.
                        context = null;
                    }
                    else
                    {
                       m_Sharable.BeginDisconnect(context, null, null);
                       return;
                    }
                }
                else
                {
                    CurrentContext = context;
                }

               // The accept runs while still holding the lock, so a competing request sees the
               // updated CurrentContext. This side is then marked as the accepting side, not the
               // initiator.
               m_Sharable.AcceptSync(CurrentContext, retry);
               CurrentContext.IsConnectionInitiator = false;
            }
        }

        /// <summary>
        /// A cancelled connection undoes everything the peer set up: compression, page progress,
        /// file selections, pending commands and queued file-list requests. A plain disconnect only
        /// stops compression and keeps selections and pending flags. The base class always sees the
        /// status change afterwards.
        /// </summary>
        protected override void OnContextStatusChanged(CoreContext context, CoreContextStatus status)
        {
            if (status == CoreContextStatus.TargetDeviceReady)
            {
                TargetDevice = new DeviceInfo(context.TargetDevice);
            }
            else if (status == CoreContextStatus.ConnectionCanceled)
            {
                mOutgoingCompressionHelper?.Cancel();
                PageProgress = PageProgressStatus.InitializationSuccess;

                if (m_CaptureMgr != null)
                {
                    m_CaptureMgr.UncheckAll();
                }
                ResetAllCmd();
            }
            else if (status == CoreContextStatus.Disconnected)
            { 
                mOutgoingCompressionHelper?.Cancel();                
            }

            base.OnContextStatusChanged(context, status);
        }

        /// <summary>
        /// Handing work to the thread pool keeps the receiving thread free. As a result, commands
        /// can run concurrently and finish out of order, which is why the command map is locked and
        /// the file-list queue is synchronized.
        /// </summary>
        protected override void OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                CmdProcessor(context, messageid, cmd, param);
            });
        }

        /// <summary>
        /// The flag is set before SendSystemSettings runs because that method checks it. The whole
        /// captured settings directory is compressed into settingsForCountSize.gz, which is a
        /// separate archive from the filtered settings.gz built in StartTransfer.
        /// </summary>
        private void OnSystemSettingsReady(object sender, EventArgs e)
        {
            IsSettingsCaptured = true;
            string strpath = PublicData.Instance.CaptureFilePath + "settingsForCountSize.gz";
            CompressFileModel.CompressDirectory(PublicData.Instance.CaptureSettingsPath, strpath, null);
            SendSystemSettings();
        }

        /// <summary>
        /// The flag is set first so that SendRecentDocsInfo answers any request the peer made
        /// before capture finished and drains the queued file-list requests.
        /// </summary>
        private void OnRecentFilesReady(object sender, EventArgs e)
        {
            IsRecentFilesCaptured = true;
            SendRecentDocsInfo();
        }

        /// <summary>
        /// Does nothing when a manager already exists. A failure to clear the capture folder is
        /// only logged, so capture goes ahead over whatever that folder still contains.
        /// </summary>
        private void InitFileSourceManager()
        {
            if (m_CaptureMgr != null)
                return;

            m_CaptureMgr = new CFileSourceManager();
            try
            {
                CoreLongPathHelper.Instance.ClearDirectory(PublicData.Instance.CaptureFilePath);
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when initializing file source manager :{0}", ex.Message);
            }

            m_CaptureMgr.SystemSettingsReady += OnSystemSettingsReady;
            m_CaptureMgr.RecentFilesReady += OnRecentFilesReady;
        }

        /// <summary>
        /// After this runs, all three capture flags are false, so reply methods log "not ready"
        /// until a new capture completes.
        /// </summary>
        private void UnInitFileSourceManager()
        {
            if (m_CaptureMgr == null)
                return;

            m_CaptureMgr.Clear();
            m_CaptureMgr.SystemSettingsReady -= OnSystemSettingsReady;
            m_CaptureMgr.RecentFilesReady -= OnRecentFilesReady;
            m_CaptureMgr = null;

            IsRecentFilesCaptured = false;
            IsApplistCaptured = false;
            IsSettingsCaptured = false;
        }

        #region Command
         /// <summary>
         /// Drops every pending command flag and every queued file-list request in one locked step.
         /// </summary>
         private void ResetAllCmd()
        {
            lock (m_cmdLocker)
            {
                this.TransferCmdDictionary.Clear();
                this.fileListRequestQueue.Clear();

            }


        }
        /// <summary>
        /// A value of true means the peer is waiting for a reply, and false means it was answered.
        /// The indexer overwrites, so a repeated command just sets the same key again.
        /// </summary>
        private void SetCmd(TransferCmd cmd, bool bReset = true)
        {
            try
            {
                lock (m_cmdLocker)
                {
                    this.TransferCmdDictionary[cmd] = bReset;
                } 
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when seting cmd old pc transfer view model: {0}", ex.Message);

            }
        }
        /// <summary>
        /// Returns false both for a command never received and for one already answered. Exceptions
        /// are logged and also yield false.
        /// </summary>
        private bool IsExistCmd(TransferCmd cmd)
        {
            bool isExist = false;
            try
            {
                lock (m_cmdLocker)
                {
                    if (this.TransferCmdDictionary.ContainsKey(cmd))
                    {
                        isExist = this.TransferCmdDictionary[cmd];
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr in check cmd in old pc transfer view model: {0}", ex.Message);
            }

            return isExist;
        }
        /// <summary>
        /// 发送回收站文件信息
        /// </summary>
        private void SendRecentDocsInfo()
        {
            // Has two independent parts: the recent-files summary, and the replay of file-list
            // requests that arrived before capture finished. Each part runs only if the peer has
            // asked for it.
            try
            {
                if (IsRecentFilesCaptured)
                {
                    if (IsExistCmd(TransferCmd.Recent_File_Collector_Info_Get))
                    {
                        Logger.Debug("GetRecentFilesInfo");
                        string info = m_CaptureMgr.RecentFilesInfo;

                        SendCmd((int)TransferCmd.Recent_File_Collector_Info_Get, info);
                        SetCmd(TransferCmd.Recent_File_Collector_Info_Get, false);
                    }
                    else
                    {
                        Logger.Debug("Start send RecentDocs info, but GetRecentFilesInfo cmd not received!");
                    }

                    if (IsExistCmd(TransferCmd.File_List_Request) && this.fileListRequestQueue.Count > 0)
                    {
                        Logger.Debug("FileList_Request count:{0}", this.fileListRequestQueue.Count);
                        // Replayed requests now find IsRecentFilesCaptured true, so
                        // ProcessFileListRequest answers them with real data instead of queueing
                        // them again.
                        while (this.fileListRequestQueue.Count > 0)
                        {
                            // The queue is non-generic. Entries that are not strings are dequeued
                            // and dropped.
                            string param = this.fileListRequestQueue.Dequeue() as string;
                            if (param != null)
                            {
                                this.ProcessFileListRequest(param);
                            }
                        }

                        SetCmd(TransferCmd.File_List_Request, false);
                        this.fileListRequestQueue.Clear();
                    }
                    else
                    {
                        Logger.Debug("Start send RecentDocs info, but FileList_Request cmd not received!");
                    }
                }
                else
                {
                    Logger.Debug("Start send RecentDocs Info, but Recent docs not ready!");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "SendRecentDocsInfo() Exception!!!!: {0}", ex.Message);
            }
        }
        /// <summary>
        /// 发送用户选择备份文件的基本信息
        /// </summary>
        private void SendRootDrivesSelectedFilesInfo()
        {
            // Replies with the Response command code, but clears the pending flag of the Get code.
            // It does not check whether capture is complete.
            try
            {
                if (IsExistCmd(TransferCmd.Root_Drives_Selected_Files_Info_Get))
                {
                    Logger.Debug("SendRootDrivesSelectedFilesInfo");
                    string info = m_CaptureMgr.RootDrivesSelectedFilesInfo;

                    SendCmd((int)TransferCmd.Root_Drives_Selected_Files_Info_Response, info);
                    SetCmd(TransferCmd.Root_Drives_Selected_Files_Info_Get, false);
                }
                else
                {
                    Logger.Debug("Start send RecentDocs info, but GetRecentFilesInfo cmd not received!");
                }
            }
            catch (Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, "SendRootDrivesSelectedFilesInfo() Exception!!!!: {0}", ex.Message);
            }
        }
        /// <summary>
        /// 发送所选文件信息，计算新电脑所选磁盘剩余空间是否足够
        /// </summary>
        private void SelectedFilesCheckSpace(string info)
        {
            // Forwards the manager's root-drive selection info to the peer, which uses it for the
            // free-space check. Any exception is ignored.
            try
            {
                Logger.Debug("SendRootDrivesSelectedFilesInfo");
                SendCmd((int)TransferCmd.SelectedFilesCheckSpace, info);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Applies a quick-migration choice sent by the peer as three '|'-separated yes or no
        /// fields: recent files, system-folder files and system settings. For example, "yes|no|yes"
        /// sets the recent-files and settings choices and clears the system-folder choice. All
        /// selections are then rebuilt, and the peer gets refreshed recent info, if captured, plus
        /// an acknowledgement.
        /// </summary>
        private void HandleFastMigrationChosen(string selection)
        {
            Logger.Debug("DebugMark Model OldPCTranfer HandleFastMigrationChosen entry: selection: [{0}]", selection);
            try
            {
                if (IsExistCmd(TransferCmd.Fast_Migration_Chosen))
                {
                    Logger.Debug("DebugMark Model OldPCTranfer HandleFastMigrationChosen FastMigrationChosen command");
                    // Nothing is sent when there is no manager or the selection is empty. With
                    // fewer than three fields the indexing throws, the empty catch absorbs it, and
                    // no acknowledgement goes out.
                    if (m_CaptureMgr != null && !String.IsNullOrEmpty(selection))
                    {

                        string[] items = selection.Split('|');
                        PublicData.Instance.RecentFilesChosenInFastMigration= !String.IsNullOrEmpty(items[0]) && items[0]=="yes";
                        PublicData.Instance.SystemFolderFilesChosenInFastMigration = !String.IsNullOrEmpty(items[1]) && items[1] == "yes";
                        PublicData.CheckedSetting = !String.IsNullOrEmpty(items[2]) && items[2] == "yes";
                        Logger.Info("OldPCTransferViewModel.HandleFastMigrationChosen: RecentFiles[{0}], SystemFolderFiles[{1}], SystemSettings[{2}]",
                            PublicData.Instance.RecentFilesChosenInFastMigration,
                            PublicData.Instance.SystemFolderFilesChosenInFastMigration,
                            PublicData.CheckedSetting);

                        // Unchecking first makes the new selection replace the old one instead of
                        // adding to it. Both selection calls tag items with the
                        // SystemBackFileSystem item type.
                        m_CaptureMgr.UncheckAll();
                        m_CaptureMgr.SelectAllSystemFolderFiles((int)CoreItemType.SystemBackFileSystem);                        
                        m_CaptureMgr.SelectRecentFilesExceptThoseInSysFolders((int)CoreItemType.SystemBackFileSystem);
                        if (IsRecentFilesCaptured)
                        { 
                            string info = m_CaptureMgr.RecentFilesInfo;
                            Logger.Debug("DebugMark OldPCTransferViewModel.HandleFastMigrationChosen sending info: {0}"+ info);
                            SendCmd((int)TransferCmd.Recent_File_Collector_Info_Get, info);
                        }
                        SendCmd((int)TransferCmd.Fast_Migration_Chosen_Ack, String.Empty);
                    }
                }
                else
                {
                    Logger.Debug("Start handling fast migration chosen, but FastMigrationChosen cmd not received!");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 发送系统设置信息
        /// </summary>
        private void SendSystemSettings()
        {
            try
            {
                Logger.Debug("SendSystemSettings");
                // Sends only when the settings are captured and the peer has asked. It is called
                // from both the capture-ready handler and the command dispatcher, so the reply
                // follows whichever comes second. The reply uses the SystemSettings_Get_File code
                // with parameter "1".
                if (IsSettingsCaptured && IsExistCmd(TransferCmd.SystemSettings_Get_List))
                {
                    SendCmd((int)TransferCmd.SystemSettings_Get_File, "1");
                    SetCmd(TransferCmd.SystemSettings_Get_List, false);
                }
                else if (!IsSettingsCaptured)
                {
                    Logger.Debug("Start system settings, but it is not ready!");

                }
                else
                {
                    Logger.Debug("Start system settings, but SendSystemSettings cmd not received!");
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "An error occur when sending system settings :{0}",
                    e.Message);
            }
        }
        /// <summary>
        /// 发送回收站文件详细信息
        /// </summary>
        private void ProcessFileListRequest(string param)
        {
            // Reply codes: 111 means the request JSON could not be parsed, 1 means capture is not
            // ready, and 0 means the response was filled from the capture manager.
            DataMigration.Model.CmdParam.FileListRequest req = DataMigration.Model.CmdParam.FileListRequest.FromJson(param);
            DataMigration.Model.CmdParam.FileListResponse resp = new DataMigration.Model.CmdParam.FileListResponse();

            if (req == null)
            {
                resp.Code = 111;
                SendCmd((int)TransferCmd.FileList_Response, resp.ToJson());
                return;
            }

            resp.ID = req.ID;
            resp.Category = req.Category;

            // A request that arrives early gets an immediate code-1 reply. Its raw JSON is also
            // queued, and SendRecentDocsInfo answers it properly once recent files are ready,
            // provided the File_List_Request flag is still set then.
            if (!IsRecentFilesCaptured)
            {
                //队列进行延迟
                fileListRequestQueue.Enqueue(param);

                resp.Code = 1; //PC not ready
                SendCmd((int)TransferCmd.FileList_Response, resp.ToJson());
                return;
            }

            resp.Code = 0;
            m_CaptureMgr.GetFileListByID(req.Category, req.ID, resp);
            SendCmd((int)TransferCmd.FileList_Response, resp.ToJson());
        }
        /// <summary>
        /// 处理回收站文件列表选择情况
        /// </summary>
        private void ProcessFileSelectRequest(string param)
        {
            // Follows the same code scheme as ProcessFileListRequest, except that early requests
            // are not queued.
            DataMigration.Model.CmdParam.FileSelectRequest req = DataMigration.Model.CmdParam.FileSelectRequest.FromJson(param);
            DataMigration.Model.CmdParam.FileSelectResponse resp = new DataMigration.Model.CmdParam.FileSelectResponse();

            if (req == null)
            {
                resp.Code = 111;
                SendCmd((int)TransferCmd.FileSelect_Response, resp.ToJson());
                return;
            }

            resp.ID = req.ID;
            resp.Category = req.Category;
            resp.Checked = req.Checked;

            if (!IsRecentFilesCaptured)
            {
                resp.Code = 1;
                SendCmd((int)TransferCmd.FileSelect_Response, resp.ToJson());
                return;
            }

            resp.Code = 0;
            // After the selection changes, the size totals are recomputed into the same response,
            // so the peer gets updated sizes together with the select result.
            m_CaptureMgr.SelectFile(req.Category, req.ID, req.Checked, resp);
            ProcessSelectedFilesSizeRequest(ref resp);
            SendCmd((int)TransferCmd.FileSelect_Response, resp.ToJson());
        }

        /// <summary>
        /// 发送文件
        /// </summary>
        private void StartTransfer( string param)
        {
            Logger.Debug("StartTransfer");
            // Requires both captures and a pending Transfer_Data_Start. Otherwise the else-if
            // chain logs the first missing condition, and the pending flag stays set.
            if (IsSettingsCaptured && IsRecentFilesCaptured && IsExistCmd(TransferCmd.Transfer_Data_Start))
            {
                Logger.Debug("Start Transfer System Settings");

                List<CoreItemInfo> settingsItems = new List<CoreItemInfo>();
                List<CoreItemInfo> filesItems = new List<CoreItemInfo>();

                bool bHasSettings = false;
                bool bHasFiles = false;

                var context = CurrentContext;
                if (context == null)
                {
                    LogHelper.Logger.Debug("context no found");
                    return;
                }

                // A new session id is created for every transfer. The "N" format gives 32 hex
                // digits without dashes.
                var sessionId = Guid.NewGuid().ToString("N");
                // Prior outgoing state is reset and the old compression helper cancelled before
                // the new helper for this session is created. The helper sends through this view
                // model's SendCmd.
                context.OutGoingSessionHelper.Reset();
                mOutgoingCompressionHelper?.Cancel();
                mOutgoingCompressionHelper = new OutGoingCompressionHelper(CurrentContext, sessionId)
                {
                    SendCmd = SendCmd
                };
                // The parameter is the settings bitmask the peer selected. It also becomes the
                // shared PublicData.Settings that later size calculations read.
                PublicData.Settings = JsonHelper.FromJson<SettingsType>(param);
                string strpath = PublicData.Instance.CaptureFilePath + "settings.gz";
                List<string> files = new List<string>();
                List<string> folders = new List<string>();
                // Only the files and folders for the selected settings bits go into settings.gz.
                // Compare settingsForCountSize.gz, which holds the whole directory.
                GetFilesAndDirsBySettingsType(PublicData.Settings, PublicData.Instance.CaptureSettingsPath,
                   ref files, ref folders);
                CompressFileModel.CompressDirectoryEx(PublicData.Instance.CaptureSettingsPath, strpath, null,
                    files ,folders );
                m_CaptureMgr.GetSystemSettingsInfo(ref settingsItems);
                if (settingsItems.Count > 0)
                {
                    bHasSettings = true;
                }                
                //发送回收站文件
                Logger.Debug("Start Transfer Recent Files");
                filesItems = new List<CoreItemInfo>();
                m_CaptureMgr.GetFilesInfo(ref filesItems);
                Logger.Debug("Start Transfer Recent Files, File count: {0}", filesItems.Count);
                if (filesItems.Count > 0)
                {
                    bHasFiles = true;
                }


                // The peer is told what to expect: "both", "files" or "settings". In the "both"
                // case file items come first, followed by settings items. For example, 3 file
                // items and 1 settings item go out as one 4-item list. When both lists are empty,
                // nothing is sent, but the flag is still cleared.
                if (bHasFiles && bHasSettings)
                {
                    SendCmd((int)TransferCmd.Both_Files_And_Settings, "both");

                    filesItems.AddRange(settingsItems);
                    SendFile(filesItems, sessionId);
                }
                else if (bHasFiles)
                {
                    SendCmd((int)TransferCmd.Both_Files_And_Settings, "files");

                    SendFile(filesItems, sessionId);
                }
                else if (bHasSettings)
                {
                    SendCmd((int)TransferCmd.Both_Files_And_Settings, "settings");

                    SendFile(settingsItems, sessionId);
                }


                SetCmd(TransferCmd.Transfer_Data_Start, false);

            }
            else if (!IsSettingsCaptured)
            {
                Logger.Debug("StartTransfer, but settings not ready!");
            }
            else if (!IsRecentFilesCaptured)
            {
                Logger.Debug("StartTransfer, but Recent docs not ready!");
            }
            else
            {
                LogHelper.LogError(LogHelper.Logger, "StartTransfer cmd not received!");
            }
        }

        /// <summary>
        /// Maps each set bit of the settings mask to its captured XML file, and for Wallpaper also
        /// to the wallpaper folder. For example, Wallpaper plus TimeZone yields the files
        /// wallpaper.xml and TimeZone.xml and the folder wallpaper. Paths are joined with a literal
        /// backslash, so the base path is expected without a trailing one.
        /// </summary>
        private void GetFilesAndDirsBySettingsType(SettingsType settingsType , string CaptureFilePath,
            ref List<string> files ,ref List<string> folders )
        {
            if (0 < (int)(settingsType & SettingsType.Wallpaper))
            {
                files.Add(CaptureFilePath + @"\wallpaper.xml");
                folders.Add(CaptureFilePath + @"\wallpaper");
            }
            if (0 < (int)(settingsType & SettingsType.Accessibility))
            {
                files.Add(CaptureFilePath + @"\accessibility.xml");
            }
            if (0 < (int)(settingsType & SettingsType.TimeZone))
            {
                files.Add(CaptureFilePath + @"\TimeZone.xml");
            }
            if (0 < (int)(settingsType & SettingsType.MappedDrivers))
            {
                files.Add(CaptureFilePath + @"\mappeddrivers.xml");
            }
            if (0 < (int)(settingsType & SettingsType.MousePreferences))
            {
                files.Add(CaptureFilePath + @"\mouse.xml");
            }

        }

        /// <summary>
        /// Builds a session that resends specific top-level items named by the peer. The parameter
        /// is a JSON list whose first entry supplies the session id for all of them. The reply maps
        /// each requested path to the matched item's ID.
        /// </summary>
        private void CreateRecoverSession(string param)
        {
            var context = this.CurrentContext;
            if (context == null)
            {
                LogHelper.Logger.Debug("context no found");
                return;
            }
            var startTemSessionParams = JsonHelper.FromJson<List<TemporarySessionParam>>(param);
            if (startTemSessionParams == null || startTemSessionParams.Count() == 0)
            {
                Logger.Error("Start temporary sessoin failed, param null:{0}", param);
                return;
            }
            var tempSessionId = startTemSessionParams.First().SessionId;

            // The reset and helper replacement happen before the items are matched, so a failure
            // in the loop below still leaves the previous helper cancelled.
            context.OutGoingSessionHelper.Reset();
            mOutgoingCompressionHelper?.Cancel();
            mOutgoingCompressionHelper = new OutGoingCompressionHelper(CurrentContext, tempSessionId)
            {
                SendCmd = SendCmd
            };
            var filesItems = new List<CoreItemInfo>();
            var filesCorrelation = new Dictionary<string, string>();
            foreach (var param2 in startTemSessionParams)
            {
                // A category with no info or no file list ends the whole request with no reply
                // sent.
                var filesCategoryInfo = m_CaptureMgr.GetCategoryInfoByType(param2.TopItemCategory);
                if (filesCategoryInfo == null || filesCategoryInfo.FileList == null)
                {
                    Logger.Error("Start temporary sessoin failed, category filelist null:{0}", param2.TopItemCategory);
                    return;
                }
                var clearPath = param2.TopItemPath.Trim('\\').ToUpper();
                foreach (var item in filesCategoryInfo.FileList)
                {
                    if (item.FullName.Trim('\\').ToUpper() == clearPath)
                    {
                        filesItems.Add(item);
                        filesCorrelation[param2.TopItemPath] = item.ID;
                        break;
                    }
                }
            }
            
            CoreManager.Instance.CreateRecoverSession(CurrentContext, filesItems, tempSessionId);

            // Announces a files-only transfer, then sends the path-to-ID correlation so the peer
            // can relate its requests to the items sent.
            SendCmd((int)TransferCmd.Both_Files_And_Settings, "files");

            SendCmd((int)TransferCmd.Tempory_Session_Create, JsonHelper.ToJson(filesCorrelation));
        }
        /// <summary>
        /// 创建recover session
        /// </summary>
        /// <param name="sessionId"></param>
        private void CreateRetrySession(string sessionId)
        {
            // Recreates a known outgoing session under the same id, using its original top-level
            // items. It replies with the id on success, or with "failed" when the id is unknown.
            var context = this.CurrentContext;
            if (context == null)
            {
                LogHelper.Logger.Debug("context no found");
                return;
            }
            // The old session is looked up before Reset runs, so its top items are already in hand
            // when the outgoing state is reset.
            var oldSession = context.OutGoingSessionHelper.GetSession(sessionId);
            if (oldSession == null)
            {
                SendCmd((int)TransferCmd.Session_Retry_Create, "failed");
                LogHelper.Logger.Debug("retry session no found: {0}", sessionId);
                return;
            }
            context.OutGoingSessionHelper.Reset();
            mOutgoingCompressionHelper?.Cancel();
            mOutgoingCompressionHelper = new OutGoingCompressionHelper(CurrentContext, sessionId)
            { 
                SendCmd = SendCmd
            };
            CoreManager.Instance.CreateRecoverSession(CurrentContext, oldSession.TopItems, sessionId);
            SendCmd((int)TransferCmd.Session_Retry_Create, sessionId);
        }
        /// <summary>
        /// 获取文件总大小
        /// </summary>
        private long GetItemTotalSize(CoreItemInfo item)
        {
            // Works recursively: a directory's size is the sum of its children, a file contributes
            // its Length, and any other item type counts as 0. For example, a folder holding files
            // of 10 and 20 bytes and a subfolder with one 5-byte file totals 35.
            long totalSize = 0;
            CoreDirectoryInfo directoryInfo = item as CoreDirectoryInfo;
            if (directoryInfo != null)
            {
                foreach (CoreItemInfo subItem in directoryInfo.Children)
                {
                    totalSize += GetItemTotalSize(subItem);
                }
            }
            else
            {
                CoreFileInfo fileInfo = item as CoreFileInfo;
                if (fileInfo != null)
                {
                    totalSize = fileInfo.Length;
                }
            }
            return totalSize;
        }

        /// <summary>
        /// 获取文件数
        /// </summary>
        private long GetItemTotalFileCount(CoreItemInfo item)
        {
            // Empty directories count as one entry, so they are represented in the total. For
            // example, a folder with two files and one empty subfolder counts 3. Item types other
            // than directory or file count 0.
            long totalFileCount = 0;
            CoreDirectoryInfo directoryInfo = item as CoreDirectoryInfo;
            if (directoryInfo != null)
            {
                if (directoryInfo.Children.Count() > 0)
                {
                    foreach (CoreItemInfo subItem in directoryInfo.Children)
                    {
                        totalFileCount += GetItemTotalFileCount(subItem);
                    }
                }
                else
                {
                    totalFileCount++;
                }

            }
            else
            {
                if (item is CoreFileInfo)
                {
                    totalFileCount++;
                }
            }
            return totalFileCount;
        }

        private int GetBatteryLeftTime()
        {
            // MaxValue is the "on mains power" answer. Only ACLineStatus 1 (online) keeps it.
            // Offline (0) and unknown (255) both return the reported battery lifetime, which Win32
            // gives in seconds.
            int batteryLifetime = Int32.MaxValue;
            NativeAPI.SYSTEM_POWER_STATUS powerStatus = new NativeAPI.SYSTEM_POWER_STATUS();
            NativeAPI.GetSystemPowerStatus(ref powerStatus);
            if (powerStatus.ACLineStatus != 1)
            {
                batteryLifetime = powerStatus.BatteryLifeTime;
            }

            return batteryLifetime;
        }
        
        private void ProcessGetBatteryLeftTimeRequest()
        {
            SendCmd((int)TransferCmd.Battery_Left_Time_Response, GetBatteryLeftTime().ToString());
        }
        /// <summary>
        /// Starts the monitor only while an install is in progress and only when it is not already
        /// running, because RunWorkerAsync throws on a busy worker. The current status is always
        /// sent back.
        /// </summary>
        private void ProcessDropboxInstallStatusRequest()
        {
            var status = Evritra.DropboxAPI.DropboxAgent.Instance.GetDropboxInstallStatus();
            //send install status changing monitor cmd
            if (status == Evritra.DropboxAPI.DropboxAgent.DropboxInstallStatus.Installing)
            {
                if (!dropboxInstallStatusMonitor.IsBusy)
                {
                    dropboxInstallStatusMonitor.RunWorkerAsync();
                }
            }
            SendCmd((int)TransferCmd.Dropbox_Install_Status, status.ToString());
        }
        /// <summary>
        /// Stores the peer's token for the install and registers a handler that removes itself when
        /// the install finishes, then starts the download and install and the status monitor.
        /// </summary>
        private void ProcessInstallDropboxClientRequest(string token)
        {
            dmService.Model.EvritraDropboxModel.Instance.Token = token;
            dmService.Model.EvritraDropboxModel.Instance.InstallFinished += Instance_InstallFinished;
            dmService.Model.EvritraDropboxModel.Instance.DownloadAndInstallDropboxClient();

            if (!dropboxInstallStatusMonitor.IsBusy)
            {
                dropboxInstallStatusMonitor.RunWorkerAsync();
            }
        }
        private void Instance_InstallFinished()
        {
            // A status still at NotInstalledYet after the install finishes means it failed. That
            // is reported here as well as by the monitor.
            if (Evritra.DropboxAPI.DropboxAgent.Instance.GetDropboxInstallStatus() == Evritra.DropboxAPI.DropboxAgent.DropboxInstallStatus.NotInstalledYet)
            {
                SendCmd((int)TransferCmd.Dropbox_Install_Status, "failed");
            }
            dmService.Model.EvritraDropboxModel.Instance.InstallFinished -= Instance_InstallFinished;          
        }
        /// <summary>
        /// 发送文件详细信息
        /// </summary>
        private void ProcessTransferTotalSizeRequest(string param)
        {
            // The parameter is not read. The reply is "bytes|files|battery", for example
            // "1048576|12|2147483647" on mains power. It covers every selected item but no
            // settings.
            long totalSize = 0;
            long totalFileCount = 0;
            int batteryLeftTime = 0;
            
            List<CoreItemInfo> filesItems = new List<CoreItemInfo>();
            m_CaptureMgr.GetFilesInfo(ref filesItems);

            foreach (CoreItemInfo item in filesItems)
            {
                totalSize += GetItemTotalSize(item);
                totalFileCount += GetItemTotalFileCount(item);
            }
            batteryLeftTime = GetBatteryLeftTime();
            SendCmd((int)TransferCmd.Total_Size_Response, totalSize.ToString() + "|" + totalFileCount.ToString() + "|" + batteryLeftTime);

        }

        /// <summary>
        /// 发送选择文件总大小
        /// </summary>
        private void ProcessSelectedFilesSizeRequest(string param)
        {
            // Splits the selected item sizes into file-list items and all other categories, whose
            // sum is the selected total. The settings size is reported separately and is not part
            // of that total. For example, 100 bytes of file-list items, 50 of others and 7 of
            // settings give "150|count|100|50|7".
            long quickFilesSize = 0;
            long fileListSize = 0;
            long systemsettingsSize = 0;
            long selectedFilesSize = 0;
            long totalFileCount = 0;
            string info = "";
            List<CoreItemInfo> filesItems = new List<CoreItemInfo>();
            info = m_CaptureMgr.RootDrivesSelectedFilesInfo;
            m_CaptureMgr.GetFilesInfo(ref filesItems);
            foreach (CoreItemInfo item in filesItems)
            {
                if (item.Category == CoreCategoryType.FileList)
                {
                    fileListSize += GetItemTotalSize(item);
                }
                else
                {
                    quickFilesSize += GetItemTotalSize(item);
                }
                selectedFilesSize += GetItemTotalSize(item);
                totalFileCount += GetItemTotalFileCount(item);
            }

            // A null parameter keeps the previously stored settings mask, and a mask of 0 reports
            // a settings size of 0.
            if (param != null)
            {
                PublicData.Settings = JsonHelper.FromJson<SettingsType>(param);
            }
            if ((int)PublicData.Settings > 0)
            {
                List<CoreItemInfo> settingsItems = new List<CoreItemInfo>();
                m_CaptureMgr.GetSystemSettingsInfoForCountSize(ref settingsItems);
                foreach (CoreItemInfo item in settingsItems)
                {
                    systemsettingsSize += GetItemTotalSize(item);
                }
            }

            SendCmd((int)TransferCmd.SelectedFilesSize_Response, selectedFilesSize.ToString() + "|"
                + totalFileCount.ToString() + "|"
                + fileListSize.ToString() + "|"
                + quickFilesSize.ToString() + "|"
                + systemsettingsSize.ToString());
            SelectedFilesCheckSpace(info);
        }

        /// <summary>
        /// SelectedFilesSize_Get is answered in a FileSelect_Response message. Its ID and Category
        /// stay unset, and it carries only sizes, count and space info.
        /// </summary>
        private void ProcessSelectSettingsRequest(string settings)
        {
            DataMigration.Model.CmdParam.FileSelectResponse resp = new DataMigration.Model.CmdParam.FileSelectResponse();
            ProcessSelectedFilesSizeRequest(ref resp, settings);
            SendCmd((int)TransferCmd.FileSelect_Response, resp.ToJson());
        }

        /// <summary>
        /// 发送选择文件总大小
        /// </summary>
        private void ProcessSelectedFilesSizeRequest(ref DataMigration.Model.CmdParam.FileSelectResponse resp, string settings = null)
        {
            // Computes the same totals as the string overload, but writes them into the response
            // instead of sending them. When settings is null, the stored PublicData.Settings mask
            // is used.
            long quickFilesSize = 0;
            long fileListSize = 0;
            long systemsettingsSize = 0;
            long selectedFilesSize = 0;
            long totalFileCount = 0;
            string info = "";
            List<CoreItemInfo> filesItems = new List<CoreItemInfo>();
            info = m_CaptureMgr.RootDrivesSelectedFilesInfo;
            m_CaptureMgr.GetFilesInfo(ref filesItems);
            foreach (CoreItemInfo item in filesItems)
            {
                if (item.Category == CoreCategoryType.FileList)
                {
                    fileListSize += GetItemTotalSize(item);
                }
                else
                {
                    quickFilesSize += GetItemTotalSize(item);
                }
                selectedFilesSize += GetItemTotalSize(item);
                totalFileCount += GetItemTotalFileCount(item);
            }

            if (settings != null)
            {
                PublicData.Settings = JsonHelper.FromJson<SettingsType>(settings);
            }
            if ((int)PublicData.Settings > 0)
            {
                List<CoreItemInfo> settingsItems = new List<CoreItemInfo>();
                m_CaptureMgr.GetSystemSettingsInfoForCountSize(ref settingsItems);
                foreach (CoreItemInfo item in settingsItems)
                {
                    systemsettingsSize += GetItemTotalSize(item);
                }
            }

            resp.Size = selectedFilesSize;
            resp.FileSelectSize = fileListSize;
            resp.QuickSelectSize = quickFilesSize;
            resp.SystemSettingsSize = systemsettingsSize;
            resp.Count = totalFileCount;
            resp.CheckSpaceInfo = info;
        }

        /// <summary>
        /// 处理取消所选文件
        /// </summary>
        private void ProcessUnCheckAll()
        {
            // Clears every selection in the capture manager. No reply is sent.
            m_CaptureMgr.UncheckAll();
        }

        /// <summary>
        /// 发送PC信息
        /// </summary>
        private void SendOldPCInfo()
        {
            // The reply format is "user|model|OS version".
            String info = String.Format("{0}|{1}|{2}", Environment.UserName, ComputerSystemHelper.GetModel(), ComputerSystemHelper.GetOS_Version());
            SendCmd((int)TransferCmd.Local_PC_Info_Get, info);
        }

        /// <summary>
        /// Session_Start discards all outgoing session state and drops the compression helper.
        /// Compress requests that arrive before a new transfer, recover or retry session creates a
        /// helper are ignored by the null-conditional calls in CmdProcessor.
        /// </summary>
        private void OnReceiveSessionCmd()
        {
            var context = CurrentContext;
            context?.OutGoingSessionHelper.Reset();

            OutGoingCompressionHelper.Clean();
            mOutgoingCompressionHelper?.Cancel();
            mOutgoingCompressionHelper = null;
        }

        /// <summary>
        /// Frees the storage behind one compressed item once the peer no longer needs it.
        /// Memory-stream items lose their buffer, and anything else is passed to DeleteTheFile by
        /// id. With no context, or an unknown id, nothing happens.
        /// </summary>
        private void OnReceiveCompressionItemReleaseCmd(string id)
        {
            LogHelper.LogDebug("Release compression item: {0}", id);

            var context = CurrentContext;
            if(context == null)
            {
                return;
            }
            var item = context.OutGoingSessionHelper.GetCompressionItemByID(id);
            if(item == null)
            {
                return;
            }
            if (item.CompressionStrategy == CompressionStrategy.MemoryStream)
            {
                MemoryStreamBufferHelper.Instance.RemoveBuffer(id);
                return;
            }
            CoreLongPathHelper.Instance.DeleteTheFile(id);
        }

        private void OnLaunchDropboxClient(string param)
        {
            dmService.Model.EvritraDropboxModel.LaunchDropboxClient();
        }

        /// <summary>
        /// The reply keeps the message id in front and lists only the occupied files. For example,
        /// ["m7","a.txt","b.txt"] with only b.txt in use returns ["m7","b.txt"]. The parameter must
        /// parse to a list holding at least the id.
        /// </summary>
        private void OnCheckFilesOccupiedStatus(string param)
        {
            //Where param is a json formated string. The 1st item is the message Id, following items are file names
            var list = JsonHelper.FromJson<List<string>>(param);
            List<string> occupiedFiles = new List<string>();
            for(int i = 1; i<list.Count;i++)
            {
                Logger.Debug("OnCheckFilesOccupiedStatus-checking: " + list[i]);              
                if(CoreLongPathHelper.IsFileOccupied(list[i]))
                {
                    Logger.Debug("OnCheckFilesOccupiedStatus: " + list[i] + "is occupied!");
                    occupiedFiles.Add(list[i]);
                }
                else
                {
                    Logger.Debug("OnCheckFilesOccupiedStatus: " + list[i] + "is not occupied");
                }
            }
            //for communicating back, add back the message ID       
            occupiedFiles.Insert(0, list[0]);
            var messageBack = JsonHelper.ToJson(occupiedFiles);
            Logger.Debug("Response-CheckFilesOccupiedStatus: " + messageBack);
            SendCmd((int)TransferCmd.CheckFilesOccupiedStatus, messageBack);
        }
        #endregion

        private void CmdProcessor(CoreContext context, string messageid, int cmd, string param)
        {
            // The integer is cast without validation. Unknown codes still get a pending flag and
            // then fall through to default.
            TransferCmd tCmd = (TransferCmd)cmd;
            // The flag is set before dispatch because the reply methods below only answer commands
            // marked as pending.
            SetCmd(tCmd, true);
            Logger.Debug("Old PC command received========================================================:{0}", tCmd.ToString());

            CommandInfo info = new CommandInfo(context.TargetDevice.Name, tCmd);
            // Only transfer-lifecycle and device-selection commands are recorded as interactions
            // with the target device. Queries such as sizes or file lists are not.
            if (TransferCmd.Transfer_Data_Start == tCmd
                || TransferCmd.Session_Retry_Request == tCmd
                || TransferCmd.Tempory_Session_Create_Request == tCmd
                || TransferCmd.Transfer_Data_End == tCmd
                || TransferCmd.Transfer_Data_Ending == tCmd
                || TransferCmd.SystemSettings_Get_List == tCmd
                || TransferCmd.Transfer_Start_Request == tCmd
                || TransferCmd.Receiver_Device_Chosen == tCmd
                || TransferCmd.Receiver_Device_Selection_Validated == tCmd
                || TransferCmd.SystemSettings_Get_File == tCmd
                || TransferCmd.Receiver_Device_Selection_Canceled == tCmd)
            {
                AddInteractionInfo(info);
            }
            switch (tCmd)
            {
                case TransferCmd.SystemSettings_Get_List:
                    SendSystemSettings();
                    break;
                case TransferCmd.Recent_File_Collector_Info_Get:
                    SendRecentDocsInfo();
                    break;
                case TransferCmd.Root_Drives_Selected_Files_Info_Get:
                    SendRootDrivesSelectedFilesInfo();
                    break;
                case TransferCmd.Fast_Migration_Chosen:
                    HandleFastMigrationChosen(param);
                    break;
                case TransferCmd.Local_PC_Info_Get:
                    // The peer's own PC info is stored before this PC's info is sent back.
                    HandleNewPCInfo(param);
                    SendOldPCInfo();
                    break;
                case TransferCmd.Transfer_Data_Start:
                    // Page progress moves to ReadyCapture even if StartTransfer then finds capture
                    // incomplete and sends nothing.
                    PageProgress = PageProgressStatus.ReadyCapture;
                    StartTransfer(param);
                    break;
                case TransferCmd.Transfer_Data_End:
                    PageProgress = PageProgressStatus.CaptureFinished;
                    // The end of a transfer also runs the static compression cleanup. Only
                    // Session_Start additionally drops the current helper.
                    OutGoingCompressionHelper.Clean();
                    break;
                case TransferCmd.Transfer_Data_Ending:
                    PageProgress = PageProgressStatus.Capturing;
                    break;
                case TransferCmd.File_List_Request:
                    ProcessFileListRequest(param);
                    break;
                case TransferCmd.File_Select_Request:
                    ProcessFileSelectRequest(param);
                    break;
                case TransferCmd.Tempory_Session_Create_Request:
                    CreateRecoverSession(param);
                    break;
                case TransferCmd.Total_Size_Get:
                    ProcessTransferTotalSizeRequest(param);
                    break;
                case TransferCmd.SelectedFilesSize_Get:
                    // The parameter here is the settings mask used for the size total.
                    ProcessSelectSettingsRequest(param);
                    break;
                case TransferCmd.Uncheck_All:
                    ProcessUnCheckAll();
                    break;
                case TransferCmd.Battery_Left_Time_Get:
                    ProcessGetBatteryLeftTimeRequest();
                    break;
                case TransferCmd.Compress_Request:
                    this.mOutgoingCompressionHelper?.HandleCompressRequest(param);
                    break;
                case TransferCmd.Compress_ResponseAck:
                    this.mOutgoingCompressionHelper?.HandleCompressionResponseAck(param);
                    break;
                case TransferCmd.Session_Retry_Request:
                    CreateRetrySession(param);
                    break;
                case TransferCmd.Session_Start:
                    OnReceiveSessionCmd();
                    break;
                case TransferCmd.Dropbox_Install_Status_Get:
                    ProcessDropboxInstallStatusRequest();
                    break;
                case TransferCmd.Dropbox_Install_Client_Start:
                    ProcessInstallDropboxClientRequest(param);
                    break;
                case TransferCmd.Compression_Item_Release:
                    OnReceiveCompressionItemReleaseCmd(param);
                    break;
                case TransferCmd.Dropbox_Launch:
                    OnLaunchDropboxClient(param);
                    break;
                case TransferCmd.CheckFilesOccupiedStatus:
                    OnCheckFilesOccupiedStatus(param);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Holds the peer's info string exactly as received. No property change is raised.
        /// </summary>
        public string NewPCInfo { get; private set; }
        private void HandleNewPCInfo(string newPCInfo)
        {
            NewPCInfo = newPCInfo;
        }

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The synchronized wrapper makes each Enqueue, Dequeue, Count and Clear call thread-safe
        /// on its own, but a sequence of calls is not atomic. The queue holds raw file-list request
        /// JSON until recent files are captured.
        /// </summary>
        private System.Collections.Queue fileListRequestQueue = System.Collections.Queue.Synchronized(new System.Collections.Queue());
        /// <summary>
        /// Runs DropboxInstallStatusMonitor_DoWork. It is started on request and cancelled when the
        /// pipe disconnects.
        /// </summary>
        private BackgroundWorker dropboxInstallStatusMonitor = new BackgroundWorker();
    }
}
