using System;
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
    /// The cloud client's install state, shared by both PCs.
    /// </summary>
    public class EvritraDropboxModel
    {
        private const string CloudIssue = "Cloud-client migration (the Dropbox path)";
        private static readonly EvritraDropboxModel instance = new EvritraDropboxModel();

        public static EvritraDropboxModel Instance
        {
            get { return instance; }
        }

        public static void LaunchDropboxClient()
        {
            throw new NotImplementedException(CloudIssue);
        }

        public InstallPhase Phase { get; private set; }

        public string Token { get; set; }

        public string OldPCStatus { get; set; }

        public event Action InstallFinished;

        public void DownloadAndInstallDropboxClient()
        {
            throw new NotImplementedException(CloudIssue);
        }

        public DropboxAgent.DropboxInstallStatus GetDropboxInstallStatus()
        {
            throw new NotImplementedException(CloudIssue);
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
