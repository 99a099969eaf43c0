/*
 * Checks the host's notification and file commands on keychains in the documents folder. The first
 * test builds a keychain with an attachment, changes its files directly through Keychain, reports
 * each change with an on… command, and reads the result back from the files' write times, the
 * folder's _Quatetec_DeletedItems.filesync file and the local history events. The second test
 * detaches a keychain under a new name and deletes another, checking the folders on disk and the
 * list afterwards.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Quatetec.Encryption;
using Xunit;

namespace Quatetec.Tests
{
    /// <summary>Jobs on the local keychain files: the host's notifications (read back from the journal and the folder's sync files), detach and delete.</summary>
    public class DllNotificationTests
    {
        [Fact]
        public void SaveAndDeleteNotifications()
        {
            const string name = "Notified";
            string folder = Path.Combine(Dll.Documents, name);
            Keychain kc = new Keychain();
            kc.CreateNew(folder, name, Dll.PASSWORD);
            // Entry a gets a three-byte attachment, so attachment notifications have a file to act
            // on.
            string a = Dll.AddEntry(kc, "a", new byte[] { 1, 2, 3 }).Guid;
            string b = Dll.AddEntry(kc, "b").Guid;
            kc.Close();
            Dll.Select(name, true);

            // the host saves both entries and a new password, then tells the DLL
            kc = Dll.Open(Dll.HeaderPath(name));
            foreach (string guid in new[] { a, b })
            {
                kc.Entries[guid].SetData("username", "changed");
                Assert.True(kc.Entries[guid].Save(true, false));
            }
            Dll.ChangePassword(kc);
            kc.Close();
            const string modified = "2024-05-01T10:00:00Z";
            string fileA = FileKeychainStorage.EntryFileName(name, a), fileB = FileKeychainStorage.EntryFileName(name, b);
            Dll.Ok("onEntrySaved", new { entryguid = a, modified });
            Dll.Ok("onAttachmentSaved", new { entryguid = a, modified });
            Dll.Ok("onHeaderSaved", new { reason = "passwordChanged" });
            // onFileSaved takes the bare entry file name; a name with a folder part, a missing
            // file or an unknown reason is rejected.
            Dll.Ok("onFileSaved", new { filename = fileB });
            Dll.Fails("invalid_filename", "onFileSaved", new { filename = "sub/" + fileB });
            Dll.Fails("file_not_found", "onFileSaved", new { filename = "missing.spe" });
            Dll.Fails("invalid_reason", "onHeaderSaved", new { reason = "7" });
            // the given time reaches the files' modified times and the journal; the journal keeps only changed files
            foreach (string file in new[] { fileA, FileKeychainStorage.AttachmentFileName(name, a) })
                Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Path.Combine(folder, file)));

            // Attachment and entry file deletions are written to the folder's deleted-items file;
            // entry b's deletion with "suspend" is not.
            Dll.Ok("onAttachmentDeleted", new { entryguid = a });
            Dll.Ok("onFileDeleted", new { filename = fileA });
            Dll.Ok("onEntryDeleted", new { entryguid = b, savemode = "suspend" });
            Dll.Fails("invalid_filename", "onFileDeleted", new { filename = "sub/" + fileB });
            string deleted = File.ReadAllText(Path.Combine(folder, "_Quatetec_DeletedItems.filesync"));
            Assert.Contains(FileKeychainStorage.AttachmentFileName(name, a), deleted);
            Assert.Contains(fileA, deleted);
            Assert.DoesNotContain(fileB, deleted);  // "suspend" leaves the write to a later save

            // Newest first, each as kind:guid, or kind:detail when there is no entry guid. Reading
            // the expected list backwards gives the call order; onAttachmentSaved adds no event to
            // it, and onFileSaved and onFileDeleted appear as entry events.
            var local = Dll.Events().Where(e => (string)e["origin"] == "local").Select(e => e["kind"] + ":" + (e["entryguid"] ?? e["detail"]));
            Assert.Equal(new[] { "entry.deleted:" + b, "entry.deleted:" + a, "attachment.deleted:" + a, "entry.saved:" + b,
                "header.saved:PasswordChanged", "entry.saved:" + a }, local);
        }

        [Fact]
        public void DetachesAndDeletesLocalCopies()
        {
            string title = Dll.CreateKeychain("Kept").Title;
            Dll.CreateKeychain("Doomed");
            Dll.Ok("getList", new { });
            // "doomed" clashes with the existing "Doomed" although the case differs; a name
            // starting with '.' is refused.
            Dll.Fails("keychain_exists", "detachLocalKeychain", new { name = "Kept", newName = "doomed" });
            Dll.Fails("invalid_newname", "detachLocalKeychain", new { name = "Kept", newName = ".hidden" });
            Assert.Equal("Detached", (string)Dll.Ok("detachLocalKeychain", new { name = "Kept", newName = "Detached" })["newName"]);
            Assert.False(Directory.Exists(Path.Combine(Dll.Documents, "Kept")));
            // The detached copy keeps its entry, found by the title made at creation.
            Keychain kc = Dll.Open(Dll.HeaderPath("Detached"));
            Assert.NotNull(kc.GetEntry(title));
            kc.Close();

            Dll.Ok("deleteKeychain", new { name = "Doomed" });
            Assert.False(Directory.Exists(Path.Combine(Dll.Documents, "Doomed")));
            // After both calls the list shows only the detached name.
            var names = ((JArray)Dll.Ok("getList", new { })["keychains"]).Select(k => (string)k["name"]).ToList();
            Assert.Contains("Detached", names);
            Assert.DoesNotContain("Kept", names);
            Assert.DoesNotContain("Doomed", names);
        }
    }
}
