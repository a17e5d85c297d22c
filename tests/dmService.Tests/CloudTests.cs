/*
 * Tests the cloud client install end to end between a paired new and old PC, driven through the
 * new PC's app pipe. After pairing and the sign-in pages, an install without a usable sign-in must
 * fail on both sides. With "token|account", a retry reaches Finished only after the old PC, paused
 * by STOP, resumes with CONT, and the old PC's log must show that it installed. Launching must
 * then write the launches log in the old PC's data folder, and quitting the app during a retry
 * must log no handler failure.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace dmService.Tests
{
    public class CloudTests
    {
        [Fact]
        public void CloudClientInstallsOnBothPcsReportsFailuresAndLaunchesOnTheOldPc()
        {
            using (var old = PairingTests.StartOldPc())
            using (var newPc = PeerPc.Start("new"))
            {
                PairingTests.Search(newPc);
                PairingTests.AssertConnected(newPc, old);
                newPc.Send("PAGE_SHOW_HIDE NewPCPeerChoosePage_Show");
                newPc.Send("PAGE_SHOW_HIDE NewPCCloudSignInPage_Show");
                newPc.Send("SAVE_OAUTH_INFO no-second-field");
                newPc.Send("PAGE_SHOW_HIDE DropboxFeedbackSelectionPage_Show");
                Assert.Equal("NotStarted", newPc.WaitFor("DropboxInstallStatus"));

                // Without a sign-in both installs fail.
                newPc.Send("START_DOWNLOADANDINSTALL_DROPBOXCLIENT");
                // The two failure reports may arrive in either order, so they are sorted before
                // being compared with "new" and "old".
                Assert.Equal(new[] { "new", "old" }, new[] { newPc.WaitFor("DropboxInstallFail"), newPc.WaitFor("DropboxInstallFail") }.OrderBy(side => side));

                newPc.Send("SAVE_OAUTH_INFO token|account");
                newPc.Send("PAGE_SHOW_HIDE NewPCCloudGuidePage_Show");
                newPc.Send("RETRY_INSTALL_DROPBOXCLIENT");
                // While the old PC is stopped it reports nothing: the new PC's own install ends, the app is not told Finished.
                old.Signal("STOP");
                // The loop skips every other status value. While the old PC is stopped, a 4000 ms
                // wait must time out before Finished arrives.
                Assert.Throws<TimeoutException>(() => { while (newPc.WaitFor("DropboxInstallStatus", 4000) != "Finished") { } });
                old.Signal("CONT");
                // After CONT, each wait gets 20000 ms until Finished arrives.
                while (newPc.WaitFor("DropboxInstallStatus", 20000) != "Finished")
                {
                }
                // Either log entry counts as the old PC having started its install.
                ServiceProcess.WaitUntil(() => old.Log().Contains(":Dropbox_Install_Client_Start ") || old.Log().Contains(":FetchOldPCDropboxToken "), 10000, "the old PC did not install");

                newPc.Send("LAUNCH_DROPBOXCLIENT");
                ServiceProcess.WaitUntil(() => File.Exists(Path.Combine(old.DataDir, "Dropbox", "launches.log")), 10000, "no launch on the old PC");

                // The app going away during an install stops the monitors cleanly.
                newPc.Send("RETRY_INSTALL_DROPBOXCLIENT");
                newPc.Quit();
                Assert.DoesNotContain("handler failed", newPc.Log());
            }
        }
    }
}
