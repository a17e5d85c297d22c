using System.Diagnostics;
using System.IO;
using Xunit;

namespace dmService.Tests
{
    public class PairingTests
    {
        private const string Loopback = "[16777343]";

        /// <summary>
        /// HOME gets a fixed set of files before the service starts. prepare runs after them, so
        /// callers can add files or overwrite these. The four messages pick the old side, set the
        /// transfer key and PIN, and show the discovery page; the method then waits up to 20
        /// seconds for the listening line in the log.
        /// </summary>
        internal static PeerPc StartOldPc(string pin = "1234", System.Action<string> prepare = null)
        {
            var old = PeerPc.Start("old", home =>
            {
                Directory.CreateDirectory(Path.Combine(home, "Documents", "sub"));
                File.WriteAllText(Path.Combine(home, "Documents", "sub", "a.txt"), "hello");
                File.WriteAllText(Path.Combine(home, "notes.txt"), "notes");
                Directory.CreateDirectory(Path.Combine(home, ".config", "Evritra", "Settings"));
                File.WriteAllText(Path.Combine(home, ".config", "Evritra", "Settings", "TimeZone.xml"), "<tz/>");
                if (prepare != null)
                    prepare(home);
            });
            old.Send("INITIALIZE_SELECTED_SIDE old");
            old.Send("DATA_TRANSFER_KEY share-key");
            old.Send("DATA_DISCOVERY_KEY " + pin);
            old.Send("PAGE_SHOW_HIDE OldPCDiscoveryPage_Show");
            ServiceProcess.WaitUntil(() => old.Log().Contains("Listening for peers"), 20000, "the old PC does not listen");
            return old;
        }

        internal static void Search(PeerPc newPc, string pin = "1234", string key = "share-key")
        {
            newPc.Send("INITIALIZE_SELECTED_SIDE new");
            newPc.Send("TRANSFER_TYPE_INIT_RESPONSE pc");
            newPc.Send("DATA_TRANSFER_KEY " + key);
            newPc.Send("PAGE_SHOW_HIDE NewPCDiscoveryPage_Show");
            newPc.Send("DATA_DISCOVERY_KEY " + pin);
            newPc.Send("UPDATE_REACHABLE_IP_LIST " + Loopback);
            newPc.Send("SEARCH_BACKUP_SESSION_IN_DATABASE");
        }

        internal static void AssertConnected(PeerPc newPc, PeerPc old)
        {
            // WaitFor takes the next message of that name, so the first ConnectDevice must be
            // Connecting and the second the connected one. Other messages stay queued for later
            // calls.
            Assert.Equal("Connecting", newPc.WaitFor("ConnectDevice"));
            Assert.StartsWith("Connected, ", newPc.WaitFor("ConnectDevice"));
            Assert.Equal("Connected", old.WaitFor("DeviceConnectionStatus"));
        }

