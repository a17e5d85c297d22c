/*
 * Pairs two PeerPc instances and walks the new PC through scanning: fast-migration totals, the
 * custom file browser and its error codes, the free-space check, and then the settings size and
 * speed test. Json restores escaped newlines before parsing a payload. Category picks one category
 * out of a payload, and FileList requests a file list and parses the reply.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace dmService.Tests
{
    public class ScanTests
    {
        private static JToken Json(string payload)
        {
            // Payloads carry newlines as a backslash followed by n; these are turned back into
            // real newlines before parsing.
            return JToken.Parse(payload.Replace("\\n", "\n"));
        }

        private static JObject Category(JToken info, string type)
        {
            return (JObject)info.First(category => (string)category["type"] == type);
        }

        private static JObject FileList(PeerPc newPc, string id, int category)
        {
            newPc.Send("RESQUEST_GETFILELIST_BY_ITEM {\"ID\":\"" + id + "\",\"Category\":" + category + "}");
            return (JObject)Json(newPc.WaitFor("FileListResponse"));
        }

        [Fact]
        public void ScanFastAndCustomChoiceSizesSpaceAndSpeed()
        {
            using (var old = PairingTests.StartOldPc(prepare: home =>
            {
                File.WriteAllText(Path.Combine(home, "Documents", "old.txt"), "old file");
                // old.txt is dated 60 days back and is not counted as recent: MyDocuments holds
                // only the 5-byte sub/a.txt, with size 5 and childcount 1.
                File.SetLastWriteTime(Path.Combine(home, "Documents", "old.txt"), DateTime.Now.AddDays(-60));
                Directory.CreateDirectory(Path.Combine(home, "Videos"));
                using (var big = File.Create(Path.Combine(home, "Videos", "big.iso")))
                    big.SetLength(10L << 40);
            }))
            using (var newPc = PeerPc.Start("new"))
            {
                PairingTests.Search(newPc);
                PairingTests.AssertConnected(newPc, old);

                newPc.Send("PAGE_SHOW_HIDE NewPCScanPage_Show");
                newPc.Send("REQUEST_SCAN_START");
                var info = Json(newPc.WaitFor("RecentFilesInfo"));
                Assert.Equal(6, info.Count());
                // Before a method is chosen, all six categories report size 0.
                Assert.All(info, category => Assert.Equal(0, (long)category["size"]));

                // Fast migration: recent files of the system folders; a wrong field count is only logged.
                newPc.Send("MIGRATION_METHOD_CHOSEN 4");
                // The two-field form is only logged as invalid; the three-field form is applied.
                newPc.Send("FAST_MIGRATION_CHOSEN yes|no");
                newPc.Send("FAST_MIGRATION_CHOSEN yes|no|yes");
                info = Json(newPc.WaitFor("RecentFilesInfo"));
                Assert.Equal(5, (long)Category(info, "MyDocuments")["size"]);
                Assert.Equal(1, (int)Category(info, "MyDocuments")["childcount"]);
                newPc.WaitFor("FastMigrationChosenResponse");
                Assert.Contains("invalid args for mesage 'FastMigrationChosen'", newPc.Log());
                newPc.Send("REQUEST_TOTAL_FILE_SIZE");
                // The reply is size 5, count 1, and int.MaxValue as its third field.
                Assert.Equal("5|1|" + int.MaxValue, newPc.WaitFor("TransferTotalSize"));

                // Custom migration: the category list, a category, a folder, and the error codes.
                newPc.Send("PAGE_SHOW_HIDE NewPCFileChoose_Show");
                var categories = FileList(newPc, "", 0);
                Assert.Equal(0, (int)categories["Code"]);
                string documentsId = (string)categories["Children"].First(child => (int)child["Category"] == 4)["ID"];
                string videosId = (string)categories["Children"].First(child => (int)child["Category"] == 7)["ID"];
                var documents = FileList(newPc, documentsId, 4);
                Assert.Equal(new[] { "old.txt", "sub" }, documents["Children"].Select(child => (string)child["Name"]));
                string sub = Path.Combine(old.Home, "Documents", "sub");
                Assert.Equal("a.txt", (string)FileList(newPc, sub, 4)["Children"].Single()["Name"]);
                // A file's own path gives code 3, a path that does not exist gives 2, and the
                // unknown category 9 gives 111. A good list has code 0.
                Assert.Equal(3, (int)FileList(newPc, Path.Combine(sub, "a.txt"), 4)["Code"]);
                Assert.Equal(2, (int)FileList(newPc, "/no/such/file", 4)["Code"]);
                Assert.Equal(111, (int)FileList(newPc, "x", 9)["Code"]);

                // Choosing the videos makes the transfer bigger than this PC's free space.
                newPc.Send("RESQUEST_SELECT_FILE_BY_ITEM {\"ID\":\"" + videosId + "\",\"Category\":7,\"Checked\":true}");
                // The 5 bytes already chosen plus the 10 TiB of big.iso.
                Assert.Equal(5 + (10L << 40), (long)Json(newPc.WaitFor("FileSelectResponse"))["Size"]);
                newPc.Send("BACKUP_SESSION_CHOSEN_TO_RECOVER");
                // When the space is short the check answers with the path "/"; once the videos are
                // unchecked it answers yes.
                Assert.Equal("/", newPc.WaitFor("CheckSpaceResult"));
                newPc.Send("RESQUEST_SELECT_FILE_BY_ITEM {\"ID\":\"" + videosId + "\",\"Category\":7,\"Checked\":false}");
                newPc.WaitFor("FileSelectResponse");
                newPc.Send("BACKUP_SESSION_CHOSEN_TO_RECOVER");
                Assert.Equal("yes", newPc.WaitFor("CheckSpaceResult"));

                newPc.Send("RESQUEST_SETTING_SIZE");
                var sizes = Json(newPc.WaitFor("FileSelectResponse"));
                Assert.Equal(5, (long)sizes["Size"]);
                // With the videos unchecked the size is back to 5, and the settings report a
                // nonzero size of their own.
                Assert.True((long)sizes["SystemSettingsSize"] > 0);

                newPc.Send("REQUEST_SPEEDTEST");
                Assert.True(double.Parse(newPc.WaitFor("NetworkSpeedTestFinished")) > 0);
            }
        }
    }
}
