/*
 * Runs integration tests of the cloud sync commands against a real apache2 WebDAV server on a free
 * loopback port. WebDavServer is shared by every test in WebDavTests as an xUnit class fixture.
 * Its constructor runs a start script and polls until the port accepts connections, and Dispose
 * kills the server by its pid file and deletes its temp directory. Each test instance connects
 * with the fixture's credentials in its constructor and disconnects in Dispose. Tests check
 * results by reading the server's data directory directly through Remote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quatetec.Cloud;
using Quatetec.Encryption;
using Xunit;

namespace Quatetec.Tests
{
    /// <summary>The WebDAV server of stubs/webdav (apache2 with mod_dav) on a free port.</summary>
    public sealed class WebDavServer : IDisposable
    {
        /// <summary>
        /// PASSWORD must be a constant because it is the default value of the Credentials
        /// parameter.
        /// </summary>
        public const string USER = "alice", PASSWORD = "secret";
        public readonly int Port = FreePort();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so two servers alive at once, as in
        /// StoppedServerGivesAWarning, never share a directory.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "quatetec-dav-" + Guid.NewGuid().ToString("N"));
        public string Data => Path.Combine(Dir, "data");
        public string Url => "http://127.0.0.1:" + Port;

        public WebDavServer()
        {
            string script = RepoFile("stubs/webdav/start.sh");
            // The script path and Dir are quoted so paths with spaces stay single arguments;
            // waiting for the script alone does not show the port is open, so the loop below polls
            // it.
            Process.Start(new ProcessStartInfo("bash", $"\"{script}\" {Port} \"{Dir}\" {USER} {PASSWORD}") { UseShellExecute = false }).WaitForExit();
            // At most 100 tries 100 ms apart, about ten seconds, before the assertion below fails
            // and points at apache's error log.
            for (int i = 0; i < 100 && !IsListening(Port); i++)
                Thread.Sleep(100);
            Assert.True(IsListening(Port), "apache2 did not start, see " + Dir + "/run/error.log");
        }

        /// <summary>
        /// Passing any other password gives credentials the server rejects, which
        /// ConnectStateAndDisconnect uses with "wrong".
        /// </summary>
        public object Credentials(string password = PASSWORD) =>
            new { servicename = "WebDAVBasicAuth", credentials = new { serverUrl = Url, davPath = "/dav/", username = USER, password } };

        /// <summary>The server's copy of a keychain file.</summary>
        public string Remote(string keychain, string file = null) =>
            Path.Combine(Data, "Quatetec", "Keychains", keychain, file ?? FileKeychainStorage.HeaderFileName(keychain));

        public void Dispose()
        {
            // If the pid file is missing, nothing is killed and only the wait and delete below
            // run.
            string pid = Path.Combine(Dir, "run", "httpd.pid");
            if (File.Exists(pid))
                Process.Start("kill", File.ReadAllText(pid).Trim()).WaitForExit();
            // Waits up to five seconds for the port to close, so the directory is not deleted
            // under a server that is still running.
            for (int i = 0; i < 50 && IsListening(Port); i++)
                Thread.Sleep(100);
            Directory.Delete(Dir, true);
        }

        public static string RepoFile(string relative)
        {
            // Walks up from the test binary's directory towards the root and returns the first
            // ancestor that contains the relative path; GetDirectoryName returns null at the root,
            // which ends the loop.
            for (string dir = AppDomain.CurrentDomain.BaseDirectory; dir != null; dir = Path.GetDirectoryName(dir))
                if (File.Exists(Path.Combine(dir, relative)))
                    return Path.Combine(dir, relative);
            throw new FileNotFoundException(relative);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port; it is read back from LocalEndpoint, and
            // the listener is stopped so apache can bind it.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool IsListening(int port)
        {
            // Any accepted connection counts as listening, and the client is disposed at once; a
            // refused connect throws SocketException and yields false.
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }
    }

    /// <summary>
    /// xUnit builds one WebDavServer for the whole class but a new WebDavTests for each test, so
    /// the constructor and Dispose below run around every test.
    /// </summary>
    public class WebDavTests : IClassFixture<WebDavServer>, IDisposable
    {
        private readonly WebDavServer m_dav;

        public WebDavTests(WebDavServer dav)
        {
            m_dav = dav;
            Dll.Ok("connectCloud", dav.Credentials());
        }

        public void Dispose()
        {
            Dll.Ok("disconnectCloud");
        }

        [Fact]
        public void ConnectStateAndDisconnect()
        {
            JToken state = Dll.Ok("getCloudState");
            Assert.True((bool)state["isConnected"]);
            Assert.Equal("WebDAVBasicAuth", (string)state["name"]);
            Assert.Equal(WebDavServer.USER, (string)state["accountName"]);
            Dll.Ok("disconnectCloud");
            Assert.False((bool)Dll.Ok("getCloudState")["isConnected"]);
            // A wrong password must fail with credentials_failed; the reconnect after it leaves
            // the test connected again for Dispose's disconnect.
            Dll.Fails("credentials_failed", "connectCloud", m_dav.Credentials("wrong"));
            Dll.Ok("connectCloud", m_dav.Credentials());
        }

        [Fact]
        public void ChangesTravelBothWays()
        {
            // a keychain made locally reaches the server
            GenericEntry first = Dll.CreateKeychain("DavBoth");
            // After the first sync, the server must hold both the header file and the file of the
            // keychain's first entry.
            Dll.Sync("DavBoth");
            string firstFile = FileKeychainStorage.EntryFileName("DavBoth", first.Guid);
            Assert.True(File.Exists(m_dav.Remote("DavBoth")));
            Assert.True(File.Exists(m_dav.Remote("DavBoth", firstFile)));

            // a local change reaches the server
            Keychain kc = Dll.Open(Dll.HeaderPath("DavBoth"));
            GenericEntry local = Dll.AddEntry(kc, "local", new byte[] { 1, 2, 3 });
            kc.Close();
            // The saved entry and attachment are both reported before the two syncs, and the
            // attachment is then compared byte for byte with the local copy.
            Dll.Ok("onEntrySaved", new { entryguid = local.Guid });
            Dll.Ok("onAttachmentSaved", new { entryguid = local.Guid });
            Dll.Ok("syncEntries");
            Dll.Ok("syncAttachments", new { attachmentEntries = new[] { local.Guid } });
            Assert.True(File.Exists(m_dav.Remote("DavBoth", FileKeychainStorage.EntryFileName("DavBoth", local.Guid))));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Dll.Documents, "DavBoth", FileKeychainStorage.AttachmentFileName("DavBoth", local.Guid))),
                File.ReadAllBytes(m_dav.Remote("DavBoth", FileKeychainStorage.AttachmentFileName("DavBoth", local.Guid))));

            // a change on the server reaches the local copy
            string otherDevice = Path.Combine(Dll.Home, "other-device");
            // A second device is simulated by copying the server's keychain folder, adding an
            // entry there, and uploading only that entry's file.
            Dll.CopyFolder(Path.GetDirectoryName(m_dav.Remote("DavBoth")), Path.Combine(otherDevice, "DavBoth"));
            Keychain remote = Dll.Open(Path.Combine(otherDevice, "DavBoth", "DavBoth.spm"));
            GenericEntry remoteEntry = Dll.AddEntry(remote, "remote");
            remote.Close();
            string remoteFile = FileKeychainStorage.EntryFileName("DavBoth", remoteEntry.Guid);
            File.Copy(Path.Combine(otherDevice, "DavBoth", remoteFile), m_dav.Remote("DavBoth", remoteFile));
            // The cloud is refreshed before syncing, and the local copy is then expected to hold
            // the remote entry's username.
            Dll.Ok("refreshCloud");
            Dll.Ok("syncEntries");
            Keychain reopened = Dll.Open(Dll.HeaderPath("DavBoth"));
            Assert.Equal("remote-user", reopened.GetEntry("remote").GetData("username", null));
            reopened.Close();

            // a deleted entry is deleted on the server by the next sync
            File.Delete(Path.Combine(Dll.Documents, "DavBoth", firstFile));
            Dll.Ok("onEntryDeleted", new { entryguid = first.Guid });
            Dll.Ok("syncEntries");
            Assert.False(File.Exists(m_dav.Remote("DavBoth", firstFile)));
        }

        [Fact]
        public void KeychainOnlyOnTheServerComesDown_AndIsDeletedFromBoth()
        {
            GenericEntry entry = Dll.CreateKeychain("DavDown");
            Dll.Sync("DavDown");
            Dll.Ok("selectKeychain", new { name = "" });
            // With the local folder gone, the keychain exists only on the server.
            Directory.Delete(Path.Combine(Dll.Documents, "DavDown"), true);

            // Single also fails if DavDown is listed twice or not at all.
            JArray list = (JArray)Dll.Ok("getList", new { doCloudRefresh = true })["keychains"];
            Assert.Equal("RemoteOnly", (string)list.Single(k => (string)k["name"] == "DavDown")["syncstate"]);
            Dll.Sync("DavDown");
            Keychain kc = Dll.Open(Dll.HeaderPath("DavDown"));
            // The same Guid as before the delete shows that the local copy came down from the
            // server.
            Assert.Equal(entry.Guid, kc.GetEntry("first").Guid);
            kc.Close();

            Dll.Ok("deleteKeychain", new { name = "DavDown", deleteAlsoFromCloud = true });
            Assert.False(Directory.Exists(Path.Combine(Dll.Documents, "DavDown")));
            Assert.False(File.Exists(m_dav.Remote("DavDown")));
        }

        [Fact]
        public void SameNamedKeychainOfAnotherDeviceGivesAGenerationConflict()
        {
            // another device's keychain of the same name is on the server
            string otherDevice = Path.Combine(Dll.Home, "family-device");
            Dll.CreateKeychain("DavFamily", otherDevice);
            // The other device's keychain is put on the server, then a different keychain of the
            // same name is created locally.
            Dll.CopyFolder(Path.Combine(otherDevice, "DavFamily"), Path.GetDirectoryName(m_dav.Remote("DavFamily")));
            byte[] serverHeader = File.ReadAllBytes(m_dav.Remote("DavFamily"));
            GenericEntry own = Dll.CreateKeychain("DavFamily");

            Dll.Ok("getList", new { doCloudRefresh = true });
            Dll.Ok("selectKeychain", new { name = "DavFamily" });
            // Both sync steps must refuse with generation_conflict; afterwards the local keychain
            // still has its own entry and the server header keeps the bytes captured above.
            Dll.Fails("generation_conflict", "syncHeader");
            Dll.Fails("generation_conflict", "syncEntries");

            Keychain kc = Dll.Open(Dll.HeaderPath("DavFamily"));
            Assert.Equal(own.Guid, kc.GetEntry("first").Guid);
            kc.Close();
            Assert.Equal(serverHeader, File.ReadAllBytes(m_dav.Remote("DavFamily")));
        }

        [Fact]
        public async Task MovesAFileToTheTopFolder()
        {
            // The space, the '#' and the umlaut in the folder name below all need escaping in
            // WebDAV URLs.
            string local = Path.Combine(Dll.Home, "moved #1.txt");
            File.WriteAllText(local, "moved");
            var access = new AsyncCloudAccess();
            CloudFolder folder = (await access.CreateFolderAsync("Umzüge", null)).Folder;
            Assert.NotNull(await access.CreateFileAsync(local, "moved #1.txt", folder.ID, DateTime.UtcNow));
            GetListCloudActionResult list = await access.GetListAsync(folder.ID);
            Assert.Empty(list.Folders);
            CloudFile file = list.Files.Single();
            Assert.Equal("moved #1.txt", file.FileName);
            // Moving to the root alias must put the file directly in the server's data directory.
            Assert.NotNull(await access.MoveFileAsync(file.ID, null, access.Cloud.RootFolderAlias));
            Assert.True(File.Exists(Path.Combine(m_dav.Data, "moved #1.txt")));
        }

        [Fact]
        public void CancelStopsASync()
        {
            Dll.CreateKeychain("DavCancel");
            Dll.Ok("getList", new { });
            Dll.Ok("selectKeychain", new { name = "DavCancel" });
            // The log level is raised so the "SyncAsync" message is emitted, and the handler
            // cancels as soon as it appears, in the middle of the sync.
            Dll.Ok("setLogLevel", new { level = "log" });
            EventHandler<AppBase.LogEventArgs> cancel = (s, e) => { if (e.Message == "SyncAsync") Dll.Instance.Cancel(); };
            AppBase.AppBase.Singleton.Logging.LogEvent += cancel;
            try
            {
                Dll.Fails("cancelled", "syncHeader");
            }
            finally
            {
                // Unsubscribing and restoring the warn level keep the cancel handler and the extra
                // logging out of later tests.
                AppBase.AppBase.Singleton.Logging.LogEvent -= cancel;
                Dll.Ok("setLogLevel", new { level = "warn" });
            }
            // The cancelled sync must not have uploaded the header.
            Assert.False(File.Exists(m_dav.Remote("DavCancel")));

            // a connect to a server that never answers ends at the cancel, not at the timeout
            var silent = new TcpListener(System.Net.IPAddress.Loopback, 0);
            // The started listener completes TCP connects through its backlog but never reads or
            // answers, so the HTTP request hangs until cancelled.
            silent.Start();
            try
            {
                // The connect runs on another thread so this thread can cancel it after two
                // seconds; ten seconds is the bound for it to end.
                var connect = System.Threading.Tasks.Task.Run(() => Dll.Exec("connectCloud", new { servicename = "WebDAVBasicAuth",
                    credentials = new { serverUrl = "http://127.0.0.1:" + ((System.Net.IPEndPoint)silent.LocalEndpoint).Port, davPath = "/dav/", username = "u", password = "p" } }));
                Thread.Sleep(2000);
                Dll.Instance.Cancel();
                Assert.True(connect.Wait(10000), "the connect ran on after the cancel");
                Assert.Equal("failed", (string)connect.Result["status"]);
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void StoppedServerGivesAWarning()
        {
            Dll.CreateKeychain("DavDown2");
            // The second server is connected and listed, then killed when the using block disposes
            // it, so the selection below meets an unreachable server.
            using (var stopped = new WebDavServer())
            {
                Dll.Ok("connectCloud", stopped.Credentials());
                Dll.Ok("getList", new { });
            }
            JObject result = Dll.Exec("selectKeychain", new { name = "DavDown2" });
            Assert.Equal("warning", (string)result["status"]);
            Assert.Equal("cloud_unreachable", (string)result["code"]);
            // Reconnecting to the fixture's server leaves a live connection for Dispose's
            // disconnect.
            Dll.Ok("connectCloud", m_dav.Credentials());
        }
    }
}
