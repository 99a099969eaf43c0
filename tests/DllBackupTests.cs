/*
 * Exercises the backup-history commands through Dll, each test on its own keychain created with
 * one entry in the shared documents folder. A test selects its keychain with recording on or off,
 * then changes files through Keychain and reports each change with an on… command, the way the
 * host does. The counts follow from that: selecting with recording on records a baseline of the
 * header and the entry (two events), and each Rename adds one entry version. The tests then
 * browse, snapshot, restore, import, prune, purge and delete that history and check what each
 * command returns.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Quatetec.Encryption;
using Xunit;

namespace Quatetec.Tests
{
    /// <summary>The backup history jobs through Execute, on keychains made with the real classes.</summary>
    public class DllBackupTests
    {
        /// <summary>
        /// Selected with recording off, so the history starts empty.
        /// </summary>
        [Fact]
        public void SettingsSwitchRecordingForTheSelectedKeychain()
        {
            Dll.CreateKeychain("Switched");
            Dll.Select("Switched", false);
            Assert.Equal(0, (int)Dll.Ok("getBackupHistory")["total"]);
            JToken settings = Dll.Ok("setBackupSettings", new { enabled = true, retentionDays = 30 });
            Assert.Equal(Path.Combine(Dll.Documents, "Backup", ".history"), (string)settings["backupPath"]);
            // switching on records the selected keychain's header and entry at once
            Assert.Equal(2, (int)Dll.Ok("getBackupHistory")["total"]);
            // Both calls are rejected as a whole: enabled stays true as well as retentionDays 30,
            // as the read back below shows.
            Dll.Fails("invalid_retention", "setBackupSettings", new { enabled = false, retentionDays = -1 });
            // Exec passes a string argument through as raw JSON, which lets a fractional number
            // reach the command.
            Dll.Fails("invalid_retention", "setBackupSettings", "{\"retentionDays\":30.5}");
            settings = Dll.Ok("getBackupSettings");
            Assert.True((bool)settings["enabled"]);
            Assert.Equal(30, (int)settings["retentionDays"]);
        }

        [Fact]
        public void BrowsesHistory()
        {
            string guid = Dll.CreateKeychain("Browsed").Guid;
            Dll.Select("Browsed", true);
            Dll.Rename("Browsed", guid, "renamed");
            // limit = 1 returns only the newest event, while total still counts both, the baseline
            // and the rename.
            JToken history = Dll.Ok("getBackupHistory", new { entryguid = guid, limit = 1 });
            Assert.Equal(2, (int)history["total"]);
            JToken newest = history["events"].Single();
            Assert.Equal("local", (string)newest["origin"]);
            JToken version = Dll.Ok("getBackupVersion", new { versionId = (string)newest["versionId"] });
            // The newest version's file must hold the same bytes as the entry file on disk now.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dll.Documents, "Browsed", FileKeychainStorage.EntryFileName("Browsed", guid))),
                File.ReadAllBytes((string)version["path"]));
            Dll.Fails("invalid_args", "getBackupVersion", new { });
            JToken stats = Dll.Ok("getBackupStats", new { all = true });
            // Three versions for this keychain: the header and entry baseline plus the rename; the
            // count for all histories is only bounded below, since other tests add theirs.
            Assert.Equal(3, (int)stats["keychain"]["versions"]);
            Assert.True((int)stats["all"]["histories"] >= 1);
        }

        [Fact]
        public void BuildsAndRemovesSnapshots()
        {
            string guid = Dll.CreateKeychain("Snapped").Guid;
            Dll.Select("Snapped", true);
            // The 20 ms sleep puts the rename strictly after asOf, so the snapshot holds the entry
            // as created.
            string asOf = DateTime.UtcNow.ToString("o");
            Thread.Sleep(20);
            Dll.Rename("Snapped", guid, "renamed");

            JToken snapshot = Dll.Ok("buildBackupSnapshot", new { asOf });
            Assert.Equal(1, (int)snapshot["entries"]);
            // The snapshot's path is opened as a header with the keychain password, and the entry
            // still has its first title.
            Keychain kc = Dll.Open((string)snapshot["path"]);
            Assert.Equal("first", kc.Entries[guid].Title);
            kc.Close();
            Dll.Ok("deleteBackupSnapshot", new { path = (string)snapshot["path"] });
            Assert.False(Directory.Exists((string)snapshot["folder"]));
            // Only snapshot paths are accepted; the live keychain's header is refused.
            Dll.Fails("invalid_path", "deleteBackupSnapshot", new { path = Dll.HeaderPath("Snapped") });

            // Here asOf is a DateTime that JObject.FromObject serializes; cleanupBackupSnapshots
            // must then remove this snapshot's folder.
            string folder = (string)Dll.Ok("buildBackupSnapshot", new { asOf = DateTime.UtcNow })["folder"];
            Dll.Ok("cleanupBackupSnapshots");
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void RestoresHeaderAndKeychain_AndRecordsRestores()
        {
            const string name = "Restored";
            string a = Dll.CreateKeychain(name).Guid;
            Dll.Select(name, false);
            // With recording off both restore commands fail with backup_disabled before any
            // argument is used.
            Dll.Fails("backup_disabled", "restoreBackupKeychain", new { asOf = DateTime.UtcNow });
            Dll.Fails("backup_disabled", "recordBackupRestore", new { wholeKeychain = true });
            Dll.Ok("setBackupSettings", new { enabled = true });
            string asOf = DateTime.UtcNow.ToString("o");
            Thread.Sleep(20);

            // the host renames the entry, adds one and changes the password
            Dll.Rename(name, a, "renamed");
            Keychain kc = Dll.Open(Dll.HeaderPath(name));
            string b = Dll.AddEntry(kc, "second").Guid;
            Dll.ChangePassword(kc);
            kc.Close();
            // Entry b and the new password were written directly through Keychain, so the DLL
            // learns of them only through these two calls.
            Dll.Ok("onEntrySaved", new { entryguid = b });
            Dll.Ok("onHeaderSaved", new { reason = "passwordChanged" });

            JArray events = Dll.Events();
            // An entry version is refused as a header; Events lists newest first, so Last picks
            // the oldest header version, the baseline under the old password.
            Dll.Fails("not_a_header_version", "restoreBackupHeader", new { versionId = (string)events.First(e => (string)e["kind"] == "entry.saved")["versionId"] });
            Dll.Ok("restoreBackupHeader", new { versionId = (string)events.Last(e => (string)e["kind"] == "header.saved")["versionId"] });
            // Relative to asOf, one entry returns to its old title (changed) and b, added
            // afterwards, is removed (deleted).
            JToken restored = Dll.Ok("restoreBackupKeychain", new { asOf });
            Assert.Equal(1, (int)restored["changed"]);
            Assert.Equal(1, (int)restored["deleted"]);
            kc = Dll.Open(Dll.HeaderPath(name));  // the old password opens the restored header
            Assert.Equal("first", kc.Entries[a].Title);
            Assert.False(kc.Entries.ContainsKey(b));
            kc.Close();

            Dll.Ok("recordBackupRestore", new { entryguid = a });
            // Newest first: the recorded entry restore, then the restore.keychain event, which
            // only restoreBackupKeychain produced.
            Assert.Equal(new[] { "restore.entry", "restore.keychain" }, Dll.Events().Take(2).Select(e => (string)e["kind"]));
        }

        [Fact]
        public void ImportsLegacyDumps()
        {
            const string name = "Dumped";
            string guid = Dll.CreateKeychain(name).Guid;
            Dll.Select(name, true);
            // the old program dumped the keychain's files at each save into <name>_<local time>
            string dumps = Path.Combine(Dll.Home, "dumps");
            // Each pass copies the keychain's current files into a dump named with a local-time
            // stamp and then renames the entry, so the January dump holds "first" and the February
            // one holds "after 20240101-120000".
            foreach (string stamp in new[] { "20240101-120000", "20240201-120000" })
            {
                string dump = Directory.CreateDirectory(Path.Combine(dumps, name + "_" + stamp)).FullName;
                foreach (string file in Directory.GetFiles(Path.Combine(Dll.Documents, name), name + "*"))
                    File.Copy(file, Path.Combine(dump, Path.GetFileName(file)));
                Dll.Rename(name, guid, "after " + stamp);
            }

            JToken result = Dll.Ok("importLegacyBackups", new { path = dumps });
            Assert.Equal(2, (int)result["dumpsUsed"]);
            Assert.Equal(3, (int)result["eventsWritten"]);  // the header once, the entry twice
            JToken oldest = Dll.Events(new { entryguid = guid }).Last();
            // The oldest event for the entry is the January dump, its stamp read as local time and
            // compared in UTC.
            Assert.Equal(new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Local).ToUniversalTime(), ((DateTime)oldest["time"]).ToUniversalTime());
            // A second import of the same folder reports alreadyImported.
            Assert.True((bool)Dll.Ok("importLegacyBackups", new { path = dumps })["alreadyImported"]);
        }

        [Fact]
        public void PrunesOldVersions_AndPurgesOldHeaders()
        {
            const string name = "Pruned";
            string guid = Dll.CreateKeychain(name).Guid;
            Dll.Select(name, true);
            // two saves the host reports with old times: only the older one is past keeping
            Dll.Rename(name, guid, "January", "2020-01-01T00:00:00Z");
            Dll.Rename(name, guid, "February", "2020-02-01T00:00:00Z");
            JToken pruned = Dll.Ok("pruneBackupHistory", new { retentionDays = 30 });
            Assert.Equal(1, (int)pruned["removedVersions"]);
            JArray left = Dll.Events(new { entryguid = guid });
            // The baseline and February are left, and the oldest remaining event is February.
            Assert.Equal(2, left.Count);
            Assert.Equal(new DateTime(2020, 2, 1, 0, 0, 0, DateTimeKind.Utc), ((DateTime)left.Last()["time"]).ToUniversalTime());

            Keychain kc = Dll.Open(Dll.HeaderPath(name));
            Dll.ChangePassword(kc);
            kc.Close();
            Dll.Ok("onHeaderSaved", new { reason = "passwordChanged" });
            // After the password change one header version is purged, and the only header.saved
            // event left carries the PasswordChanged detail.
            Assert.Equal(1, (int)Dll.Ok("purgeBackupHeaderVersions")["removedVersions"]);
            Assert.Equal("PasswordChanged", (string)Dll.Events().Single(e => (string)e["kind"] == "header.saved")["detail"]);
        }

        [Fact]
        public void DeletesHistory_AndStartsAFreshBaseline()
        {
            const string name = "Forgotten";
            string guid = Dll.CreateKeychain(name).Guid;
            Dll.Select(name, true);
            Dll.Rename(name, guid, "renamed");
            // Header and entry baseline plus one rename.
            Assert.Equal(3, Dll.Events().Count);
            Dll.Ok("deleteBackupHistory");
            // After the delete, the history starts again with a fresh baseline of the header and
            // the entry.
            Assert.Equal(new[] { "baseline", "baseline" }, Dll.Events().Select(e => (string)e["origin"]));
        }
    }
}
