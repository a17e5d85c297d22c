/*
 * Tracks the system-settings category of a transfer on the receiving side and then applies the
 * received settings. A SystemSettings_Response command carrying "1" marks the module scanned.
 * Items of the SystemSettings category are collected as they arrive, and their status changes roll
 * up into one aggregate Status. Once every item has reached a final state and settings were
 * chosen, a background worker unpacks settings.gz with CompressFileModel and passes the folder to
 * MigrationManagerCaller. The manager's events then count applied groups and end the module. Each
 * state change is announced through the messenger with a token string.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using DataMigration.Model;
using DataMigration.OSSettings;
using DataMigration.Utilities;
using DMigration.NamedPipeProtocol;
using GalaSoft.MvvmLight.Messaging;
using MigrationTool.Transfer.Core;

namespace DataMigration.ViewModel.Module
{
    public class LDMSystemSettings : LDMModule
    {
        #region field

        /// <summary>
        /// One entry per settings group built in Init; its count is what ItemCount reports.
        /// </summary>
        private ObservableCollection<SettingsTransferItemEx> m_SystemSettings =
            new ObservableCollection<SettingsTransferItemEx>();

        private BackgroundWorker m_ApplyWorker = new BackgroundWorker {WorkerSupportsCancellation = true};

        private ObservableCollection<CoreItemInfo> m_CoreItemInfos = new ObservableCollection<CoreItemInfo>();

        /// <summary>
        /// Holds the aggregate Status for all settings items and is sent as the transferring item
        /// in messages.
        /// </summary>
        private SystemSettingsItemEx m_AllSystemSettings = new SystemSettingsItemEx();

        /// <summary>
        /// -1 until a count is known; it is set from the migration manager's count event, or to 0
        /// when nothing will be applied.
        /// </summary>
        private int m_SettingsCount = -1;
        private int m_AppliedSettingsCount = 0;

        /// <summary>
        /// Guards the migration manager subscriptions so they are added only once per instance.
        /// </summary>
        private bool m_IsSetupEvent = false;

        #endregion

        #region property

    

        public ObservableCollection<SettingsTransferItemEx> SystemSettings
        {
            get { return m_SystemSettings; }
            set
            {
                m_SystemSettings = value;
                RaisePropertyChanged("SystemSettings");
            }
        }

        public CoreItemStatus Status
        {
            get { return m_AllSystemSettings.Status; }
            set
            {
                m_AllSystemSettings.Status = value;
                RaisePropertyChanged("Status");
            }
        }

       
        public int SettingsCount
        {
            get { return m_SettingsCount; }
        }

        public int AppliedSettingsCount
        {
            get { return m_AppliedSettingsCount; }
        }

     
        #endregion

        #region command

    

        #endregion

        #region method

        public LDMSystemSettings(IMessenger messenger)
            : base(messenger)
        {
            m_ApplyWorker.DoWork += ApplyWorker_DoWork;

            Init();
        }


        private void Init()
        {
            Array types = Enum.GetValues(typeof (SettingsGroupType));
            // Starts at 1, so the first value returned by Enum.GetValues gets no entry. Each
            // remaining group gets one, with an icon named after its numeric value.
            for (int i = 1; i < types.Length; i++)
            {
                var key = (SettingsGroupType) types.GetValue(i);
                var settings = new SettingsTransferItemEx(key);
                settings.Icon = string.Format("/PCMigrator;component/Views/Skins/newImg/setting_icon_{0}.png", (int) key);
                SystemSettings.Add(settings);
         
            }
        }

        public override void Reset()
        {
            m_CoreItemInfos.Clear();
            m_AppliedSettingsCount = 0;
            Status = CoreItemStatus.None;
          
            base.Reset();
            // Assigned after base.Reset() returns, so listeners notified below read the group
            // count and an unscanned state, whatever the base reset set.
            ItemCount = m_SystemSettings.Count;
            Scanned = false;

            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_ItemCount");
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Scanned");
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Progress");
        }

        public override bool Matched(CoreItemInfo coreItem)
        {
            return coreItem.Category == CoreCategoryType.SystemSettings;
        }

        public override void OnItemListReceived(CoreContext context, CoreItemInfo coreItem)
        {
            m_CoreItemInfos.Add(coreItem);
            TransferFinished = false;
        }


        private void UpdateStatus(CoreItemInfo coreItem)
        {
            // Only the move from None to Transferring happens here, on the first item reported as
            // transferring.
            if (Status == CoreItemStatus.None && coreItem.Status == CoreItemStatus.Transferring)
            {
                Status = CoreItemStatus.Transferring;
            }

            // The aggregate becomes Finished once every collected item is Finished, Canceled or
            // Failed. With no collected items All is true, so any status change then counts as
            // finished.
            if (m_CoreItemInfos.All(
                    item =>
                        item.Status == CoreItemStatus.Finished || item.Status == CoreItemStatus.Canceled ||
                        item.Status == CoreItemStatus.Failed))
            {
                Status = CoreItemStatus.Finished;
            }
        }
        public override void OnItemStatusChanged(CoreItemInfo coreItem, CoreItemStatus oldStatus)
        {
            UpdateStatus(coreItem);
            if (Status == CoreItemStatus.Transferring)
            {
                m_Messenger.Send<TransferItemEx>(m_AllSystemSettings, "Token_NewPCTransferViewModel_TransferringItem");
            }
            else if (Status == CoreItemStatus.Finished)
            {
                // Reached on every status change once the aggregate is Finished, so the branches
                // below can run more than once.
                TransferFinished = true;

                // The item that triggered this call did not finish successfully, so nothing is
                // applied and the module ends with a count of 0.
                if (coreItem.Status != CoreItemStatus.Finished) // 传送文件失败
                {
                    LogHelper.LogError(LogHelper.Logger, "Transfer settings file failed: {0}", coreItem.Status);
                    m_SettingsCount = 0;

                    OnTransferFinish();

                    return;
                }
                else if (PublicData.Instance.SystemSettings.Count == 0)
                {
                    // No settings groups were chosen to apply, so the module ends at once.
                    LogHelper.LogInfo("Settings item count was 0");
                    m_SettingsCount = 0;

                    OnTransferFinish();

                    return;
                }
                else
                {
                    m_Messenger.Send<TransferItemEx>(m_AllSystemSettings, "Token_NewPCTransferViewModel_TransferringItem");
                }


                // Applying starts only when every item transferred fully; the IsBusy check keeps
                // repeated Finished notifications from starting the worker twice.
                if (m_CoreItemInfos.All((item) => item.IsAllSuccessful()) && !m_ApplyWorker.IsBusy) // 下载恢复文件成功
                {
                    m_ApplyWorker.RunWorkerAsync();
                }
                else // 下载设置文件失败
                {
                    LogHelper.LogError(LogHelper.Logger, "LDMSystemSettings:OnItemStatusChanged >>> Download the settings failed.");
                }

                m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Finished");
            }
        }

        public override void OnItemBytesTransferredUpdated(CoreItemInfo coreItem, long size)
        {
            m_Messenger.Send<TransferItemEx>(m_AllSystemSettings, "Token_NewPCTransferViewModel_TransferringItem");
        }

        public override bool OnCmdReceived(CoreContext context, string messageid, int cmd, string param)
        {
            bool bMatched = true;
            // Returns true only for SystemSettings_Response, telling the caller this module
            // handled the command.
            switch ((TransferCmd) cmd)
            {
                case TransferCmd.SystemSettings_Response:
                {
                    Logger.Debug("LDMSystemSettings:SystemSettings_Response >>>{0}", param);
                    // param must parse as an integer, or int.Parse throws. Only 1 marks the module
                    // scanned; any other value, including 0, changes nothing here.
                    if (int.Parse(param) == 1) // 1为已经开始扫描设置模块，0为被用户取消，具体看老机器发送消息
                    {
                        ItemCount = m_SystemSettings.Count;
                        m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_ItemCount");

                        Scanned = true;
                        m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Scanned");

                        LogHelper.LogInfo("Receive scanning finish event from system settings response cmd");
                    }

                    break;
                }
                default:
                    bMatched = false;
                    break;
            }

            return bMatched;
        }

        /// <summary>
        /// Runs on the worker thread. A missing or zero-length settings.gz ends the module without
        /// applying anything; zero length is how CompressFileModel leaves an archive it could not
        /// complete.
        /// </summary>
        private void ApplyWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger.Debug("LDMSystemSettings:ApplyWorker_DoWork");

            string path = Path.Combine(PublicData.Instance.ApplyFilePath, "settings.gz");
            if (CoreLongPathHelper.Instance.FileExists(path) && new CoreLongPathFileInfo(path).Length > 0)
            {
                // The old settings folder is removed first so files left by an earlier run are not
                // applied along with the new ones.
                CoreLongPathHelper.Instance.DeleteDir(Path.Combine(PublicData.Instance.ApplyFilePath, "settings\\"));

                CompressFileModel.DecompressToDirectory(path,
                    Path.Combine(PublicData.Instance.ApplyFilePath, "settings\\"), null);
            }
            else
            {
                LogHelper.LogInfo("LDMSystemSettings Error: setttings.gz not exist");
                OnTransferFinish();
                return;
            }

            ApplySettings();

            // Progress is set to the full count after ApplySettings returns, however many groups
            // were actually applied.
            Progress = ItemCount;
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Progress");
        }

        private void ApplySettings()
        {
            try
            {
                string directory = Path.Combine(PublicData.Instance.ApplyFilePath, "settings");
                // After the deletion above, the folder exists only if decompression wrote at least
                // one entry into it.
                if (Directory.Exists(directory))
                {
                    if (!m_IsSetupEvent)
                    {
                        m_IsSetupEvent = true;
                        // The count handler stores the number of groups the manager will apply
                        // into m_SettingsCount.
                        MigrationManagerCaller.Instance().CountOfSystemSettingsToApplyObtained += (count) => m_SettingsCount = count;
                        MigrationManagerCaller.Instance().ProgressChanged += SystemSettingsApplyingProgress;
                        MigrationManagerCaller.Instance().StatusChanged += SystemSettingsStatusChanged;
                    }

                    // Hands the unpacked folder and the chosen settings to the manager; the
                    // module's end is signalled from SystemSettingsStatusChanged.
                    MigrationManagerCaller.Instance().Apply(directory, PublicData.Instance.SystemSettings);
                }
                else
                {
                    Logger.Error("LDMSystemSettings Error: decompress setttings.gz failed");
                    OnTransferFinish();
                }
            }
            catch (Exception e)
            {
                LogHelper.LogError(LogHelper.Logger, "An error ocurr when applying settings old pc ready page: {0}",
                    e.Message);
                OnTransferFinish();
            }
        }

        /// <summary>
        /// Marks the module finished and announces it; several paths end here, including the
        /// failure paths.
        /// </summary>
        private void OnTransferFinish()
        {
            Finished = true;
            m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_Finished");

            Logger.Debug("LDMSystemSettings.Token_NewPCTransferViewModel_Finished");
        }
        #endregion

        #region ConfiMigrationEventhandler

        private void SystemSettingsStatusChanged(string moduleID, MigrationStatus status, int nErrorCode, string strMessage,
            int nUserData)
        {
            // Only module "0" reaching Finished ends the module; a Failed status from any module
            // is logged but does not end it.
            if (moduleID == "0" && status == MigrationStatus.Finished)
            {
                OnTransferFinish();
            }
            else if (status == MigrationStatus.Failed)
            {
                Logger.Error("LDMSystemSettings item failed: {0}", moduleID);
            }
        }

        private void SystemSettingsApplyingProgress(string moduleID, int nProgress)
        {
            // Each module reaching 100 adds one to the applied count, so a module reporting 100
            // twice is counted twice.
            if (nProgress == 100)
            {
                m_AppliedSettingsCount++;

                m_Messenger.Send<LDMModule>(this, "Token_NewPCTransferViewModel_SysSettings_Progress");

                // Mapped drivers also get their own notification, sent with an empty string as the
                // message.
                if (moduleID == "MMappedDrivers")
                {
                    m_Messenger.Send(string.Empty, "Token_NewPCTransferViewModel_MappedDrivers_Finish");
                }
            }
        }

        #endregion
    }
}
