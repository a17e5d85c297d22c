/*
 * Interrupts a transfer between two PeerPc instances and then restarts the new PC's service on the
 * same folders. It checks that the stored backup session can be listed, rejected for another old
 * PC, loaded and resumed. The store is an SQLite file named by StoreName. The test opens it
 * directly to add a second session, and puts a directory in its place to make a store that cannot
 * be opened. The last checks cover a file kept locally, a file missing on the old PC until the
 * retry, and the session being dropped once done.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dmService.Tests
{
    public class RecoverTests
    {
        /// <summary>
        /// Lowercase hex of the SHA-256 of the user name, a '|' and the fixed suffix, followed by
        /// ".db". The test reaches the service's store only if this matches the name the service
        /// gives it.
        /// </summary>
        private static string StoreName(string user)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(user + "|LDM_9D1C1645-88B4-4961-89E6-438D4915DD97")).Select(b => b.ToString("x2"))) + ".db";
        }

        [Fact]
        public void AnInterruptedTransferIsResumedFromItsBackupSession()
        {
            using (var old = PairingTests.StartOldPc(prepare: home =>
            {
                File.WriteAllText(Path.Combine(home, "Documents", "a-first.txt"), "first");
                File.WriteAllText(Path.Combine(home, "Documents", "z.txt"), "last");
                File.WriteAllText(Path.Combine(home, "Documents", "zz-gone.txt"), "gone");
                // 512L << 20 is 536,870,912 bytes, set without writing any data.
                using (var big = File.Create(Path.Combine(home, "Documents", "big.bin")))
                    big.SetLength(512L << 20);
            }))
            {
                string root;
                using (var newPc = PeerPc.Start("new"))
                {
                    root = newPc.Root;
                    newPc.Send("DATA_TRANSFER_SESSION_ID user1");
                    // A user with no stored sessions gets an empty JSON array.
                    Assert.Equal("[]", newPc.WaitFor("BackupSessionHeaders"));
                    TransferTests.PairAndChoose(old, newPc, "0", "no|yes|no");
                    newPc.Send("PAGE_SHOW_HIDE NewPCTransferPage_Show");
                    // The occupied-files payload goes back as the STOP_CURRENT_TRANSFER argument,
                    // and files then start to arrive. The transfer is cut by StopService once
                    // a-first.txt exists.
                    newPc.Send("STOP_CURRENT_TRANSFER " + newPc.WaitFor("FilesOccupiedResponse"));
                    ServiceProcess.WaitUntil(() => File.Exists(Path.Combine(newPc.Home, "Documents", "a-first.txt")), 20000, "nothing arrived");
                    // StopService sends SIGTERM and sets keep, so Dispose leaves root in place for
                    // the second PeerPc.Start below.
                    newPc.StopService();
                }
                Assert.Equal("LosingConnection", old.WaitFor("DeviceConnectionStatus"));
                // The old PC reports the loss first and then gives up within 30 seconds. Only
                // after that is zz-gone.txt moved away, so the resumed transfer cannot find it.
                Assert.Equal("Disconnected", old.WaitFor("DeviceConnectionStatus", 30000));
                string gone = Path.Combine(old.Home, "Documents", "zz-gone.txt");
                File.Move(gone, gone + ".away");

                // A second stored session, of another old PC.
                using (var store = new Mono.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(root, "data", "MigrationAssistant", "Migration", StoreName("user1"))))
                {
                    store.Open();
                    // Copies the existing rows under id 'other' and owner 'other-pc', so the same
                    // user now has a second session.
                    new Mono.Data.Sqlite.SqliteCommand("INSERT INTO sessions SELECT 'other', 'other-pc', custom, file_count, total_size, '0' FROM sessions", store).ExecuteNonQuery();
                }

                using (var newPc = PeerPc.Start("new", root: root))
                {
                    // A store that cannot be opened.
                    Directory.CreateDirectory(Path.Combine(newPc.DataDir, "Migration", StoreName("baduser")));
                    newPc.Send("DATA_TRANSFER_SESSION_ID baduser");
                    Assert.Equal("databaseUnavailable", newPc.WaitFor("BackupSessionHeaders"));

                    newPc.Send("DATA_TRANSFER_SESSION_ID user1");
                    var headers = JArray.Parse(newPc.WaitFor("BackupSessionHeaders"));
                    Assert.Equal(2, headers.Count);
                    var header = (JObject)headers.First(session => (string)session["SessionOwnner"] != "other-pc");
                    Assert.Equal(6, (long)header["FileCount"]);
                    // Local content written before the resume; the end checks that the resume does
                    // not overwrite it.
                    File.WriteAllText(Path.Combine(newPc.Home, "Documents", "a-first.txt"), "local");

                    // The other old PC's session does not match this one: declining drops it.
                    newPc.Send("LOAD_BACKUP_SESSION_TO_RECOVER_CMD other");
                    newPc.Send("DATA_TRANSFER_KEY share-key");
                    newPc.Send("PAGE_SHOW_HIDE NewPCDiscoveryPage_Show");
                    newPc.Send("DATA_DISCOVERY_KEY 1234");
                    newPc.Send("UPDATE_REACHABLE_IP_LIST [16777343]");
                    newPc.Send("SEARCH_BACKUP_SESSION_IN_DATABASE");
                    // Loading the other session and connecting to this old PC gives unmatched.
                    // Answering no drops that session, so one header is left: the original one.
                    Assert.Equal("unmatched", newPc.WaitFor("ValidateTargetBackupSessionResult"));
                    newPc.Send("TRANSFER_JUDGE_BACKUPSESSION_MATCHED_RESULT no");
                    newPc.Send("DATA_TRANSFER_SESSION_ID user1");
                    Assert.Equal((string)header["SessionId"], (string)JArray.Parse(newPc.WaitFor("BackupSessionHeaders")).Single()["SessionId"]);

                    newPc.Send("LOAD_BACKUP_SESSION_TO_RECOVER_CMD " + header["SessionId"]);
                    newPc.Send("PAGE_SHOW_HIDE NewPCScanPage_Show");
                    newPc.Send("REQUEST_SCAN_START");
                    newPc.WaitFor("RecentFilesInfo");
                    newPc.Send("BACKUP_SESSION_CHOSEN_TO_RECOVER");
                    Assert.Equal("yes", newPc.WaitFor("ReportLoadBackupSessionResult"));
                    newPc.Send("PAGE_SHOW_HIDE NewPCTransferPage_Show");
                    // "false" because zz-gone.txt is missing; the result lists exactly that path,
                    // and the session stays while the file is still owed.
                    Assert.Equal("false", newPc.WaitFor("TransferFinished", 60000));
                    newPc.Send("PAGE_SHOW_HIDE NewPCTransferResultPage_Show");
                    Assert.Equal(gone, (string)JArray.Parse(newPc.WaitFor("TransferResult")).Single());
                    newPc.Send("DATA_TRANSFER_SESSION_ID user1");
                    Assert.Single(JArray.Parse(newPc.WaitFor("BackupSessionHeaders")));

                    // The file is back: the retry brings it and the session, all done, is dropped.
                    File.Move(gone + ".away", gone);
                    newPc.Send("RETRY_COPY_SESSION_ID");
                    Assert.Equal("true", newPc.WaitFor("TransferFinished", 30000));

                    Assert.Equal("local", File.ReadAllText(Path.Combine(newPc.Home, "Documents", "a-first.txt")));
                    Assert.Equal(512L << 20, new FileInfo(Path.Combine(newPc.Home, "Documents", "big.bin")).Length);
                    Assert.Equal("hello", File.ReadAllText(Path.Combine(newPc.Home, "Documents", "sub", "a.txt")));
                    Assert.Equal("last", File.ReadAllText(Path.Combine(newPc.Home, "Documents", "z.txt")));
                    Assert.Equal("gone", File.ReadAllText(Path.Combine(newPc.Home, "Documents", "zz-gone.txt")));

                    // Every file done: the session is dropped.
                    newPc.Send("DATA_TRANSFER_SESSION_ID user1");
                    Assert.Equal("[]", newPc.WaitFor("BackupSessionHeaders"));
                    newPc.Send("PAGE_SHOW_HIDE PCRecognitionPage_Show");
                    newPc.Send("PAGE_SHOW_HIDE PCRecognitionPage_Show");
                    Assert.Equal("[]", newPc.WaitFor("BackupSessionHeaders"));
                }
            }
        }
    }
}
