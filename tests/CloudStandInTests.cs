using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quatetec.Cloud;
using Quatetec.Encryption;
using Xunit;

namespace Quatetec.Tests
{
    /// <summary>
    /// stubs/CloudStandIn for Dropbox, Google Drive and OneDrive, with the WebDAV server behind
    /// MagentaCLOUD's login; QUATETEC_HOST_MAP sends the services there and stubs/xdg-open plays the browser.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        public const int TOKEN_SECONDS = 3;
        /// <summary>
        /// A field initializer, so the server exists and its Port is known when the constructor
        /// builds the WebDAV URL.
        /// </summary>
        public readonly WebDavServer Dav = new WebDavServer();
        /// <summary>
        /// A fresh folder per fixture, named with 32 hex digits and no hyphens; Dispose deletes it
        /// with everything in it.
        /// </summary>
        private readonly string m_data = Path.Combine(Path.GetTempPath(), "quatetec-standin-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_process;
        /// <summary>
        /// Read before the constructor prepends the stubs folder, so Dispose can put back the PATH
        /// the process started with.
        /// </summary>
        private readonly string m_path = Environment.GetEnvironmentVariable("PATH");

        /// <summary>The folder of a service's files ("dropbox", "google", "microsoft").</summary>
        public string Files(string service) => Path.Combine(m_data, service);

        public StandInServer()
        {
            // Takes the build configuration from the test output folder:
            // "…/tests/bin/Debug/net48/" loses its trailing slash, GetDirectoryName gives
            // "…/tests/bin/Debug", and GetFileName gives "Debug".
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')));
            string exe = WebDavServer.RepoFile("stubs/CloudStandIn/bin/" + configuration + "/net48/CloudStandIn.exe");
            string webdav = "http://" + WebDavServer.USER + ":" + WebDavServer.PASSWORD + "@127.0.0.1:" + Dav.Port;
            // Arguments are a free port, the data folder, the WebDAV URL with its user and
            // password, and the token lifetime; standard output is redirected so the startup lines
            // can be read below.
            m_process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {WebDavServer.FreePort()} \"{m_data}\" {webdav} {TOKEN_SECONDS}")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string map = m_process.StandardOutput.ReadLine();
            Assert.StartsWith("listening", m_process.StandardOutput.ReadLine());
            // Only the first '=' splits: a line "X=a=b" yields "a=b".
            Environment.SetEnvironmentVariable("QUATETEC_HOST_MAP", map.Substring(map.IndexOf('=') + 1));
            // ':' is the Unix path separator; putting the stubs folder first makes xdg-open
            // resolve to the stub browser.
            Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(WebDavServer.RepoFile("stubs/xdg-open")) + ":" + m_path);
        }

        /// <summary>
        /// The variables are restored first, and the process is killed and awaited before its data
        /// folder is deleted.
        /// </summary>
        public void Dispose()
        {
            Environment.SetEnvironmentVariable("QUATETEC_HOST_MAP", null);
            Environment.SetEnvironmentVariable("PATH", m_path);
            m_process.Kill();
            m_process.WaitForExit();
            Directory.Delete(m_data, true);
            Dav.Dispose();
        }
    }

    public class CloudStandInTests : IClassFixture<StandInServer>
    {
        private readonly StandInServer m_server;

        public CloudStandInTests(StandInServer server)
        {
            m_server = server;
        }

        private static void WaitForTokenExpiry() => Thread.Sleep((StandInServer.TOKEN_SECONDS + 1) * 1000);

        /// <summary>A host whose browser cannot be started.</summary>
        private class NoBrowser : ICloudServiceAuthUI
        {
            /// <summary>
            /// OpenURL always throws a Win32Exception, so a connect that needs a browser fails
            /// before any sign-in; RequestCredentials resolves to null.
            /// </summary>
            public void OpenURL(string url) => throw new System.ComponentModel.Win32Exception(2);
            public Task<Dictionary<string, string>> RequestCredentials(string titleResourceId, List<InputField> fields,
                Func<Dictionary<string, string>, Task<string>> validator = null) => Task.FromResult<Dictionary<string, string>>(null);
        }

        [Theory]
        [InlineData("Dropbox2", "user@example.com")]
        [InlineData("Google", "user@example.com")]
        [InlineData("Microsoft", "user@example.com")]
        [InlineData("Magenta", WebDavServer.USER)]
        public void ConnectSyncUpAndDownDisconnect(string service, string account)
        {
            Dll.Ok("connectCloud", new { servicename = service });
            try
            {
                JToken state = Dll.Ok("getCloudState");
                Assert.True((bool)state["isConnected"]);
                Assert.Equal(service, (string)state["name"]);
                Assert.Equal(account, (string)state["accountName"]);
                // Only the three OAuth services report a token expiry; Magenta's must be absent.
                Assert.Equal(service != "Magenta", state["accessTokenExpires"] != null);

                // up, then down again after the local copy is gone
                string name = "Via" + service + " #1 50%";
                // The name holds spaces, '#' and '%', characters that must survive the round trip
                // to each service and back.
                GenericEntry entry = Dll.CreateKeychain(name);
                Dll.Sync(name);
                // Selects the empty name before the keychain's local folder is deleted, so the
                // deleted keychain is not the selected one.
                Dll.Ok("selectKeychain", new { name = "" });
                Directory.Delete(Path.Combine(Dll.Documents, name), true);
                // With the local folder gone, the cloud refresh must still list the keychain as
                // RemoteOnly; the second Sync downloads it and the entry's Guid must match the
                // uploaded one.
                JArray list = (JArray)Dll.Ok("getList", new { doCloudRefresh = true })["keychains"];
                Assert.Equal("RemoteOnly", (string)list.Single(k => (string)k["name"] == name)["syncstate"]);
                Dll.Sync(name);
                Keychain kc = Dll.Open(Dll.HeaderPath(name));
                Assert.Equal(entry.Guid, kc.GetEntry("first").Guid);
                kc.Close();
            }
            finally
            {
                // Runs even when an assertion fails, so the next service in the theory starts
                // unconnected.
                Dll.Ok("disconnectCloud");
            }
            Assert.False((bool)Dll.Ok("getCloudState")["isConnected"]);
        }

        [Fact]
        public void ExpiredTokenIsRefreshed_AndSimulatedRefreshFailures()
        {
            Dll.Ok("connectCloud", new { servicename = "Microsoft" });
            // The first expiry is kept so the refresh after the wait can be shown to move it
            // later.
            DateTime expires = (DateTime)Dll.Ok("getCloudState")["accessTokenExpires"];
            WaitForTokenExpiry();
            Dll.Ok("getList", new { doCloudRefresh = true });
            Assert.True((DateTime)Dll.Ok("getCloudState")["accessTokenExpires"] > expires);

            // a transient failure keeps the connection, the next refresh succeeds
            Dll.Ok("simulateNextRefreshTransient");
            WaitForTokenExpiry();
            // Exec rather than Ok, since this call may fail while the simulated transient error is
            // consumed; only the connection state is checked.
            Dll.Exec("getList", new { doCloudRefresh = true });
            Assert.True((bool)Dll.Ok("getCloudState")["isConnected"]);
            // The refresh after a transient failure must succeed again.
            Dll.Ok("getList", new { doCloudRefresh = true });

            // a failed refresh asks for a reconnect
            Dll.Ok("simulateNextRefreshFailure");
            WaitForTokenExpiry();
            // After the simulated failure the state must show disconnected and ask for a
            // reconnect; disconnectCloud clears that.
            Dll.Exec("getList", new { doCloudRefresh = true });
            JToken state = Dll.Ok("getCloudState");
            Assert.False((bool)state["isConnected"]);
            Assert.True((bool)state["reconnectRequired"]);
            Dll.Ok("disconnectCloud");
        }

        [Fact]
        public async Task AReconnectWithoutBrowserKeepsTheTokenRefreshed()
        {
            Dll.Ok("connectCloud", new { servicename = "Microsoft" });
            try
            {
                // the connected account; a reconnect fails before the sign-in, the account stays in use
                ICloudServiceAsync cloud = ServiceFactory.Create("Microsoft");
                var access = new AsyncCloudAccess(cloud);
                await Assert.ThrowsAnyAsync<Exception>(() => access.ConnectCloudAsync(cloud, new NoBrowser()));
                WaitForTokenExpiry();
                Assert.NotNull(await access.GetListAsync(null));
            }
            finally
            {
                Dll.Ok("disconnectCloud");
            }
        }

        [Theory]
        [InlineData("Dropbox2", "dropbox")]
        [InlineData("Google", "google")]
        [InlineData("Microsoft", "microsoft")]
        public async Task ListsAFileOf3GiB(string service, string files)
        {
            Dll.Ok("connectCloud", new { servicename = service });
            string big = Path.Combine(m_server.Files(files), "big.bin");
            try
            {
                using (FileStream file = File.Create(big))
                    file.SetLength(3L << 30); // sparse: takes no room on disk
                GetListCloudActionResult list = await new AsyncCloudAccess().GetListAsync(null);
                // 3L << 30 is 3,221,225,472 bytes, above int.MaxValue (2,147,483,647), so the size
                // has to stay a long from the service's reply to FileSize.
                Assert.Equal(3L << 30, list.Files.Single(f => f.FileName == "big.bin").FileSize);
            }
            finally
            {
                // Removed in finally so the other services' listings do not see it.
                File.Delete(big);
                Dll.Ok("disconnectCloud");
            }
        }

        [Fact]
        public async Task CancelEndsAPendingConnect()
        {
            // a browser whose user never signs in
            string idle = Path.Combine(Dll.Home, "idle-browser");
            Directory.CreateDirectory(idle);
            // A script that has only its shebang line exits at once and opens nothing; chmod +x is
            // needed for PATH lookup to run it.
            File.WriteAllText(Path.Combine(idle, "xdg-open"), "#!/bin/sh\n");
            Process.Start("chmod", "+x \"" + Path.Combine(idle, "xdg-open") + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Placed ahead of the fixture's stubs folder, so this idle xdg-open wins.
            Environment.SetEnvironmentVariable("PATH", idle + ":" + path);
            try
            {
                // Runs on a pool thread because Exec blocks until the sign-in ends.
                Task<JObject> connect = Task.Run(() => Dll.Exec("connectCloud", new { servicename = "Magenta" }));
                // After 3 s the connect must still be pending; Cancel must then end it within 10 s
                // with the code "cancelled".
                Assert.NotSame(connect, await Task.WhenAny(connect, Task.Delay(3000)));
                Dll.Instance.Cancel();
                Assert.Same(connect, await Task.WhenAny(connect, Task.Delay(10000)));
                Assert.Equal("cancelled", (string)(await connect)["code"]);
            }
            finally
            {
                // Restores the PATH with the fixture's stubs folder for the other tests.
                Environment.SetEnvironmentVariable("PATH", path);
            }
            Assert.False((bool)Dll.Ok("getCloudState")["isConnected"]);
        }
    }
}
