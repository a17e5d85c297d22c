/*
 * Drives the new PC's transfer from the desktop app's commands and reports its progress and end
 * back over the named pipe. ShowPage clears the finish flag, subscribes to the view model's
 * property changes and starts the migration; HidePage and Reset unsubscribe. The pause, resume,
 * cancel, transfer-more, file-occupied and start-download requests map onto view model commands.
 * The session methods use TransferSessionBackupService: they list the stored sessions, mark one
 * for recovery in PublicData.LastBackupSession, or save the session that is starting so it can be
 * resumed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MigrationTool.Transfer.Services;
using DataMigration.Utilities.Helper;
using DataMigration.Model;
using DataMigration.ViewModel;
using DMigration.NamedPipeProtocol;

namespace dmService.Pages.New
{
    /// <summary>
    /// The new PC's transfer page.
    /// </summary>
    public class Page_NewPCTransfer : Page_Base
    {
        private static Page_NewPCTransfer instance;
        /// <summary>
        /// Makes TransferFinished go out at most once per ShowPage, even if Finished is raised
        /// again while it is still true.
        /// </summary>
        private bool m_FinishReported;

        public static Page_NewPCTransfer Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (locker)
                    {
                        if (instance == null)
                        {
                            instance = new Page_NewPCTransfer();
                        }
                    }
                }
                return instance;
            }
        }

        private Page_NewPCTransfer()
        {
            DataContext = ViewModelLocator.NewPCTransferEx;
        }

        private NewPCTransferExViewModel ViewModel
        {
            get { return (NewPCTransferExViewModel)DataContext; }
        }

        /// <summary>
        /// Starts the transfer and reports its progress and its end to the app.
        /// </summary>
        public override void ShowPage()
        {
            // Cleared before subscribing, so the transfer this call starts can report its own end.
            m_FinishReported = false;
            // The handler is removed first so that repeated shows keep a single subscription and
            // send no duplicate progress messages.
            ViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
            ViewModel.PropertyChanged += TransferViewModel_PropertyChanged;
            ViewModel.StartMigrationCommand.Execute(null);
        }

        public override void HidePage()
        {
            ViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
        }

        /// <summary>
        /// Detaches the page from the view model.
        /// </summary>
        public void Reset()
        {
            ViewModel.PropertyChanged -= TransferViewModel_PropertyChanged;
        }

        /// <summary>
        /// Tells the app which stored sessions it can resume.
        /// </summary>
        public void SearchBackupSessionHeader(bool databaseUnavailable)
        {
            // The payload is either the string "databaseUnavailable" or the stored session
            // headers. The cast to object gives the conditional operator a common type.
            ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.BackupSessionHeaders,
                databaseUnavailable ? (object)"databaseUnavailable" : TransferSessionBackupService.Instance.GetSessionHeaders());
        }

        public void ResumeTransfer()
        {
            ViewModel.ResumeDownloadCommand.Execute(null);
        }

        public void PauseTransfer()
        {
            ViewModel.PauseDownloadCommand.Execute(null);
        }

        public void TransferMore()
        {
            ViewModel.ResetModulesCommand.Execute(null);
            ViewModel.TransferMoreCommand.Execute(null);
        }

        public void CancelTransfer()
        {
            ViewModel.CancelDownloadCommand.Execute(null);
        }

        /// <summary>
        /// The stored session with the ID given becomes the one to resume (recover mode).
        /// </summary>
        public void OnUserChooseToRecoverBackupSessionCmd(object args)
        {
            // The argument's string form is matched against SessionId. When no header matches,
            // session is null and LastBackupSession is cleared to null instead of keeping an older
            // choice.
            var session = TransferSessionBackupService.Instance.GetSessionHeaders().FirstOrDefault(header => header.SessionId == args.ToString());
            if (session != null)
                session.IsRecover = true;
            PublicData.Instance.LastBackupSession = session;
        }

        public void OnCheckFileOccupied(string args)
        {
            ViewModel.RequestFilesOccupiedStatus(JsonHelper.FromJson<List<string>>(args));
        }

        /// <summary>
        /// The download starts; its session is stored first so that it can be resumed.
        /// </summary>
        public void OnStartDownload(string args)
        {
            var context = ViewModel.CurrentContext;
            // The argument is a JSON list of strings, and only its first element is the session
            // ID. For ["abc","def"] the session "abc" is looked up. With no context or an unknown
            // ID nothing is saved.
            var session = context == null ? null : context.IncomingSessionsHelper.GetSession(JsonHelper.FromJson<List<string>>(args)[0]);
            if (session != null)
            {
                // The stored record holds the session ID, the target device's serial number, the
                // customize-migration flag and the session's top items. The returned record
                // becomes the session to resume.
                PublicData.Instance.LastBackupSession = TransferSessionBackupService.Instance.SaveSession(session.ID,
                    context.TargetDevice.DeviceSN, PublicData.Instance.IsCustomizeMigration, session.TopItems);
            }
            // The download starts with the raw arguments whether or not a session was saved.
            ViewModel.StartDownloadCommand.Execute(args);
        }
    
        private void TransferViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "OverallProgress")
            {
                // Every change sends the current progress as text.
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.TransferProgress, ViewModel.OverallProgress.ToString());
            }
            else if (e.PropertyName == "Finished" && ViewModel.Finished && !m_FinishReported)
            {
                // The flag is set before sending, so a Finished event raised again later is
                // ignored.
                m_FinishReported = true;
                ServiceMain.namedPipeServerPort.SendMessage((int)FromServiceMessageType.TransferFinished,
                    ViewModel.RecentFilesMgr.IsAllSuccessful() ? "true" : "false");
            }
        }
    }
}
