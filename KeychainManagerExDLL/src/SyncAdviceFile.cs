using Quatetec;
using Quatetec.AppBase;
using System;
using System.Globalization;
using System.IO;

namespace KeychainManagerExDLL
{
    /// <summary>
    /// Maintains a localized, empty hint file at the root of the user's storage folder. The file names
    /// come from the <c>syncadvicefile_name</c> entries of the localized strings, one per supported
    /// language. The file for the installed UI language is written and every other language's file is
    /// removed. Failures are logged but never thrown.
    /// </summary>
    internal static class SyncAdviceFile
    {
        private const string LOGTAG = "SyncAdviceFile";

        /// <summary>
        /// Safe to call repeatedly: an existing kept file is left as is, and any exception is only
        /// logged.
        /// </summary>
        public static void Ensure(string baseFolderPath)
        {
            try
            {
                // A null or empty path does nothing, with no folder created and nothing logged.
                if (string.IsNullOrEmpty(baseFolderPath))
                    return;

                // If the localized names cannot be read, leave any existing files untouched rather than
                // delete without the ability to write the right one.
                System.Collections.Generic.IReadOnlyDictionary<string, string> localizedNames = LocalizedStrings.GetAll("syncadvicefile_name");
                if (localizedNames == null) return;

                Directory.CreateDirectory(baseFolderPath);
                // Uses the machine's installed UI language, not the current thread's culture.
                string uiLanguage = CultureInfo.InstalledUICulture.TwoLetterISOLanguageName;
                string keepFileName = LocalizedStrings.Get("syncadvicefile_name", uiLanguage);
                // Delete every known localization except the current one, write the current one.
                foreach (string fileName in localizedNames.Values)
                {
                    string path = Path.Combine(baseFolderPath, fileName);
                    // Ordinal comparison; if two languages share this name, the file is kept,
                    // never deleted.
                    if (fileName == keepFileName)
                    {
                        // Only creates the file when absent, so the kept file's existing contents
                        // are never overwritten.
                        if (!File.Exists(path))
                            File.WriteAllBytes(path, Array.Empty<byte>());
                    }
                    else if (File.Exists(path))
                    {
                        // One failed delete aborts the loop, leaving later names unprocessed.
                        File.Delete(path);
                    }
                }
            }
            catch (Exception ex)
            {
                AppBase.Singleton.Logging.Warn(LOGTAG, "Could not maintain the sync advice file: " + ex.Message);
            }
        }
    }
}
