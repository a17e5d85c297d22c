/*
 * Runs as a Windows service that hosts a named-pipe command server and turns each incoming pipe
 * message into calls on page singletons, view models, update helpers and metric reporting. Start
 * wires the pipe events, opens the server and then runs Init, which resets the data folders under
 * common application data, preloads components and starts a recurring update check. Before a
 * client is accepted, the signature of its process image is checked; its messages then reach
 * NamedPipeServerPort_callbackToService, which dispatches on the message type. A client disconnect
 * resets the migration pages, a failed pipe creation ends the process, and OnStop tears down view
 * models and the pipe.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using DataMigration.OSSettings;
using MigrationPipe;
using DataMigration;
using DataMigration.Model;
using DMigration.NamedPipeProtocol;
using DataMigration.Utilities;
using DataMigration.Utilities.Helper;
using DataMigration.Utilities.Helper.QualityStatistics;
using DataMigration.ViewModel;
using MigrationTool.Discovery.Discovery;
using MigrationTool.Transfer.Core;
using MigrationTool.Transfer.Helper;
using MigrationTool.Transfer.Services;
using Newtonsoft.Json;
using NLog;
using dmService.helper;
using dmService.Model;
using dmService.Pages;
using dmService.Pages.New;
using dmService.Pages.Old;
using dmService.Update;
using Environment = System.Environment;
using Evritra.CertificateValidation;

namespace dmService
{
    /// <summary>
    /// Service entry object: the pipe server it creates is kept in a static field, so the handlers
    /// and helpers below all share one server per process.
    /// </summary>
    public class ServiceMain : ServiceBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared pipe server, created in Start and used to answer clients (user name, PC info) and
        /// stopped in OnStop; it stays null until Start has run.
        /// </summary>
        public static CommandPipeServer namedPipeServerPort;
        /// <summary>
        /// Period of the background update check, turned into milliseconds in the constructor.
        /// </summary>
        private const int updateCheckIntervalInHours = 48;
        /// <summary>
        /// Created once in the constructor but only started at the end of Init, after an immediate
        /// first update check.
        /// </summary>
        private readonly System.Timers.Timer updateCheckTimer;
        /// <summary>
        /// Only released in Dispose; nothing here adds to it.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Wraps the file-signature test used to decide whether a connecting client process may
        /// talk to the service.
        /// </summary>
        public class SignatureVerification
        {
            /// <summary>
            /// Returns true only when the path is non-empty and FileValidator.GetTrustStatus
            /// reports PASS for it; an empty or null path, and every other status, gives false.
            /// </summary>
            public static bool IsEvritraSignature(string filePath)
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    return false;
                }
                if (FileValidator.GetTrustStatus(filePath) != TrustStatus.PASS)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// Builds the timer but does not start it. The interval is 48 * 3600 * 1000 = 172,800,000
        /// ms, which still fits in an int before being widened to double, and System.Timers.Timer
        /// repeats by default, so Elapsed fires every two days once started.
        /// </summary>
        public ServiceMain()
        {
            InitializeComponent();

            double interval = updateCheckIntervalInHours * 3600 * 1000;
            updateCheckTimer = new System.Timers.Timer(interval);
        }

        /// <summary>
        /// The service control manager calls this on service start; all work is done in Start so it
        /// can also be reached from a pipe message.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Start();
        }

        /// <summary>
        /// Logs any exception that escapes to the AppDomain; it does not stop the runtime from
        /// ending the process.
        /// </summary>
        protected void APP_Domain_UnHandledException(object sender, UnhandledExceptionEventArgs args)
        {
            LogHelper.LogError((Exception)args.ExceptionObject, "AppDomain.UnhandledException catch exception!!!!");           
        }

        /// <summary>
        /// Clears the view models before stopping the pipe, so no further client command can arrive
        /// while they are being torn down.
        /// </summary>
        protected override void OnStop()
        {
            ViewModelLocator.Cleanup();
            namedPipeServerPort.Stop();
        }

        /// <summary>
        /// Raised by the pipe server before a client connection is accepted. The client's process
        /// id is resolved to its executable path, and that file's signature decides
        /// IsConnectionAllowed. When the id is 0 the flag is not touched, so whatever value the
        /// server already set stands.
        /// </summary>
        public void NamedPipeServerPort_VerifyClientConnection(NamedPipeConnection<CommandMessage, CommandMessage> connection)
        {
            LogHelper.Logger.Error("NamedPipeServerPort_VerifyClientConnection entered");
            uint nprocID = connection.ClientProcessId;
            if (nprocID != 0)
            {
                string proFilePath = ProcessHelper.getFullNameByPid(nprocID);
                LogHelper.Logger.Error("proFilePath = {0};  nprocID = {1}", proFilePath, nprocID);

                connection.IsConnectionAllowed = SignatureVerification.IsEvritraSignature(proFilePath);
                LogHelper.Logger.Error(" connection.IsConnectionAllowed = {0}", connection.IsConnectionAllowed);
            }
        }

        /// <summary>
        /// Registers the unhandled-exception logger first so failures in the steps after it are
        /// logged. Adding the scheduled task is best effort: any exception is logged and startup
        /// continues.
        /// </summary>
        public void Start()
        {
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(this.APP_Domain_UnHandledException);

            try
            {
                SchtasksHelper schTasksHelper = new SchtasksHelper();
                schTasksHelper.AddSchtask();
            }
            catch (System.Exception ex)
            {
                LogHelper.LogError(LogHelper.Logger, ex, "Create Schtask Exception:\r\n" + ex.Message);
            }        

            // Creates the server under a fixed pipe name; all four handlers are attached before
            // Start so no connect, message, disconnect or creation-result event is missed.
            namedPipeServerPort = new CommandPipeServer("evritra.dmigration");

            namedPipeServerPort.OnReceiveMessage += NamedPipeServerPort_callbackToService;
            namedPipeServerPort.OnClientDisconnect += NamedPipeServerPort_OnClientDisconnect;
            namedPipeServerPort.OnClientPreConnect += NamedPipeServerPort_VerifyClientConnection;
            namedPipeServerPort.OnStartingServerStatus += NamedPipeServerPort_OnCreatePipeResult;

            // Creation failure is reported through OnStartingServerStatus, whose handler exits the
            // process, so Init only matters when the pipe came up.
            namedPipeServerPort.Start();

            Init();
        }

        /// <summary>
        /// Raises the global disconnect event first so other listeners learn of the loss before the
        /// pages and view models are reset.
        /// </summary>
        private void NamedPipeServerPort_OnClientDisconnect()
        {
            Logger.Trace("NamedPipeServerPort_OnClientDisconnect entered");
            GlobalEvents.Instance.FirePipeDisconnectedEvent();
            OnPipeDisconnect();
        }

        /// <summary>
        /// A pipe that cannot be created leaves the service with no way to receive commands, so it
        /// stops the update timer and ends the process with exit code -1. Environment.Exit does not
        /// go through OnStop.
        /// </summary>
        private void NamedPipeServerPort_OnCreatePipeResult(bool success)
        {
            if (!success)
            {
                Logger.Error("failed to create pipe in server side");
                if (updateCheckTimer != null)
                {
                    updateCheckTimer.Stop();
                    updateCheckTimer.Close();
                }
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Returns the new-PC discovery and transfer pages to their start state, disconnects,
        /// cancels any download, stops the old-PC transfer and forgets the reachable peer IP list;
        /// the commands are executed with a null parameter.
        /// </summary>
        private void OnPipeDisconnect()
        {
            Page_NewPCDiscovery.Instance.Reset();
            Page_NewPCTransfer.Instance.Reset();
            ViewModelLocator.NewPCTransferEx.DisconnectCommand.Execute(null);
            ViewModelLocator.NewPCTransferEx.CancelDownloadCommand.Execute(null);
            ViewModelLocator.OldPCTransfer.StopCommand.Execute(null);
            LANDiscovery.Instance.PeerIpListInfo = null;
        }

        /// <summary>
        /// Central dispatcher for pipe messages: the int type is cast to TransDataType and each
        /// case forwards the payload, usually as args.ToString(), to a page singleton, view model
        /// or helper. Unknown types fall to default and are ignored.
        /// </summary>
        private void NamedPipeServerPort_callbackToService(int type, object args)
        {
            // Payloads of the two key messages and the OAuth message are masked in the debug log;
            // every other payload is logged as text.
            var isSecretArgs = (TransDataType)type == TransDataType.DATA_TRANSFER_KEY
                || (TransDataType)type == TransDataType.DATA_DISCOVERY_KEY
                || (TransDataType)type == TransDataType.SAVE_OAUTH_INFO;
            var argsForLog = isSecretArgs ? "******" : args.ToString();
            Logger.Debug("maService received pipe command; type: {0}, args:{1}", (TransDataType)type, argsForLog);
            switch ((TransDataType)type)
            {
                // Payload form is name|key:value|key:value. With "evt|ErrorType:QUJD|x:1" the
                // event name is "evt"; ErrorType is Base64-decoded when
                // TryConvertBase64StringToString succeeds, else kept raw, and x maps to "1".
                // Segments that do not split into exactly two parts on ':' are skipped, so a value
                // containing ':' is lost. A repeated key makes Dictionary.Add throw. Without any
                // '|' nothing is reported.
                case TransDataType.ACTION_REPORT:
                    {
                        var paraStrValue = new Dictionary<string, string>();

                        var str = args.ToString();
                        if (str.Contains("|"))
                        {
                            var splitStr = str.Split('|');
                            var requestParanme = splitStr[0];
                            for (int i = 1; i < splitStr.Length; i++)
                            {
                                var strTmp = splitStr[i].Split(':');
                                if (strTmp.Length == 2)
                                {
                                    if (strTmp[0] == MetricCollection.KeyName.ErrorType.ToString())
                                    {
                                        string errorTypeStr = null;
                                        if (MetricCollection.Instance.TryConvertBase64StringToString(strTmp[1], out errorTypeStr))
                                        {
                                            paraStrValue.Add(strTmp[0], errorTypeStr);
                                        }
                                        else 
                                        {
                                            paraStrValue.Add(strTmp[0], strTmp[1]);
                                        }
                                    }
                                    else 
                                    {
                                        paraStrValue.Add(strTmp[0], strTmp[1]);
                                    }                                    
                                }
                            }

                            MetricCollection.Instance.EventReport(requestParanme, paraStrValue, false);
                        }
                        break;
                    }
                case TransDataType.SERVICECOMMUNICATION_PIPE_START:
                    // The pipe that carried this message already runs: a second server of the same
                    // name cannot be created and would end the service.
                    if (namedPipeServerPort == null)
                        Start();
                    break;
                // "old" selects backup mode; "new" and any other string leave the default restore
                // mode.
                case TransDataType.INITIALIZE_SELECTED_SIDE:
                    MIGRATE_MODE mode = MIGRATE_MODE.kMigrateModeRestore;

                    var msg = args.ToString();
                    if (msg == "new")
                    {
                        mode = MIGRATE_MODE.kMigrateModeRestore;
                    }
                    else if (msg == "old")
                    {
                        mode = MIGRATE_MODE.kMigrateModeBackup;
                    }

                    Page_PCRecognition.Instance.SetMigrateMode(mode);

                    break;
                // Marks the crypto key as not yet updated, stores the received key as a secure
                // string, then runs HandleIdData on a background thread so the pipe callback
                // returns without waiting for the manager to initialise.
                case TransDataType.DATA_TRANSFER_KEY:
                    PublicData.Instance.CryptoKeyUpdated = false;

                    CoreManager.Instance.SecureShareKey = SecureStringHelper.GetSecureStringFromPlainString(args.ToString(), true, false);

                    Thread thread = new Thread(HandleIdData);
                    thread.IsBackground = true;
                    var strtmp = string.Format("{0}|{1}", args.ToString(), "LDM_9D1C1645-88B4-4961-89E6-438D4915DD97");
                    thread.Start(strtmp);

                    break;
                // Prepares the backup-session service with the session id, then Init takes a
                // callback that receives whether the database could be reached; the callback flags
                // a login-event search and asks the transfer page to search backup session
                // headers, passing the inverted flag.
                case TransDataType.DATA_TRANSFER_SESSION_ID:
                    TransferSessionBackupService.Instance.InitHelper(args.ToString(), "LDM_9D1C1645-88B4-4961-89E6-438D4915DD97");
                    TransferSessionBackupService.Instance.Init(args.ToString(), "LDM_9D1C1645-88B4-4961-89E6-438D4915DD97", PublicData.Instance.PCMProgramDataPath, (canConnectedToDB) =>
                        {
                            bool databaseUnavailable = !canConnectedToDB;
                            PublicData.Instance.isSearchInLoginEvent = true;
                            Page_NewPCTransfer.Instance.SearchBackupSessionHeader(databaseUnavailable);
                        });
                    break;
                case TransDataType.TRANSFER_TYPE_INIT_RESPONSE:
                    // Only the exact string "pc" selects a PC peer; any other payload selects a
                    // backup session.
                    var peerTypeResult = args.ToString() == "pc" ? MIGRATE_PEER_TYPE.PC : MIGRATE_PEER_TYPE.BACKUP_SESSION;
                    Page_PCPeerChoose.Instance.SetPCPeerType(peerTypeResult);
                    break;
                // Stores the discovery pincode as a secure string, separate from the transfer key
                // above.
                case TransDataType.DATA_DISCOVERY_KEY:
                    Logger.Debug("DMService receive new Pincode");
                    CoreManager.Instance.SecureShareKeyForDiscovery = SecureStringHelper.GetSecureStringFromPlainString(args.ToString(), true, false);
                    break;
                // Matches the payload exactly and case-sensitively against page names with a _Show
                // or _Hide suffix; an unrecognised string changes nothing.
                case TransDataType.PAGE_SHOW_HIDE:
                    if (args.ToString() == "PCRecognitionPage_Show")
                    {
                        Page_PCRecognition.Instance.ShowPage();
                    }
                    else if (args.ToString() == "OldPCDiscoveryPage_Show")
                    {
                        Page_OldPCDiscovery.Instance.ShowPage();
                    }
                    else if (args.ToString() == "OldPCDiscoveryPage_Hide")
                    {
                        Page_OldPCDiscovery.Instance.HidePage();
                    }
                    else if (args.ToString() == "OldPCReadyPage_Show")
                    {
                        Page_OldPCReady.Instance.ShowPage();
                    }
                    else if (args.ToString() == "OldPCReadyPage_Hide")
                    {
                        Page_OldPCReady.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCDiscoveryPage_Show")
                    {
                        Page_NewPCDiscovery.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCDiscoveryPage_Hide")
                    {
                        Page_NewPCDiscovery.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCScanPage_Show")
                    {
                        Page_NewPCScanPage.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCScanPage_Hide")
                    {
                        Page_NewPCScanPage.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCFileChoose_Show")
                    {
                        Page_NewPCFileChoose.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCFileChoose_Hide")
                    {
                        Page_NewPCFileChoose.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCTransferPage_Show")
                    {
                        // Clears the retry flag before showing the transfer page, and resets the
                        // result page so going back later starts from a clean result view.
                        PublicData.Instance.RetrySession = false;
                        Page_NewPCTransfer.Instance.ShowPage();
                        Page_NewPCFileTransferResult.Instance.ResetPage();  // reset page for back button                      
                    }
                    else if (args.ToString() == "NewPCTransferPage_Hide")
                    {
                        Page_NewPCTransfer.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCTransferResultPage_Show")
                    {
                        Page_NewPCFileTransferResult.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCTransferResultPage_Hide")
                    {
                        Page_NewPCFileTransferResult.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCPeerChoosePage_Show")
                    {
                        Page_NewPCPeerChoose.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCPeerChoosePage_Hide")
                    {
                        Page_NewPCPeerChoose.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCCloudSignInPage_Show")
                    {
                        Page_NewPCDropboxSignIn.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCCloudSignInPage_Hide")
                    {
                        Page_NewPCDropboxSignIn.Instance.HidePage();
                    }
                    else if (args.ToString() == "NewPCCloudGuidePage_Show")
                    {
                        Page_NewPCDropboxGuide.Instance.ShowPage();
                    }
                    else if (args.ToString() == "NewPCCloudGuidePage_Hide")
                    {
                        Page_NewPCDropboxGuide.Instance.HidePage();
                    }
                    else if (args.ToString() == "DropboxFeedbackSelectionPage_Show")
                    {
                        Page_NewPCDropboxFeedbackSelection.Instance.ShowPage();
                    }
                    else if (args.ToString() == "DropboxFeedbackSelectionPage_Hide")
                    {
                        Page_NewPCDropboxFeedbackSelection.Instance.HidePage();
                    }
                    break;
                case TransDataType.CLICK_CHOOSEFILE_FINISH:
                    Page_NewPCFileChoose.Instance.ChooseFinish();
                    break;
                // The payload must be a JSON string; only ID and Category are copied into a fresh
                // item, so other fields the client sends keep their defaults.
                case TransDataType.RESQUEST_GETFILELIST_BY_ITEM:
                    {
                        FileList_Item tempItem = DataMigration.Utilities.Helper.JsonHelper.FromJson<FileList_Item>((string)args);
                        FileList_Item newItem = new FileList_Item();
                        newItem.ID = tempItem.ID;
                        newItem.Category = tempItem.Category;
                        Page_NewPCFileChoose.Instance.GetFileList(newItem);
                    }
                    break;
                // Same as the file-list request, but Checked is copied too so the page knows
                // whether to select or deselect the item.
                case TransDataType.RESQUEST_SELECT_FILE_BY_ITEM:
                    {
                        FileList_Item tempItemTemp = DataMigration.Utilities.Helper.JsonHelper.FromJson<FileList_Item>((string)args);
                        FileList_Item newItemTemp = new FileList_Item();
                        newItemTemp.ID = tempItemTemp.ID;
                        newItemTemp.Category = tempItemTemp.Category;
                        newItemTemp.Checked = tempItemTemp.Checked;
                        Page_NewPCFileChoose.Instance.SelectFile(newItemTemp);
                    }
                    break;
                case TransDataType.RESQUEST_FILE_AND_SETTING_SIZE:
                    Page_NewPCFileChoose.Instance.SelectedFilesSizeRequest();
                    break;

                case TransDataType.RESQUEST_SETTING_SIZE:
                    Page_NewPCFileChoose.Instance.SelectedSettingsSizeRequest();
                    break;

                case TransDataType.REQUEST_SPEEDTEST:
                    Page_NewPCFileChoose.Instance.SpeedTestRequest();
                    break;

                // When the last backup session is being recovered, the size request is not
                // computed; the custom-migration flag is taken from that session instead.
                case TransDataType.REQUEST_TOTAL_FILE_SIZE:
                    if (PublicData.Instance.LastBackupSession != null && PublicData.Instance.LastBackupSession.IsRecover)
                    {
                        PublicData.Instance.FilesChosenInCustomMigration = PublicData.Instance.LastBackupSession.IsCustomizeMigration;
                    }
                    else
                    {
                        Page_NewPCFileChoose.Instance.TransferTotalSizeRequest();
                    }
                    break;

                // Both result messages go to the same handler, which receives the type to tell
                // pause from completion.
                case TransDataType.TRANSFER_PAUSE_RESULT:
                case TransDataType.TRANSFER_COMPLETE_RESULT:
                    Page_NewPCFileTransferResult.Instance.OnReceivePipeMessage((TransDataType)type, args);
                    break;
                case TransDataType.RETRY_COPY_SESSION_ID:
                    Page_NewPCFileTransferResult.Instance.OnReceiveCreateRetrySession(args);
                    break;
                case TransDataType.RETRY_COPY_ABORT:
                    Page_NewPCFileTransferResult.Instance.OnReceiveAbortRetryCommand(args);
                    break;
                case TransDataType.CONTINUE_TRANSFER:
                    Page_NewPCTransfer.Instance.ResumeTransfer();
                    break;
                case TransDataType.PAUSE_TRANSFER:
                    Page_NewPCTransfer.Instance.PauseTransfer();
                    break;
                case TransDataType.START_NEW_TRANSFER_WIZARD:
                    Page_NewPCTransfer.Instance.TransferMore();
                    break;
                case TransDataType.CANCEL_TRANSFER:
                    Page_NewPCTransfer.Instance.CancelTransfer();
                    break;                
                case TransDataType.LOAD_BACKUP_SESSION_TO_RECOVER_CMD:
                    Page_NewPCTransfer.Instance.OnUserChooseToRecoverBackupSessionCmd(args);
                    break;
                case TransDataType.TRANSFER_JUDGE_BACKUPSESSION_MATCHED_RESULT:
                    Page_NewPCDiscovery.Instance.OnBackupSessionUnmatchedTargetMachineResponse(args);
                    break;
                // Recovery loads the stored session and checks disk space through the view model;
                // otherwise only the space for the current file choice is checked.
                case TransDataType.BACKUP_SESSION_CHOSEN_TO_RECOVER:
                    if (PublicData.Instance.LastBackupSession != null && PublicData.Instance.LastBackupSession.IsRecover)
                    {
                        ViewModelLocator.NewPCTransferEx.LoadBackupSessionAndCheckSpace();
                    }
                    else
                    {
                        Page_NewPCFileChoose.Instance.CheckSpace();
                    }
                    break;
                // Int32.Parse throws on a non-numeric payload, and the number is cast to
                // SettingsType without a range check.
                case TransDataType.MIGRATION_METHOD_CHOSEN:
                    PublicData.Settings = (SettingsType)Int32.Parse(args.ToString());
                    break;
                // Ignored while a backup session is being recovered, so the recovered session's
                // choices are not overwritten.
                case TransDataType.FAST_MIGRATION_CHOSEN:
                    if (PublicData.Instance.LastBackupSession != null && PublicData.Instance.LastBackupSession.IsRecover)
                    {
                        // ignore in recover mode
                        break;
                    }

                    if (args != null)
                    {
                        // Customised migration is switched off as soon as a payload is present,
                        // even if the payload then fails the format check below.
                        PublicData.Instance.IsCustomizeMigration = false;
                        string argsStr = args.ToString();
                        if (!string.IsNullOrEmpty(argsStr))
                        {
                            // Expects exactly three '|'-separated flags, each true only when it is
                            // exactly "yes". For "yes|no|yes" recent files = true, system folder
                            // files = false, system settings = true, and the raw string is passed
                            // on to the scan page.
                            string[] segArgs = argsStr.Split('|');
                            if (segArgs != null && segArgs.Length == 3)
                            {
                                PublicData.Instance.RecentFilesChosenInFastMigration = !string.IsNullOrEmpty(segArgs[0]) && segArgs[0] == "yes";
                                PublicData.Instance.SystemFolderFilesChosenInFastMigration = !string.IsNullOrEmpty(segArgs[1]) && segArgs[1] == "yes";
                                PublicData.CheckedSetting = !string.IsNullOrEmpty(segArgs[2]) && segArgs[2] == "yes";
                                Logger.Info("ServiceMain.NamedPipeServerPort_callbackToService: RecentFiles[{0}], SystemFolderFiles[{1}], SystemSettings[{2}]",
                                    PublicData.Instance.RecentFilesChosenInFastMigration, PublicData.Instance.SystemFolderFilesChosenInFastMigration, PublicData.CheckedSetting);
                                Page_NewPCScanPage.Instance.SendFastMigrationChosen(argsStr);
                            }
                            else
                            {
                                LogHelper.LogError(Logger, "ServiceMain.NamedPipeServerPort_callbackToService invalid args for mesage 'FastMigrationChosen'");
                            }
                        }
                        else
                        {
                            LogHelper.LogError(Logger, "ServiceMain.NamedPipeServerPort_callbackToService args empty for mesage 'FastMigrationChosen'");
                        }
                    }
                    else
                    {
                        LogHelper.LogError(Logger, "ServiceMain.NamedPipeServerPort_callbackToService args empty for mesage 'FastMigrationChosen'");
                    }
                    break;
                case TransDataType.SERVICECOMMUNICATION_CHECKUPDATE_CMD:
                    AppUpdate.Instance.CheckUpdateFromServer();
                    break;
                case TransDataType.SERVICECOMMUNICATION_CHECK_LATEST_APP_VER:
                    AppUpdate.Instance.CheckUpdateLocally();
                    break;
                case TransDataType.SERVICECOMMUNICATION_LAUNCHINSTALLER_CMD:
                    AppUpdate.Instance.LaunchInstaller(args.ToString());
                    break;
                // The local file name is the last segment of the URL's path, so a path ending in
                // setup.exe is saved as setup.exe under the Update folder in common application
                // data. A relative or malformed URL makes the Uri constructor throw; a path ending
                // in '/' gives an empty name and NotSupportedException.
                case TransDataType.UPDATE_FROM_SERVER:
                    {
                        string downLoadUrlStr = args.ToString();
                        Uri downLoadUri = new Uri(downLoadUrlStr);
                        string fileName = Path.GetFileName(downLoadUri.LocalPath);
                        string downloaddir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Update");
                        if (!string.IsNullOrEmpty(downloaddir) && !string.IsNullOrEmpty(fileName))
                        {
                            string localFilePath = Path.Combine(downloaddir, fileName);
                            AppUpdate.Instance.LaunchUpdateFromServer(downLoadUrlStr, localFilePath);
                        }
                        else 
                        {
                            throw new NotSupportedException();                        
                        }
                       
                    }
                    break;
                // A smaller reset than OnPipeDisconnect: only the discovery page and the transfer
                // view model's connection are reset, and the pipe itself stays up.
                case TransDataType.PIPE_DISCONNECT_CMD:
                    Page_NewPCDiscovery.Instance.Reset();
                    ViewModelLocator.NewPCTransferEx.DisconnectCommand.Execute(null);
                    break;
                case TransDataType.REQUEST_SCAN_START:
                    Page_NewPCFileChoose.Instance.Scan();
                    break;
                // Expects exactly two '|'-separated parts; any other count is ignored without a
                // log entry.
                case TransDataType.SAVE_OAUTH_INFO:
                    string[] oauthInfoArray = ((string)args).Split('|');
                    if (oauthInfoArray.Length == 2)
                    {
                        Page_NewPCDropboxSignIn.Instance.SetOauthInfo(oauthInfoArray[0], oauthInfoArray[1]);
                    }
                    break;
                case TransDataType.START_DOWNLOADANDINSTALL_DROPBOXCLIENT:
                    Page_NewPCDropboxSignIn.Instance.DownloadAndInstallDropboxClient();
                    break;
                case TransDataType.LAUNCH_DROPBOXCLIENT:
                    Page_NewPCDropboxGuide.Instance.LaunchDropboxClient();
                    break;
                case TransDataType.REQUEST_ONLINE_USERNAME:
                    // Replies on the same message type with the user name of the account the
                    // service process runs under.
                    namedPipeServerPort.SendMessage((int)TransDataType.REQUEST_ONLINE_USERNAME, Environment.UserName);
                    break;
                case TransDataType.REQUEST_PC_INFO:
                    SendPCInfoToClient();
                    break;
                case TransDataType.RETRY_INSTALL_DROPBOXCLIENT:
                    Page_NewPCDropboxGuide.Instance.RetryInstallDropbox();
                    break;
                case TransDataType.REQUEST_UPDATE_STATE:
                    AppUpdate.Instance.QueryUpdateStateInfo();
                    break;
                // The payload is a JSON array of unsigned integers that replaces the discovery
                // peer list; OnPipeDisconnect sets it back to null.
                case TransDataType.UPDATE_REACHABLE_IP_LIST:
                    {
                        var ipInfo = DataMigration.Utilities.Helper.JsonHelper.FromJson<List<uint>>(args.ToString());
                        LANDiscovery.Instance.PeerIpListInfo = ipInfo;
                    }
                    break;
                case TransDataType.CHECK_FILE_OCCUPIED:
                    {
                        Page_NewPCTransfer.Instance.OnCheckFileOccupied(args.ToString());
                    }
                    break;

                // Forwards the payload to OnStartDownload on the transfer page.
                case TransDataType.STOP_CURRENT_TRANSFER:
                    {
                        Page_NewPCTransfer.Instance.OnStartDownload(args.ToString());
                    }
                    break;
                    
                case TransDataType.SEARCH_BACKUP_SESSION_IN_DATABASE:
                    Page_NewPCDiscovery.Instance.StartSearch();
                    break;

                case TransDataType.ABORT_SEARCH_BACKUP_SESSION_IN_DATABASE:
                    Page_NewPCDiscovery.Instance.OnStopSearch();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Runs on the background thread started for DATA_TRANSFER_KEY and initialises the
        /// migration manager caller with the fixed identifier string.
        /// </summary>
        private void HandleIdData(object obj)
        {
            DataMigration.MigrationManagerCaller.Instance().Init("LDM_9D1C1645-88B4-4961-89E6-438D4915DD97");
        }

        /// <summary>
        /// The three paths share one root: migrationPath and qualityStatisticsPath lie inside
        /// oldLogPath. The root is cleared and deleted first (only when its permissions validate),
        /// so the folders protected afterwards start empty. Then components are preloaded and one
        /// update check runs before the timer starts.
        /// </summary>
        void Init()
        {
            string oldLogPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant");
            string migrationPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\Migration");
            string qualityStatisticsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra\\MigrationAssistant\\QualityStats");
            if (Directory.Exists(oldLogPath))
            {
                if (KnownFolders.ValidateDirPermission(oldLogPath))
                {
                    // Clears contents through the long-path helper before Directory.Delete removes
                    // the tree recursively.
                    CoreLongPathHelper.Instance.ClearDirectory(oldLogPath);
                    Directory.Delete(oldLogPath, true);
                }
            }
            if (!string.IsNullOrEmpty(migrationPath))
            {
                KnownFolders.ProtectFolder(migrationPath);
            }
            if (!string.IsNullOrEmpty(qualityStatisticsPath))
            {
                KnownFolders.ProtectFolder(qualityStatisticsPath);
            }
            PreLoadDll();
            AppUpdate.Instance.CheckUpdateFromServerAndSave();

            //starting a update check timer
            updateCheckTimer.Elapsed += (sender, args) =>
            {
                dmService.Update.AppUpdate.Instance.CheckUpdateFromServerAndSave();
            };
            updateCheckTimer.Start();

        }

        /// <summary>
        /// Makes startup, not the first pipe message, pay for loading SQLite, building a
        /// MigrationManager and creating the new-PC transfer view model; the local variables exist
        /// only to trigger that work.
        /// </summary>
        void PreLoadDll()
        {
            TransferSessionBackupService.Instance.PreloadSQLite();

            MigrationManager m = new MigrationManager();
            var newPCVM = ViewModelLocator.NewPCTransferEx;
        }

        /// <summary>
        /// Sends "user|model|osversion" on RESPONSE_PC_INFO; the client splits on '|' to recover
        /// the three fields.
        /// </summary>
        void SendPCInfoToClient()
        {
            namedPipeServerPort.SendMessage((int)TransDataType.RESPONSE_PC_INFO,
                string.Format("{0}|{1}|{2}", Environment.UserName, ComputerSystemHelper.GetModel(), ComputerSystemHelper.GetOS_Version())
                );
        }

        /// <summary>
        /// Standard ServiceBase dispose pattern: owned components are released only on an explicit
        /// dispose, then the base class cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service name the service control manager uses for this service.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "Service1";
        }
    }
}
