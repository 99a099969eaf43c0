using System;
using System.IO;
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
                    Assert.Equal(7, new SettingsStore(create()).GetIntValue("count", 7));
                }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(regPath + "S"))
                {
                    string stored = (string)key.GetValue("token");
                    Assert.NotNull(stored);
                    Assert.DoesNotContain("s3cret", stored);
                }
            }
            finally
            {
                File.Delete(file);
                Registry.CurrentUser.DeleteSubKeyTree(regPath, false);
                Registry.CurrentUser.DeleteSubKeyTree(regPath + "S", false);
            }
        }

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
