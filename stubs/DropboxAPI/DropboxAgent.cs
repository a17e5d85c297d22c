// Stand-in for the cloud client's installer and sign-in, which are not on this machine.
using System;

namespace Evritra.DropboxAPI
{
    public class DropboxAgent
    {
        public enum DropboxInstallStatus
        {
            NotInstalled,
            NotInstalledYet = NotInstalled,
            InstallingClient,
            Installing = InstallingClient,
            InstallCorrupted,
            Failed = InstallCorrupted,
            LoginSucceeded,
            Finished = LoginSucceeded
        }

        private static readonly DropboxAgent instance = new DropboxAgent();

        public static DropboxAgent Instance
        {
            get { return instance; }
        }

        public DropboxInstallStatus GetDropboxInstallStatus()
        {
            throw new NotImplementedException("Cloud-client migration (the Dropbox path)");
        }
    }
}
