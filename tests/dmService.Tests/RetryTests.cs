/*
 * Covers the retry path after a transfer leaves files behind: a retry sent before any transfer, a
 * failed-file retry that is aborted and then run to the end, and a download cut by dropping the
 * TCP link. PairAndChooseDocuments passes the documents choice and an optional callback to
 * TransferTests.PairAndChoose, then shows the transfer page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dmService.Tests
{
    public class RetryTests
    {
        private static void PairAndChooseDocuments(PeerPc old, PeerPc newPc, Action connected = null)
        {
            TransferTests.PairAndChoose(old, newPc, "0", "no|yes|no", connected);
            newPc.Send("PAGE_SHOW_HIDE NewPCTransferPage_Show");
        }

        [Fact]
        public void FailedFilesAreRetriedAsAPackAndAnAbortStopsTheRetry()
        {
            // A fixed seed makes the 5 MiB content repeatable; it is compared byte for byte at the
            // end.
            var random = new Random(1);
            var late = new byte[5 << 20];
            random.NextBytes(late);
            using (var old = PairingTests.StartOldPc(prepare: home =>
            {
                File.WriteAllBytes(Path.Combine(home, "Documents", "late.bin"), late);
                File.WriteAllText(Path.Combine(home, "Documents", "mail.pst"), "mail");
            }))
            using (var newPc = PeerPc.Start("new"))
            {
                // A retry before any transfer has nothing to retry: no answer, and nothing left behind to report the transfer's end.
                PairAndChooseDocuments(old, newPc, () =>
                {
                    newPc.Send("PAGE_SHOW_HIDE NewPCTransferResultPage_Show");
                    Assert.Equal("[]", newPc.WaitFor("TransferResult"));
                    newPc.Send("RETRY_COPY_SESSION_ID");
                });
                string pst = Path.Combine(old.Home, "Documents", "mail.pst");
                string lateFile = Path.Combine(old.Home, "Documents", "late.bin");
                // mail.pst stays open with FileShare.ReadWrite while late.bin is moved away during
                // the transfer. Both files fail, so the result lists exactly those two paths.
                using (File.Open(pst, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    string occupied = newPc.WaitFor("FilesOccupiedResponse");
                    File.Move(lateFile, lateFile + ".away");
                    newPc.Send("STOP_CURRENT_TRANSFER " + occupied);
                    Assert.Equal("false", newPc.WaitFor("TransferFinished", 30000));
                    // The failed transfer reports its end once. A second TransferFinished within 3
                    // seconds would fail the test.
                    Assert.Throws<TimeoutException>(() => newPc.WaitFor("TransferFinished", 3000));
                }
                File.Move(lateFile + ".away", lateFile);

                newPc.Send("PAGE_SHOW_HIDE NewPCTransferResultPage_Show");
                // Paths are sorted, so the comparison does not depend on the order of the result.
                Assert.Equal(new[] { lateFile, pst }, JArray.Parse(newPc.WaitFor("TransferResult")).Select(id => (string)id).OrderBy(id => id));
                newPc.Send("RETRY_COPY_SESSION_ID");
                newPc.Send("RETRY_COPY_ABORT");
                Assert.Equal("false", newPc.WaitFor("TransferFinished", 30000));
                // The aborted retry's end is reported once.
                Assert.Throws<TimeoutException>(() => newPc.WaitFor("TransferFinished", 3000));

                newPc.Send("RETRY_COPY_SESSION_ID");
                Assert.Equal("true", newPc.WaitFor("TransferFinished", 30000));
                Assert.Equal(late, File.ReadAllBytes(Path.Combine(newPc.Home, "Documents", "late.bin")));
                Assert.Equal("mail", File.ReadAllText(Path.Combine(newPc.Home, "Documents", "mail.pst")));
                string packs = Path.Combine(old.DataDir, "Migration", "Compression");
                // The old PC's Compression folder must be gone or empty once the retry has
                // finished.
                ServiceProcess.WaitUntil(() => !Directory.Exists(packs) || Directory.GetFiles(packs).Length == 0, 10000, "a pack is left on the old PC");
            }
        }

        [Fact]
        public void ADownloadCutByALostLinkIsAskedForAgain()
        {
            using (var old = PairingTests.StartOldPc(prepare: home =>
            {
                using (var big = File.Create(Path.Combine(home, "Documents", "big.bin")))
                    big.SetLength(256L << 20);
            }))
            using (var newPc = PeerPc.Start("new"))
            {
                PairAndChooseDocuments(old, newPc);
                // The link is dropped only after the first TransferProgress, so the cut falls
                // while the 256 MiB file is downloading. The transfer must still finish with true.
                newPc.Send("STOP_CURRENT_TRANSFER " + newPc.WaitFor("FilesOccupiedResponse"));
                newPc.WaitFor("TransferProgress");
                Process.Start("ss", "-K dst 127.0.0.1 dport = 48620").WaitForExit();
                Assert.Equal("true", newPc.WaitFor("TransferFinished", 60000));
                // The old PC's log must show a Session_Retry_Request, and the file must arrive at
                // its full size.
                Assert.Contains(":Session_Retry_Request ", old.Log());
                Assert.Equal(256L << 20, new FileInfo(Path.Combine(newPc.Home, "Documents", "big.bin")).Length);
            }
        }
    }
}