        [Fact]
        public void OldPcCapturesAndThePcsPairExchangeInfoAndDisconnect()
        {
            using (var old = StartOldPc())
            using (var newPc = PeerPc.Start("new"))
            {
                // Capture starts without any scan message from the test. Both scan lines must be
                // logged before the capture files are checked.
                ServiceProcess.WaitUntil(() => old.Log().Contains("Scanning of Recent File finish") && old.Log().Contains("Scanning of settings finish"), 20000, "no capture");
                Assert.True(File.Exists(Path.Combine(old.DataDir, "Migration", "Capture", "settings", "TimeZone.xml")));
                Assert.True(File.Exists(Path.Combine(old.DataDir, "Migration", "Capture", "settingsForCountSize.gz")));

                Search(newPc);
                AssertConnected(newPc, old);
                string oldInfo = newPc.WaitFor("PCInfoTargetMessage");
                Assert.Equal(3, oldInfo.Split('|').Length);
                Assert.Equal("skip", newPc.WaitFor("ValidateTargetBackupSessionResult"));

                // Commands of the new PC show in the old app's interaction list.
                newPc.Send("REQUEST_SCAN_START");
                Assert.Contains("\"Cmd\":4", old.WaitFor("InteractiveListChanged"));

                // "retry" drops the connection and searches again.
                newPc.Send("TRANSFER_JUDGE_BACKUPSESSION_MATCHED_RESULT retry");
                // The retry shows on the old PC as a manual disconnect and then a new connection,
                // with no new search sent by the test.
                Assert.Equal("ManuallyDisconnected", old.WaitFor("DeviceConnectionStatus"));
                Assert.Equal("Connected", old.WaitFor("DeviceConnectionStatus"));

                old.Send("PAGE_SHOW_HIDE OldPCDiscoveryPage_Hide");
                old.Send("PAGE_SHOW_HIDE OldPCReadyPage_Show");
                Assert.Equal(oldInfo, old.WaitFor("NewPCInfoChanged"));

                // A link that drops is recovered.
                Process.Start("ss", "-K dst 127.0.0.1 dport = 48620").WaitForExit();
                Assert.Equal("LosingConnection", old.WaitFor("DeviceConnectionStatus"));
                Assert.Equal("Connected", old.WaitFor("DeviceConnectionStatus"));

                newPc.Send("PIPE_DISCONNECT_CMD");
                Assert.Equal("ManuallyDisconnected", old.WaitFor("DeviceConnectionStatus"));

                // The new app going away ends the connection too.
                old.Send("PAGE_SHOW_HIDE OldPCReadyPage_Hide");
                old.Send("PAGE_SHOW_HIDE OldPCDiscoveryPage_Show");
                newPc.Send("PAGE_SHOW_HIDE NewPCDiscoveryPage_Show");
                newPc.Send("DATA_DISCOVERY_KEY 1234");
                newPc.Send("SEARCH_BACKUP_SESSION_IN_DATABASE");
                Assert.Equal("Connected", old.WaitFor("DeviceConnectionStatus"));
                // Closing the app's stdin ends the app, which closes its pipe. The old PC must see
                // this as a manual disconnect.
                newPc.Quit();
                Assert.Equal("ManuallyDisconnected", old.WaitFor("DeviceConnectionStatus"));
            }
        }

        [Fact]
        public void WrongKeysSecondPcAndNoOldPcAreRefused()
        {
            using (var old = StartOldPc())
            using (var first = PeerPc.Start("new1"))
            using (var second = PeerPc.Start("new2"))
            {
                // A wrong share key: the old PC refuses.
                Search(first, key: "wrong-key");
                Assert.Equal("Connecting", first.WaitFor("ConnectDevice"));
                Assert.Equal("Failed", first.WaitFor("ConnectDevice"));
                first.Send("DATA_TRANSFER_KEY share-key");
                first.Send("SEARCH_BACKUP_SESSION_IN_DATABASE");
                AssertConnected(first, old);

                // A wrong pin, then a second new PC while one is connected.
                Search(second, pin: "9999");
                second.WaitFor("PinCodeError");
                second.Send("DATA_DISCOVERY_KEY 1234");
                second.Send("SEARCH_BACKUP_SESSION_IN_DATABASE");
                Assert.Equal("Connecting", second.WaitFor("ConnectDevice"));
                Assert.Equal("Failed", second.WaitFor("ConnectDevice"));

                // No old PC answers once it stops announcing; an aborted search reports nothing.
                old.Send("PAGE_SHOW_HIDE OldPCDiscoveryPage_Hide");
                // Gives the old PC a second to stop announcing. The search that follows must end
                // in ConnectError within 20 seconds.
                System.Threading.Thread.Sleep(1000);
                second.Send("SEARCH_BACKUP_SESSION_IN_DATABASE");
                second.WaitFor("ConnectError", 20000);
                second.Send("SEARCH_BACKUP_SESSION_IN_DATABASE");
                second.Send("ABORT_SEARCH_BACKUP_SESSION_IN_DATABASE");
                // An aborted search must send no ConnectError for 13 seconds, so the
                // TimeoutException from WaitFor is the passing outcome.
                Assert.Throws<System.TimeoutException>(() => second.WaitFor("ConnectError", 13000));
            }
        }
    }
}
