using System;
using System.Threading;
using Evritra.DropboxAPI;

namespace dmService.Model
{
    /// <summary>
    /// Phase of the cloud client's installation; its name is sent to the app.
    /// </summary>
    public enum InstallPhase
    {
        NotStarted,
        Installing,
        Finished,
        Failed
    }

    /// <summary>
    /// The cloud client's install on this PC and the sign-in it uses (the new PC hands it to the
    /// old PC).
    /// </summary>
    public class EvritraDropboxModel
    {
        private static readonly EvritraDropboxModel instance = new EvritraDropboxModel();

        public static EvritraDropboxModel Instance
        {
            get { return instance; }
        }

        public static void LaunchDropboxClient()
        {
            DropboxAgent.Instance.Launch();
        }

        private InstallPhase m_Phase;

        /// <summary>
        /// The install on both PCs: Installing while either installs, Finished once this PC has
        /// finished and the old PC's client is signed in, Failed when this PC's install failed.
        /// </summary>
        public InstallPhase Phase
        {
            get
            {
                // Not reported yet (null) reads as NotInstalled.
                DropboxAgent.DropboxInstallStatus oldPC;
                Enum.TryParse(OldPCStatus, out oldPC);
                if (m_Phase == InstallPhase.Failed || m_Phase == InstallPhase.Finished && oldPC == DropboxAgent.DropboxInstallStatus.LoginSucceeded)
                    return m_Phase;
                return m_Phase == InstallPhase.NotStarted && oldPC != DropboxAgent.DropboxInstallStatus.Installing ? m_Phase : InstallPhase.Installing;
            }
            private set { m_Phase = value; }
        }

        public string Token { get; set; }

        /// <summary>
        /// The old PC's install status, as it last reported it.
        /// </summary>
        public string OldPCStatus { get; set; }

        public event Action InstallFinished;

        /// <summary>
        /// Installs in the background with the sign-in; InstallFinished tells when it ended.
        /// </summary>
        public void DownloadAndInstallDropboxClient()
        {
            Phase = InstallPhase.Installing;
            string token = Token;
            ThreadPool.QueueUserWorkItem(state =>
            {
                DropboxAgent.Instance.Install(token);
                Phase = GetDropboxInstallStatus() == DropboxAgent.DropboxInstallStatus.LoginSucceeded ? InstallPhase.Finished : InstallPhase.Failed;
                InstallFinished?.Invoke();
            });
        }

        public DropboxAgent.DropboxInstallStatus GetDropboxInstallStatus()
        {
            return DropboxAgent.Instance.GetDropboxInstallStatus();
        }

        /// <summary>
        /// Back to the state before any install.
        /// </summary>
        public void Reset()
        {
            Phase = InstallPhase.NotStarted;
            Token = null;
            OldPCStatus = null;
        }
    }
}
