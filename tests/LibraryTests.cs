/*
 * Runs library features through the real classes and the shared Dll helpers: a keychain is usually
 * created, changed through one route and then reopened with Dll.Open to check what reached disk.
 * Folders are made under Dll.Home with a unique suffix and are left there afterwards. The cloud
 * tests point their services only at local folders, a closed local port or a proxy, so no outside
 * host is needed. The WebDAV class shares one WebDavServer fixture across its tests, connects the
 * cloud first and disconnects it in a finally block, even when an assert fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quatetec.Cloud;
using Quatetec.Encryption;
using Xunit;

namespace Quatetec.Tests
{
    /// <summary>The library jobs that no Execute command reaches, through the real classes.</summary>
    public class LibraryTests
    {
        private static string NewFolder(string name)
        {
            // The GUID suffix keeps repeated runs and tests that reuse a prefix, such as the two
            // "copy" folders, from writing into the same folder.
            string dir = Path.Combine(Dll.Home, name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void DemoKeychainHasEntriesAttachmentsAndHistory()
        {
            string root = NewFolder("demo"), backup = NewFolder("demo-backup");
            // The demo keychain goes into root and its backup history into a separate folder,
            // which is read back through the journal below.
            string message = DemoKeychainGenerator.Create(root, backup, new DemoKeychainGenerator.Options { WithAttachments = true });
            Assert.Contains(DemoKeychainGenerator.PASSWORD, message);

            string header = Path.Combine(root, DemoKeychainGenerator.KEYCHAIN_NAME, FileKeychainStorage.HeaderFileName(DemoKeychainGenerator.KEYCHAIN_NAME));
            Keychain kc = Dll.Open(header, DemoKeychainGenerator.PASSWORD);
            // Ties the returned message to the real content: the count quoted in it has to equal
            // the loaded entry count, 21.
            Assert.Contains(" " + kc.Entries.Count + " entries", message);
            Assert.Equal(21, kc.Entries.Count);
            Assert.Equal("https://www.amazon.de/ap/signin", kc.GetEntry("Amazon").GetData("url", null));
            Assert.Null(kc.GetEntry("Zeitungs-Abo (alt)"));
            Assert.StartsWith("ELSTER Zertifikatsdatei", Encoding.UTF8.GetString(kc.GetEntry("ELSTER").OpenAttachment()));
            kc.Close();

            // The journal is bound to the backup folder, the keychain name and the header path;
            // the demo's history must include deletions of both an attachment and an entry, and
            // more than 40 events in all.
            var journal = new KeychainBackupJournal(backup, DemoKeychainGenerator.KEYCHAIN_NAME, header);
            var events = journal.ReadEvents();
            Assert.Contains(events, e => e.Kind == KeychainBackupJournal.KIND_ATTACHMENT_DELETED);
            Assert.Contains(events, e => e.Kind == KeychainBackupJournal.KIND_ENTRY_DELETED);
            // The count is passed as the failure message, so a failing run shows how many events
            // were found.
            Assert.True(events.Count > 40, events.Count.ToString());
        }

        private static string[] Titles(string headerPath)
        {
            // Sorting makes the comparison independent of the order of the Entries dictionary, and
            // closing before returning leaves the keychain free for the next adopt.
            Keychain kc = Dll.Open(headerPath);
            string[] titles = kc.Entries.Values.Select(e => e.Title).OrderBy(t => t).ToArray();
            kc.Close();
            return titles;
        }

        [Fact]
        public async Task AdoptsAFolderByMergeAndReplace_RefusesAnotherKeychainOfTheName()
        {
            string source = Path.Combine(NewFolder("adopt-source"), "Adopted"), store = NewFolder("adopt-store");
            // CreateKeychain takes the parent folder and makes the "Adopted" folder itself, with a
            // "first" entry in it.
            Dll.CreateKeychain("Adopted", Path.GetDirectoryName(source));
            string adopted = await KeychainFolderAdopter.AdoptAsync("Adopted", source, store, AdoptMode.Replace);
            Assert.Equal(Path.Combine(store, "Adopted"), adopted);
            string header = Path.Combine(adopted, "Adopted.spm");
            // The two copies now differ: the store copy gets "local" and the source gets "remote"
            // with a one-byte attachment.
            Keychain local = Dll.Open(header);
            Dll.AddEntry(local, "local");
            local.Close();
            Keychain remote = Dll.Open(Path.Combine(source, "Adopted.spm"));
            Dll.AddEntry(remote, "remote", new byte[] { 7 });
            remote.Close();

            // Merge keeps entries from both sides, the attachment included, while the later
            // Replace copies the source over the store and drops "local".
            Assert.Equal(adopted, await KeychainFolderAdopter.AdoptAsync("Adopted", source, store, AdoptMode.Merge));
            Assert.Equal(new[] { "first", "local", "remote" }, Titles(header));
            Keychain merged = Dll.Open(header);
            Assert.Equal(new byte[] { 7 }, merged.GetEntry("remote").OpenAttachment());
            merged.Close();
            Assert.Equal(adopted, await KeychainFolderAdopter.AdoptAsync("Adopted", source, store, AdoptMode.Replace));
            Assert.Equal(new[] { "first", "remote" }, Titles(header));

            string other = Path.Combine(NewFolder("adopt-other"), "Adopted");
            Dll.CreateKeychain("Adopted", Path.GetDirectoryName(other));
            // A keychain created on its own under the same name has a different generation, so
            // adopting it is refused and the store keeps the earlier titles.
            await Assert.ThrowsAsync<KeychainGenerationConflictException>(() => KeychainFolderAdopter.AdoptAsync("Adopted", other, store, AdoptMode.Merge));
            Assert.Equal(new[] { "first", "remote" }, Titles(header));
        }

        [Fact]
        public async Task OpensWithPasswordDerivedKeyAndKeyDevice_ChecksThePassword()
        {
            string header = Path.Combine(NewFolder("open"), "Opened", "Opened.spm");
            // Two GetDirectoryName steps reach the new folder, in which CreateKeychain makes
            // Opened/Opened.spm.
            Dll.CreateKeychain("Opened", Path.GetDirectoryName(Path.GetDirectoryName(header)));
            var info = new KeychainInfoEx(header);
            Assert.Equal(KeychainOpenStatus.WrongPassword, (await info.SyncAndOpenAsync("wrong", false)).Status);
            Assert.True((await info.SyncAndOpenAsync(Dll.PASSWORD, false)).IsSuccess);
            Assert.Equal("first-user", info.Keychain.GetEntry("first").GetData("username", null));
            Assert.True(info.IsPasswordValid(Dll.PASSWORD));
            Assert.False(info.IsPasswordValid("wrong"));

            var byKey = new KeychainInfoEx(header);
            // The derived key comes from the first instance's open keychain; a keychain opened
            // this way still checks passwords correctly through IsPasswordValidAsync.
            Assert.True((await byKey.SyncAndOpenWithDerivedKeyAsync(info.Keychain.GetDerivedKey(), false)).IsSuccess);
            Assert.Equal(1, byKey.Keychain.Entries.Count);
            Assert.False(await byKey.IsPasswordValidAsync("wrong"));
            Assert.True(await byKey.IsPasswordValidAsync(Dll.PASSWORD));

            var byDevice = new KeychainInfoEx(header);
            // The pre-key is built from the header and the password bytes, and is then supplied as
            // a key device would supply it.
            byte[] preKey = info.Keychain.GetHeaderPreKey(Encoding.UTF8.GetBytes(Dll.PASSWORD));
            Assert.True((await byDevice.SyncAndOpenWithKeyDeviceAsync(preKey, false)).IsSuccess);
            Assert.Equal(1, byDevice.Keychain.Entries.Count);
        }

        [Fact]
        public void MakesAnIndependentCopy()
        {
            // Both paths end in "Copied" but lie in different NewFolder results, so the copy does
            // not overwrite the original.
            string original = Path.Combine(NewFolder("copy"), "Copied"), copy = Path.Combine(NewFolder("copy"), "Copied");
            GenericEntry entry = Dll.CreateKeychain("Copied", Path.GetDirectoryName(original));
            Dll.CopyFolder(original, copy);
            // Null means success: the copy gets a new generation fingerprint but keeps its
            // entries' GUIDs, and with a wrong password an error value comes back.
            Assert.Null(KeychainInfoEx.MakeIndependentCopy(Path.Combine(copy, "Copied.spm"), Dll.PASSWORD));
            Assert.NotEqual(Fingerprint(Path.Combine(original, "Copied.spm")), Fingerprint(Path.Combine(copy, "Copied.spm")));
            Assert.Equal(entry.Guid, Dll.Open(Path.Combine(copy, "Copied.spm")).GetEntry("first").Guid);
            Assert.NotNull(KeychainInfoEx.MakeIndependentCopy(Path.Combine(copy, "Copied.spm"), "wrong"));
        }

        [Fact]
        public void CancelStopsWhatTheKeychainManagersRun()
        {
            Assert.NotNull(Dll.Instance);
            var documents = new PasswordManager.KeychainFileManager();
            var appData = new PasswordManager.KeychainFileManagerAppData();
            using (var running = new System.Threading.CancellationTokenSource())
            {
                documents.CancellationToken = running.Token;
                appData.CancellationToken = running.Token;
                // Cancel acts on whatever token was assigned, so the request is seen through the
                // same token property afterwards.
                documents.Cancel();
                appData.Cancel();
                Assert.True(documents.CancellationToken.IsCancellationRequested);
                Assert.True(appData.CancellationToken.IsCancellationRequested);
            }
            documents.Dispose();
            appData.Dispose();
        }

        [Fact]
        public async Task LocalFolderServiceServesTheFileSystemRoot()
        {
            string dir = NewFolder("below-root");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
            // The service is rooted at "/", and the folder is listed by its path with the leading
            // slash trimmed, and the listing holds only the one file written there.
            GetListCloudActionResult list = await new ServiceLocalFolder("/", true).GetListAsync(dir.TrimStart('/'), CancellationToken.None);
            Assert.Equal("a.txt", Assert.Single(list.Files).FileName);
        }

        [Fact]
        public async Task LoopbackCodeProviderGivesNoCodeWhenItsPortIsTaken()
        {
            // Port 0 lets the system choose a free port, which this listener then holds, so the
            // provider cannot bind it and gives back null instead of a code.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                var provider = new LocalLoopbackCodeProvider("127.0.0.1", ((IPEndPoint)taken.LocalEndpoint).Port);
                Assert.Null(await provider.AwaitCode(CancellationToken.None));
            }
            finally
            {
                // Stopping in finally frees the port even when the assert fails.
                taken.Stop();
            }
        }

        private static string Fingerprint(string headerPath)
        {
            using (FileStream s = File.OpenRead(headerPath))
                return Keychain.GetGenerationFingerprint(s);
        }

        /// <summary>Everything managed and synced, no container, as a folder tree of any depth.</summary>
        private sealed class SyncAllSettings : ICloudManagerSettings, ICloudFileManagerContainerSettings
        {
            public SyncAllSettings(string local) { LocalBaseFolder = local; }
            public string LocalBaseFolder { get; }
            public string CloudCompanyBase => "";
            /// <summary>
            /// Cloud paths start under "App", which is why the test seeds cloud/App and expects
            /// uploads there.
            /// </summary>
            public string CloudAppBase => "App";
            /// <summary>
            /// Depth -1 is the "any depth" of the class summary; the sync test below relies on it
            /// to reach files three folders down.
            /// </summary>
            public int Depth => -1;
            public bool IsFileManaged(string pathID) => true;
            public bool IsFolderManaged(string pathID) => true;
            public bool ShouldFileBeSynced(ManagedFile file) => true;
            public bool ShouldFolderBeSynced(ManagedFolder folder) => true;
            public string ValidateFileContent(string fileName, string filePath) => null;
            public bool TrackDeletedItems => false;
            public IFileVersionSink FileVersionSink => null;
            public bool IsFileIncluded(ManagedFile file) => false;
            public int CreationThreshold => -1;
        }

        [Fact]
        public async Task SyncsAFolderTreeOfUnlimitedDepthBothWays()
        {
            string cloud = NewFolder("deep-cloud"), local = NewFolder("deep-local");
            Directory.CreateDirectory(Path.Combine(cloud, "App", "a", "b", "c"));
            File.WriteAllText(Path.Combine(cloud, "App", "a", "b", "c", "down.txt"), "down");
            Directory.CreateDirectory(Path.Combine(local, "x", "y", "z"));
            File.WriteAllText(Path.Combine(local, "x", "y", "z", "up.txt"), "up");
            var settings = new SyncAllSettings(local);
            // The same object serves as both settings interfaces, and the cloud side is just
            // another local folder.
            using (var manager = new CloudFileManager(settings, settings, null, new ServiceLocalFolder(cloud)) { UseCloudFolderCache = false })
            {
                // The refresh runs before the sync, and the sync must report success before the
                // files are checked on each side.
                await manager.RefreshAsync(-1);
                Assert.True(await manager.SyncAsync(-1));
            }
            // Files move both ways with their folder paths kept: a/b/c under cloud/App arrives at
            // local/a/b/c, and x/y/z goes up under cloud/App.
            Assert.Equal("down", File.ReadAllText(Path.Combine(local, "a", "b", "c", "down.txt")));
            Assert.Equal("up", File.ReadAllText(Path.Combine(cloud, "App", "x", "y", "z", "up.txt")));
        }

        [Fact]
        public void LicensorGrantsNothingWhileItsBackendIsUnreachable()
        {
            Assert.NotNull(Dll.Instance);
            AppBase.AppBase app = AppBase.AppBase.Singleton;
            // the backend's requests go to a closed local port, never to the host the code names
            Environment.SetEnvironmentVariable("https_proxy", "http://127.0.0.1:" + WebDavServer.FreePort());
            try
            {
                var licensor = new AppBase.AppLicensorQuatetec(app.AppProdId);
                // The licensor is not ready until client ids are set, and even then, with the
                // backend unreachable, it grants no feature.
                Assert.False(licensor.IsReady);
                licensor.SetClientUuids(new[] { app.AppInstallationGUID });
                Assert.True(licensor.IsReady);
                Assert.False(licensor.IsFeatureGranted("sync", -1));
                // the failed check left nothing behind that a later start would grant from
                var restarted = new AppBase.AppLicensorQuatetec(app.AppProdId);
                Assert.False(restarted.IsReady);
                Assert.False(restarted.IsFeatureGranted("sync", -1));
            }
            finally
            {
                // The variable is process-wide, so it is cleared even on failure to keep it from
                // reaching other tests.
                Environment.SetEnvironmentVariable("https_proxy", null);
            }
        }
    }

    /// <summary>Re-syncing an open keychain with the WebDAV server, connected as the DLL connects it.</summary>
    public class LibraryWebDavTests : IClassFixture<WebDavServer>
    {
        /// <summary>
        /// One server, shared through the class fixture, serves every test in this class.
        /// </summary>
        private readonly WebDavServer m_dav;

        public LibraryWebDavTests(WebDavServer dav)
        {
            m_dav = dav;
        }

        [Fact]
        public async Task ReSyncsAndPullsTheHeaderOfAnOpenKeychain()
        {
            Dll.Ok("connectCloud", m_dav.Credentials());
            try
            {
                // The second folder stands in for another device that copies the keychain from the
                // server.
                string parent = Path.Combine(Dll.Home, "resync"), other = Path.Combine(Dll.Home, "resync-other", "ReSynced");
                Dll.CreateKeychain("ReSynced", parent);
                var info = new KeychainInfoEx(Path.Combine(parent, "ReSynced", "ReSynced.spm"));
                Assert.True((await info.SyncAndOpenAsync(Dll.PASSWORD, false)).IsSuccess);
                // Opening with sync has already uploaded the header to the server.
                Assert.True(File.Exists(m_dav.Remote("ReSynced")));

                // another device adds an entry on the server
                Dll.CopyFolder(Path.GetDirectoryName(m_dav.Remote("ReSynced")), other);
                Keychain kc = Dll.Open(Path.Combine(other, "ReSynced.spm"));
                GenericEntry added = Dll.AddEntry(kc, "added");
                string file = FileKeychainStorage.EntryFileName("ReSynced", added.Guid);
                // Only the new entry's file is copied to the server, not the header, so the resync
                // must pull a single added entry.
                File.Copy(Path.Combine(other, file), m_dav.Remote("ReSynced", file));
                Assert.True(await info.ReSyncAndReopenAsync());
                Assert.Equal("added-user", info.Keychain.GetEntry("added").GetData("username", null));

                // and then gives the keychain a new password
                Dll.ChangePassword(kc);
                kc.Close();
                File.Copy(Path.Combine(other, "ReSynced.spm"), m_dav.Remote("ReSynced"), true);
                File.SetLastWriteTimeUtc(m_dav.Remote("ReSynced"), DateTime.UtcNow.AddMinutes(1)); // past the sync's tolerance
                // The pulled header no longer opens with the password info was opened with, so the
                // pull reports failure and flags a remote password change instead of reopening.
                Assert.False(await info.PullHeaderAndReopenAsync());
                Assert.True(info.RemotePasswordChangeDetected);
            }
            finally
            {
                // Runs even after a failed assert, so later tests do not start with the cloud
                // still connected.
                Dll.Ok("disconnectCloud");
            }
        }
    }
}
