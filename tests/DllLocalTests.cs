/*
 * Covers the DLL's local commands without a cloud connection: log level and weblog settings and
 * how the level gates log events, settings that persist across separate host processes started in
 * portable mode, and listing keychains in the new and old formats from the documents folder, app
 * data and registry profiles, together with the rules for selecting one. The logging singleton is
 * shared with the other test classes, so the test that changes the level sets it back to warn at
 * its end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quatetec.Encryption;
using Xunit;

namespace Quatetec.Tests
{
    /// <summary>The DLL's local jobs, through Execute as the host calls it.</summary>
    public class DllLocalTests
    {
        [Fact]
        public void InitAndLogSettings()
        {
            // Lower-case level names are accepted and read back in upper case; an unknown name
            // such as VERBOSE fails with invalid_loglevel.
            Dll.Ok("setLogLevel", new { level = "error" });
            Assert.Equal("en", AppBase.AppBase.Singleton.LanguageID);
            Dll.Ok("setWeblogEnabled", new { enable = false });
            JToken settings = Dll.Ok("getLogSettings");
            Assert.Equal("ERROR", (string)settings["level"]);
            Assert.False((bool)settings["weblogEnabled"]);
            Dll.Fails("invalid_loglevel", "setLogLevel", new { level = "VERBOSE" });

            // the level gates what reaches the targets
            var logging = AppBase.AppBase.Singleton.Logging;
            var seen = new System.Collections.Generic.List<Util.LogLevel>();
            EventHandler<AppBase.LogEventArgs> record = (sender, e) => seen.Add(e.Level);
            logging.LogEvent += record;
            logging.Info("TEST", "info");
            logging.Warn("TEST", "warn");
            logging.Error("TEST", "error");
            logging.LogEvent -= record;
            // At level error, Info and Warn are dropped and only Error reaches the handler.
            Assert.Equal(new[] { Util.LogLevel.Error }, seen.ToArray());
            // the lowest level lets everything through
            Dll.Ok("setLogLevel", new { level = "debug" });
            Assert.Equal("DEBUG", (string)Dll.Ok("getLogSettings")["level"]);
            logging.LogEvent += record;
            logging.Log("TEST", "log");
            logging.LogEvent -= record;
            Assert.Equal(Util.LogLevel.Log, seen.Last());
            // Restores warn, since the logging singleton stays in place for the other tests.
            Dll.Ok("setLogLevel", new { level = "warn" });
            // Command names are case sensitive: the lower-case spelling is rejected while
            // getCloudState works.
            Dll.Fails("invalid_command", "getcloudstate");
            Assert.False((bool)Dll.Ok("getCloudState")["isConnected"]);
        }

        [Fact]
        public void PortableSettingsOutliveTheProcess()
        {
            string home = Path.Combine(Dll.Home, "portable");
            // The first process writes the settings, and a second one with the same HOME must read
            // them back.
            _StartPortable(home, "setBackupSettings {\"enabled\":true,\"retentionDays\":12}\nsetLogLevel {\"level\":\"error\"}\n");
            JObject[] read = _StartPortable(home, "getBackupSettings\ngetLogSettings\n");
            Assert.Equal(12, (int)read[0]["data"]["retentionDays"]);
            Assert.Equal("ERROR", (string)read[1]["data"]["level"]);
        }

        /// <summary>Starts the host example with -Portable and its own HOME and reads its results.</summary>
        private static JObject[] _StartPortable(string home, string input)
        {
            // The host example reads one command per line from standard input; closing the input
            // ends its loop.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HostExample.exe") + "\" -Portable")
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // SupportMultipleContent lets one reader take the consecutive JSON objects the
                // process prints, one per command. Standard output is read to its end before
                // WaitForExit.
                var reader = new JsonTextReader(process.StandardOutput) { SupportMultipleContent = true };
                var results = new System.Collections.Generic.List<JObject>();
                while (reader.Read())
                    results.Add(JObject.Load(reader));
                process.WaitForExit();
                return results.ToArray();
            }
        }

        [Fact]
        public void ListsNewAndRegisteredOldKeychains_AndSelects()
        {
            Dll.CreateKeychain("Listed");
            // old-format keychains are found through the registry profiles of both generations
            string legacyDir = Path.Combine(Dll.Home, "legacy");
            // Keychains of both generations are made in a folder outside the documents folder and
            // reach the list only through their registry profile values, which give the header
            // path.
            foreach (string generation in new[] { "22", "26" })
            {
                string name = "Old" + generation;
                Dll.CreateKeychain(name, legacyDir);
                string header = Path.Combine(legacyDir, name, name + ".spm");
                // OpenWrite does not truncate, so only the first four bytes of the header are
                // replaced with the old marker.
                using (FileStream s = File.OpenWrite(header))
                    s.Write(new byte[] { (byte)'E', (byte)'C', (byte)'0', (byte)'2' }, 0, 4);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Quatetec\PasswordManager\" + generation + @"\Profiles"))
                    key.SetValue(name, header);
            }

            // the header tells the format: a plain keychain file in app data in the new one, a
            // keychain folder whose header holds the old marker in the old one
            Directory.CreateDirectory(KeychainListWindows.GetAppDataKeychainsPath());
            // A copy of a new header in app data is listed under its file name, "Plain".
            File.Copy(Dll.HeaderPath("Listed"), Path.Combine(KeychainListWindows.GetAppDataKeychainsPath(), "Plain.spm"));
            Dll.CreateKeychain("OldHeader");
            using (FileStream s = File.OpenWrite(Dll.HeaderPath("OldHeader")))
                s.Write(new byte[] { (byte)'E', (byte)'C', (byte)'0', (byte)'3' }, 0, 4);

            JArray list = (JArray)Dll.Ok("getList", new { })["keychains"];
            JToken listed = list.Single(k => (string)k["name"] == "Listed");
            Assert.Equal("new", (string)listed["type"]);
            Assert.Equal(Dll.HeaderPath("Listed"), (string)listed["path"]);
            Assert.Equal("Documents", (string)listed["location"]);
            Assert.Equal("old", (string)list.Single(k => (string)k["name"] == "Old22")["type"]);
            Assert.Equal("old", (string)list.Single(k => (string)k["name"] == "Old26")["type"]);
            Assert.Equal("new", (string)list.Single(k => (string)k["name"] == "Plain")["type"]);
            Assert.Equal("old", (string)list.Single(k => (string)k["name"] == "OldHeader")["type"]);
            // without arguments the list is read as with empty ones
            Assert.Equal(list.Count, ((JArray)Dll.Ok("getList")["keychains"]).Count);

            Assert.Equal("Listed", (string)Dll.Ok("selectKeychain", new { name = "Listed" })["name"]);
            // Selection matches names case-sensitively, and an old-format keychain cannot be
            // selected.
            Dll.Fails("invalid_keychainname", "selectKeychain", new { name = "listed" });
            Dll.Fails("invalid_keychain_selected", "selectKeychain", new { name = "Old22" });
        }
    }
}
