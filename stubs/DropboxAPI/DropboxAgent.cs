// Stand-in for the cloud client's installer and sign-in, which are not on this machine: it installs
// nothing, but walks the install states, keeps the sign-in it is given and records each launch of
// the client in <CommonApplicationData>/Evritra/MigrationAssistant/Dropbox/launches.log.
using System;
using System.IO;
using System.Threading;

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
        private volatile DropboxInstallStatus m_Status = DropboxInstallStatus.NotInstalled;

        public static DropboxAgent Instance
        {
            get { return instance; }
        }

        public string Token { get; private set; }

        public DropboxInstallStatus GetDropboxInstallStatus()
        {
            return m_Status;
        }

        /// <summary>
        /// Installs for two seconds, then signs in with the token; without one the install fails
        /// and the client stays not installed.
        /// </summary>
        public void Install(string token)
        {
            m_Status = DropboxInstallStatus.InstallingClient;
            Thread.Sleep(2000);
            Token = token;
            m_Status = string.IsNullOrEmpty(token) ? DropboxInstallStatus.NotInstalled : DropboxInstallStatus.LoginSucceeded;
        }

        public void Launch()
        {
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Evritra", "MigrationAssistant", "Dropbox", "launches.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            File.AppendAllText(log, DateTime.Now.ToString("o") + Environment.NewLine);
        }
    }
}
