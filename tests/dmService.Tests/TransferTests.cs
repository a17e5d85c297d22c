/*
 * Drives whole migrations between two peer service instances, an old and a new PC, each with a
 * home directory filled by a callback before start. PairAndChoose pairs them, runs a scan and
 * sends the settings and fast-migration choices. StartDownload answers the occupied-file report
 * with STOP_CURRENT_TRANSFER, after which the tests wait for TransferFinished. The tests then
 * inspect the new home for copied files and settings. They also read the old PC's log, where
 * EndsOfTransfer counts the lines that mark an ended session.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dmService.Tests
{
    public class TransferTests
    {
        /// <summary>
        /// Builds the settings store on a home: wallpaper.xml plus a wallpaper folder holding a
        /// three-byte image, and an accessibility.xml that the first test expects not to be copied
        /// because it was not chosen.
        /// </summary>
        private static void WriteSettings(string home)
        {
            string store = Path.Combine(home, ".config", "Evritra", "Settings");
            Directory.CreateDirectory(Path.Combine(store, "wallpaper"));
            File.WriteAllText(Path.Combine(store, "wallpaper.xml"), "<wallpaper/>");
            File.WriteAllBytes(Path.Combine(store, "wallpaper", "w.png"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(store, "accessibility.xml"), "<accessibility/>");
        }

        /// <summary>
        /// Pairs, scans and chooses the system folders and the settings given (SettingsType flags).
        /// </summary>
        internal static void PairAndChoose(PeerPc old, PeerPc newPc, string settings, string fast = "no|yes|yes", Action connected = null)
        {
            // The steps run in a fixed order: pairing is confirmed, the scan starts, and the
            // choices are sent only after the first RecentFilesInfo. The method then waits for a
            // second RecentFilesInfo and a FastMigrationChosenResponse before returning.
            PairingTests.Search(newPc);
            PairingTests.AssertConnected(newPc, old);
            // The optional callback runs after the connection is confirmed and before the scan
            // page is shown.
            if (connected != null)
                connected();
            newPc.Send("PAGE_SHOW_HIDE NewPCScanPage_Show");
            newPc.Send("REQUEST_SCAN_START");
            newPc.WaitFor("RecentFilesInfo");
            newPc.Send("MIGRATION_METHOD_CHOSEN " + settings);
            newPc.Send("FAST_MIGRATION_CHOSEN " + fast);
            newPc.WaitFor("RecentFilesInfo");
            newPc.WaitFor("FastMigrationChosenResponse");
        }

        [Fact]
        public void FilesAndChosenSettingsArriveAndOccupiedFilesAreSkipped()
        {
            // Adds settings, a 300000-byte picture whose bytes cycle 0 to 255, and a mail.pst. The
            // test writes into Documents without creating it and reads Documents/sub/a.txt later,
            // so StartOldPc must already provide both.
            using (var old = PairingTests.StartOldPc(prepare: home =>
            {
                WriteSettings(home);
                Directory.CreateDirectory(Path.Combine(home, "Pictures"));
                File.WriteAllBytes(Path.Combine(home, "Pictures", "p.jpg"), Enumerable.Range(0, 300000).Select(i => (byte)i).ToArray());
                File.WriteAllText(Path.Combine(home, "Documents", "mail.pst"), "mail");
            }))
            using (var newPc = PeerPc.Start("new"))
            {
                PairAndChoose(old, newPc, "5");
                string pst = Path.Combine(old.Home, "Documents", "mail.pst");
                // While mail.pst is held open, the test expects the service to report it as
                // occupied, in a JSON array whose element 1 is the file's path.
                using (File.Open(pst, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    newPc.Send("PAGE_SHOW_HIDE NewPCTransferPage_Show");
                    var occupied = JArray.Parse(newPc.WaitFor("FilesOccupiedResponse"));
                    Assert.Equal(pst, (string)occupied[1]);
                    // Checking again with element 0 and the path must return an identical array,
                    // so the file still counts as occupied while the handle stays open.
                    newPc.Send("CHECK_FILE_OCCUPIED " + new JArray(occupied[0], pst).ToString(Newtonsoft.Json.Formatting.None));
                    Assert.Equal(occupied.ToString(), JArray.Parse(newPc.WaitFor("FilesOccupiedResponse")).ToString());
                    // Sending the occupied list back lets the transfer proceed; the finish reply
                    // is expected to be "false" because one file was skipped.
                    newPc.Send("STOP_CURRENT_TRANSFER " + occupied.ToString(Newtonsoft.Json.Formatting.None));
                    Assert.Equal("false", newPc.WaitFor("TransferFinished", 30000));
                }

                // Byte-for-byte equality covers both the small text file and the 300000-byte
                // picture.
                foreach (var file in new[] { "Documents/sub/a.txt", "Pictures/p.jpg" })
                    Assert.Equal(File.ReadAllBytes(Path.Combine(old.Home, file)), File.ReadAllBytes(Path.Combine(newPc.Home, file)));
                Assert.False(File.Exists(Path.Combine(newPc.Home, "Documents", "mail.pst")));
                string store = Path.Combine(newPc.Home, ".config", "Evritra", "Settings");
                Assert.Equal("<wallpaper/>", File.ReadAllText(Path.Combine(store, "wallpaper.xml")));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(store, "wallpaper", "w.png")));
                // This test never writes TimeZone.xml with <tz/>, so the file must come from
                // StartOldPc's setup of the old home.
                Assert.Equal("<tz/>", File.ReadAllText(Path.Combine(store, "TimeZone.xml")));
                Assert.False(File.Exists(Path.Combine(store, "accessibility.xml")));

                newPc.Send("PAGE_SHOW_HIDE NewPCTransferResultPage_Show");
                // The result lists exactly one id, the skipped pst, by its path on the old PC.
                Assert.Equal(new[] { pst }, JArray.Parse(newPc.WaitFor("TransferResult")).Select(id => (string)id));
                // Either log marker is accepted as the old PC's sign that the session ended.
                ServiceProcess.WaitUntil(() => old.Log().Contains("received========================================================:CompleteTransferSession")
                    || old.Log().Contains("received========================================================:Transfer_Data_End"), 10000, "no end of the transfer on the old PC");
            }
        }

        [Fact]
        public void AChosenSettingTheOldPcLacksSpoilsNoSettingOfTheNewPc()
        {
            using (var old = PairingTests.StartOldPc())
            using (var newPc = PeerPc.Start("new", home =>
            {
                // The new PC starts with its own wallpaper.xml, and the final assertion requires
                // that file to be left as "<mine/>".
                Directory.CreateDirectory(Path.Combine(home, ".config", "Evritra", "Settings"));
                File.WriteAllText(Path.Combine(home, ".config", "Evritra", "Settings", "wallpaper.xml"), "<mine/>");
            }))
            {
                // Wallpaper and time zone: the old PC has no wallpaper.xml to compress.
                PairAndChoose(old, newPc, "5");
                StartDownload(newPc);
                Assert.Equal("true", newPc.WaitFor("TransferFinished", 30000));
                Assert.Equal("hello", File.ReadAllText(Path.Combine(newPc.Home, "Documents", "sub", "a.txt")));
                Assert.Equal("<mine/>", File.ReadAllText(Path.Combine(newPc.Home, ".config", "Evritra", "Settings", "wallpaper.xml")));
            }
        }

        /// <summary>
        /// Shows the transfer page, waits for the occupied-file reply and sends it back unchanged
        /// with STOP_CURRENT_TRANSFER; the raw reply is returned to the caller.
        /// </summary>
        private static string StartDownload(PeerPc newPc)
        {
            newPc.Send("PAGE_SHOW_HIDE NewPCTransferPage_Show");
            string occupied = newPc.WaitFor("FilesOccupiedResponse");
            newPc.Send("STOP_CURRENT_TRANSFER " + occupied);
            return occupied;
        }

        private static int EndsOfTransfer(PeerPc old)
        {
            // Counts log lines that end in either end marker followed by a space; a count taken
            // before a cancel and another taken after show whether a new end was logged.
            return old.Log().Split('\n').Count(line => line.EndsWith(":CompleteTransferSession ") || line.EndsWith(":Transfer_Data_End "));
        }

        [Fact]
        public void AFullDiskLocksTheMigration()
        {
            // 2 << 20 gives 2097152 zero bytes, sized to exceed the new PC's "1m" home.
            using (var old = PairingTests.StartOldPc(prepare: home =>
                File.WriteAllBytes(Path.Combine(home, "Documents", "large.bin"), new byte[2 << 20])))
            using (var newPc = PeerPc.Start("new", homeSize: "1m"))
            {
                PairAndChoose(old, newPc, "0", "no|yes|no");
                StartDownload(newPc);
                // The lock-failure reply carries the new PC's home path.
                Assert.Equal(newPc.Home, newPc.WaitFor("MigrationLockFailed", 30000));
            }
        }

        [Fact]
        public void PauseResumeCancelAndAVanishedFile()
        {
            using (var old = PairingTests.StartOldPc(prepare: home =>
            {
                File.WriteAllText(Path.Combine(home, "Documents", "gone.txt"), "gone");
                // SetLength gives big.bin 128L << 20 = 134217728 bytes, large enough that the
                // pause below lands before the download completes.
                using (var big = File.Create(Path.Combine(home, "Documents", "big.bin")))
                    big.SetLength(128L << 20);
            }))
            using (var newPc = PeerPc.Start("new"))
            {
                PairAndChoose(old, newPc, "0", "no|yes|no");
                newPc.Send("PAGE_SHOW_HIDE NewPCTransferPage_Show");
                string occupied = newPc.WaitFor("FilesOccupiedResponse");
                // gone.txt is deleted after the occupied check but before the transfer is started,
                // so it vanishes from a file list that was already planned.
                File.Delete(Path.Combine(old.Home, "Documents", "gone.txt"));
                newPc.Send("STOP_CURRENT_TRANSFER " + occupied);
                newPc.Send("PAUSE_TRANSFER");

                // While paused no byte moves.
                string parts = Path.Combine(newPc.DataDir, "Migration", "Download");
                // Sums the sizes of the files in the new PC's Migration/Download folder, or
                // returns 0 while that folder does not exist.
                System.Func<long> downloaded = () => Directory.Exists(parts) ? Directory.GetFiles(parts).Sum(file => new FileInfo(file).Length) : 0;
                // The first sleep lets the pause take hold; the two samples one second apart must
                // then be equal.
                System.Threading.Thread.Sleep(1000);
                long paused = downloaded();
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(paused, downloaded());
                // Being below 134217728 shows the pause landed before the download ended.
                Assert.True(paused < 128L << 20);

                newPc.Send("CONTINUE_TRANSFER");
                Assert.Equal("false", newPc.WaitFor("TransferFinished", 60000));
                // After CONTINUE_TRANSFER the whole 134217728 bytes must arrive, even though the
                // run reports "false" because of the vanished file.
                Assert.Equal(128L << 20, new FileInfo(Path.Combine(newPc.Home, "Documents", "big.bin")).Length);
                Assert.Equal("hello", File.ReadAllText(Path.Combine(newPc.Home, "Documents", "sub", "a.txt")));
                newPc.Send("TRANSFER_COMPLETE_RESULT");
                // The vanished file is the only entry in the result, named by its old-PC path.
                Assert.Equal(new[] { Path.Combine(old.Home, "Documents", "gone.txt") }, JArray.Parse(newPc.WaitFor("TransferResult")).Select(id => (string)id));
                ServiceProcess.WaitUntil(() => EndsOfTransfer(old) > 0, 10000, "no end of the transfer on the old PC");

                // A new round on both PCs, cancelled while it runs: the old PC hears of no end.
                newPc.Send("START_NEW_TRANSFER_WIZARD");
                ServiceProcess.WaitUntil(() => old.Log().Contains(":Session_Start ") || old.Log().Contains(":TransferMore "), 10000, "no new round on the old PC");
                newPc.Send("REQUEST_SCAN_START");
                newPc.WaitFor("RecentFilesInfo");
                // ends is read before this round's download, so the last comparison sees only ends
                // logged after the cancel.
                int ends = EndsOfTransfer(old);
                StartDownload(newPc);
                newPc.Send("CANCEL_TRANSFER");
                Assert.Equal("false", newPc.WaitFor("TransferFinished", 30000));
                // The one-second sleep gives the old PC time to log a late end before the counts
                // are compared.
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(ends, EndsOfTransfer(old));
            }
        }
    }
}
