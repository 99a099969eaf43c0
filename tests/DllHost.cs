using System;
using System.IO;
using KeychainManagerExDLL;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Quatetec.Encryption;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quatetec.Tests
{
    /// <summary>
    /// Drives the DLL the way the host example does. The tests run with their own HOME
    /// (tests/bin/home), which `dotnet test` empties before the run.
    /// </summary>
    public static class Dll
    {
        public const string PASSWORD = "host password";
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static readonly string Documents = Path.Combine(Home, "Quatetec Password Manager");
        public static readonly IKeychainManagerExDLL Instance = _Start();

        private static IKeychainManagerExDLL _Start()
        {
            IKeychainManagerExDLL dll = new KeychainManagerExDLLImpl();
            dll.Init(new[] { "-SpmLanguage", "en" });
            return dll;
        }

        /// <summary>Runs a command through the host example's call.</summary>
        public static JObject Exec(string command, object args = null)
        {
            return JObject.Parse(HostExample.Program.Execute(Instance, command, args == null ? null : args is string s ? s : JObject.FromObject(args).ToString()));
        }

        /// <summary>Runs a command that must succeed and returns its data.</summary>
        public static JToken Ok(string command, object args = null)
        {
            JObject result = Exec(command, args);
            Assert.True((string)result["status"] != "failed", command + ": " + result);
            return result["data"];
        }

        public static void Fails(string code, string command, object args = null)
        {
            JObject result = Exec(command, args);
            Assert.True((string)result["code"] == code, command + ": " + result);
        }

        /// <summary>A new-format keychain with one entry in the documents folder.</summary>
        public static GenericEntry CreateKeychain(string name, string folder = null)
        {
            Keychain kc = new Keychain();
            kc.CreateNew(Path.Combine(folder ?? Documents, name), name, PASSWORD);
            GenericEntry entry = AddEntry(kc, "first");
            kc.Close();
            return entry;
        }

        public static GenericEntry AddEntry(Keychain kc, string title, byte[] attachment = null)
        {
            GenericEntry entry = new GenericEntry(1) { Title = title };
            entry.SetData("username", title + "-user");
            kc.AttachEntry(entry);
            if (attachment != null)
                entry.Attach(attachment, title + ".txt");
            Assert.True(entry.Save(true, false));
            return entry;
        }

        public static Keychain Open(string headerPath, string password = PASSWORD)
        {
            Keychain kc = KeychainFileExtensions.FromFile(headerPath);
            kc.SetPassword(password);
            Assert.Equal(ResultCode.RESULT_SUCCESS, kc.OpenHeader());
            kc.OpenEntries();
            return kc;
        }

        /// <summary>Lists the keychains and selects one, with backup recording on or off.</summary>
        public static void Select(string name, bool recording)
        {
            Ok("setBackupSettings", new { enabled = recording });
            Ok("getList", new { });
            Ok("selectKeychain", new { name });
        }

        /// <summary>The host gives an entry a new title, saves it and tells the DLL.</summary>
        public static void Rename(string name, string guid, string title, string modified = null)
        {
            Keychain kc = Open(HeaderPath(name));
            kc.Entries[guid].Title = title;
            Assert.True(kc.Entries[guid].Save(true, false));
            kc.Close();
            Ok("onEntrySaved", new { entryguid = guid, modified });
        }

        /// <summary>The host gives the keychain a new password and saves its header.</summary>
        public static void ChangePassword(Keychain kc)
        {
            Assert.Equal(ResultCode.RESULT_SUCCESS, kc.ChangePassword("new password"));
            Assert.True(kc.SaveHeader());
        }

        /// <summary>The selected keychain's history, newest first.</summary>
        public static JArray Events(object args = null) => (JArray)Ok("getBackupHistory", args)["events"];

        /// <summary>Lists with the cloud, selects the keychain and syncs its header and entries.</summary>
        public static void Sync(string name)
        {
            Ok("getList", new { doCloudRefresh = true });
            Ok("selectKeychain", new { name });
            Ok("refreshCloud");
            Ok("syncHeader");
            Ok("syncEntries");
        }

        public static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        }

        public static string HeaderPath(string name) => Path.Combine(Documents, name, FileKeychainStorage.HeaderFileName(name));
    }
}
