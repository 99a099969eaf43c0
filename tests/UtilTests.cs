/*
 * Checks small utilities against real storage and a real local HTTP listener: settings written and
 * read again through the file, registry and protected registry providers, content types forwarded
 * by the web client, timestamps taken from file names, and file-name validation codes. The
 * settings test uses a temp file and registry keys with a GUID in the path, and removes them all
 * in finally. Its use of the Windows registry and of HttpListener ties these tests to Windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;
using Quatetec.AppBase;
using Quatetec.Util;
using Xunit;

namespace Quatetec.Tests
{
    public class UtilTests
    {
        [Fact]
        public void SettingsRoundTripThroughEachProvider()
        {
            string file = Path.GetTempFileName();
            string regPath = @"Software\QuatetecTests\" + Guid.NewGuid().ToString("N");
            try
            {
                // Each factory is called again for the writer, the reader and the final check, so
                // every value has to come back from storage and not from a store's memory.
                foreach (Func<ISettingsProvider> create in new Func<ISettingsProvider>[] {
                    () => new SettingsProviderFile(file),
                    () => new SettingsProviderRegistry(regPath),
                    () => new SecureSettingsProviderWindows(regPath + "S") })
                {
                    var store = new SettingsStore(create());
                    store.SetValue("token", "s3cret value");
                    store.SetIntValue("count", 42);
                    store.SetEnumValue("level", LogLevel.Warn);
                    store.Flush();

                    var reread = new SettingsStore(create());
                    Assert.Equal("s3cret value", reread.GetValue("token"));
                    Assert.Equal(42, reread.GetIntValue("count", 0));
                    Assert.Equal(LogLevel.Warn, reread.GetEnumValue("level", LogLevel.Log));
                    reread.DeleteValue("count");
                    reread.Flush();
                    // After DeleteValue and Flush, a fresh store finds no count and returns the
                    // given default 7.
                    Assert.Equal(7, new SettingsStore(create()).GetIntValue("count", 7));
                }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath + "S"))
                {
                    // The protected provider does store a registry value, but the plain text of
                    // the secret does not appear in it.
                    string stored = (string)key.GetValue("token");
                    Assert.NotNull(stored);
                    Assert.DoesNotContain("s3cret", stored);
                }

                // a save that failed is retried by the next flush
                Directory.CreateDirectory(file + ".late");
                var late = new SettingsStore(new SettingsProviderFile(file + ".late"));
                late.SetValue("token", "kept");
                late.Flush();
                Directory.Delete(file + ".late");
                late.Flush();
                Assert.Equal("kept", new SettingsStore(new SettingsProviderFile(file + ".late")).GetValue("token"));
                // a file that does not load is kept before a flush replaces it
                File.WriteAllText(file, "<Settings><token>old</token><count>4");
                late = new SettingsStore(new SettingsProviderFile(file));
                late.SetValue("token", "new");
                late.Flush();
                Assert.Equal("<Settings><token>old</token><count>4", File.ReadAllText(file + ".bak"));
            }
            finally
            {
                File.Delete(file);
                File.Delete(file + ".bak");
                File.Delete(file + ".late");
                // False makes a missing key no error, since a failed run may never have created
                // it.
                Registry.CurrentUser.DeleteSubKeyTree(regPath, false);
                Registry.CurrentUser.DeleteSubKeyTree(regPath + "S", false);
            }
        }

        [Fact]
        public void WebAccessSendsTheCallersContentType()
        {
            var listener = new HttpListener();
            string url = "http://127.0.0.1:" + WebDavServer.FreePort() + "/";
            // HttpListener requires prefixes that end with a slash, which the url supplies.
            listener.Prefixes.Add(url);
            listener.Start();
            // answers each request with the content type it came with
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext context = listener.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes(context.Request.ContentType ?? "");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                    catch (Exception) { }
                }
            });
            try
            {
                var web = new HttpClientAsyncWebAccess();
                var headers = new Dictionary<string, string> { { "Content-Type", "application/json; charset=utf-8" } };
                // Both the string post and the streamed request must pass the caller's full header
                // value through unchanged.
                Assert.Equal("application/json; charset=utf-8", web.PostAsync(url, "{}", headers, default).Result);
                using (var reader = new StreamReader(web._RequestStreamAsync(HttpMethod.Post, url, "{}", headers, default).Result))
                    Assert.Equal("application/json; charset=utf-8", reader.ReadToEnd());
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void TimestampFromFileName()
        {
            // The 13 digits are milliseconds, so 1700000000123 gives 1700000000 seconds with the
            // 123 dropped; a name with no digits gives null.
            Assert.Equal(1700000000L, TimeHelper.GetTimestampFromFilename("backup_1700000000123.json"));
            Assert.Null(TimeHelper.GetTimestampFromFilename("long_file_name_x.json"));
        }

        /// <summary>
        /// Each row gives a name, whether it is valid and the expected code; ".hidden" counts as
        /// valid yet reports a leading-character code, and a single space counts as empty.
        /// </summary>
        [Theory]
        [InlineData("My Keychain", true, FileNameValidationCode.Valid)]
        [InlineData(".hidden", true, FileNameValidationCode.LeadingCharacterIllegal)]
        [InlineData("a/b", false, FileNameValidationCode.IllegalCharacter)]
        [InlineData("COM1", false, FileNameValidationCode.ReservedName)]
        [InlineData("name.", false, FileNameValidationCode.TrailingCharacterIllegal)]
        [InlineData(" ", false, FileNameValidationCode.Empty)]
        public void FileNameValidationRules(string name, bool valid, FileNameValidationCode code)
        {
            FileNameValidation result = Validation.ValidateFileName(name);
            Assert.Equal(valid, result.IsValid);
            Assert.Equal(code, result.Code);
        }
    }
}
