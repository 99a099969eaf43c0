/*
 * Maps one keychain onto files in a single folder, all named from the keychain name: a header, an
 * info cache, and per-entry entry and attachment files keyed by a GUID. Each property or getter
 * builds a new file-backed store for the computed path, so no open files are shared. Enumeration
 * lists files with a wildcard pattern and keeps only names that parse back to the exact prefix,
 * GUID and extension. The static name builders and parsers are the single source of these names
 * and their reverse, so they must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Quatetec.Encryption
{
    /// <summary>
    /// A keychain as files in one folder: header &lt;name&gt;.spm, entries &lt;name&gt;_&lt;guid&gt;.spe,
    /// attachments &lt;name&gt;_&lt;guid&gt;.bin and the local info cache &lt;name&gt;.cache.
    /// </summary>
    public class FileKeychainStorage : IKeychainStorage
    {
        private readonly string m_directory;
        private readonly string m_name;

        public FileKeychainStorage(string directory, string name)
        {
            m_directory = directory;
            m_name = name;
        }

        public string DirectoryPath { get { return m_directory; } }

        public string HeaderPath { get { return Path.Combine(m_directory, HeaderFileName(m_name)); } }

        /// <summary>
        /// Each access creates a new store object over the same path.
        /// </summary>
        public IContainerStore Header { get { return new FileContainerStore(HeaderPath); } }

        public IContainerStore InfoCache { get { return _Store(InfoCacheFileName(m_name)); } }

        public void EnsureCreated()
        {
            Directory.CreateDirectory(m_directory);
        }

        public IEnumerable<string> EnumerateEntryIds()
        {
            List<string> ids = new List<string>();
            // A folder that was never created reads as an empty keychain rather than an error.
            if (!Directory.Exists(m_directory))
                return ids;
            // The wildcard is only a coarse filter; for keychain "Work" it also lists
            // "Work_Old_<guid>.spe", which the parse below rejects.
            foreach (string file in Directory.EnumerateFiles(m_directory, EntrySearchPattern(m_name)))
            {
                if (TryParseEntryId(file, m_name, out string id))
                    ids.Add(id);
            }
            return ids;
        }

        public IContainerStore GetEntry(string entryId)        { return _Store(EntryFileName(m_name, entryId)); }
        public IContainerStore GetAttachment(string entryId)   { return _Store(AttachmentFileName(m_name, entryId)); }
        /// <summary>
        /// File.Delete does nothing for a file that is already missing, but still throws when the
        /// folder itself is missing.
        /// </summary>
        public void DeleteEntry(string entryId)                { File.Delete(Path.Combine(m_directory, EntryFileName(m_name, entryId))); }
        public void DeleteAttachment(string entryId)           { File.Delete(Path.Combine(m_directory, AttachmentFileName(m_name, entryId))); }

        public static string HeaderFileName(string keychainName)                     { return keychainName + "." + Keychain.KEYCHAIN_EXTENSION; }
        public static string InfoCacheFileName(string keychainName)                  { return keychainName + "." + Keychain.CACHE_EXTENSION; }
        public static string EntryFileName(string keychainName, string entryId)      { return keychainName + "_" + entryId + "." + Keychain.ENTRY_EXTENSION; }
        public static string AttachmentFileName(string keychainName, string entryId) { return keychainName + "_" + entryId + "." + Keychain.ATTACHMENT_EXTENSION; }
        public static string HeaderSearchPattern()                                   { return "*." + Keychain.KEYCHAIN_EXTENSION; }
        public static string EntrySearchPattern(string keychainName)                 { return keychainName + "_*." + Keychain.ENTRY_EXTENSION; }
        public static string AttachmentSearchPattern(string keychainName)            { return keychainName + "_*." + Keychain.ATTACHMENT_EXTENSION; }

        public static bool IsEntryFileName(string fileName, string keychainName)
        {
            // Only the result matters here; the parsed id is discarded.
            return TryParseEntryId(fileName, keychainName, out string id);
        }

        public static bool IsAttachmentFileName(string fileName, string keychainName)
        {
            return TryParseAttachmentId(fileName, keychainName, out string id);
        }

        /// <summary>
        /// Takes a bare file name or a path. True for exactly &lt;keychainName&gt;_&lt;guid&gt;.spe.
        /// </summary>
        public static bool TryParseEntryId(string fileName, string keychainName, out string entryId)
        {
            return _TryParseId(fileName, keychainName, Keychain.ENTRY_EXTENSION, out entryId);
        }

        /// <summary>
        /// Takes a bare file name or a path. True for exactly &lt;keychainName&gt;_&lt;guid&gt;.bin.
        /// </summary>
        public static bool TryParseAttachmentId(string fileName, string keychainName, out string entryId)
        {
            return _TryParseId(fileName, keychainName, Keychain.ATTACHMENT_EXTENSION, out entryId);
        }

        // The id must be a GUID, so keychain "Work" does not claim "Work_Old_<guid>.spe" of keychain
        // "Work_Old", and the exact extension is required because "*.spe" also matches ".spe*" on
        // Windows. The id keeps its case.
        private static bool _TryParseId(string fileName, string keychainName, string extension, out string id)
        {
            id = null;
            if (string.IsNullOrEmpty(fileName) || string.IsNullOrEmpty(keychainName))
                return false;
            string name = Path.GetFileName(fileName);
            string prefix = keychainName + "_";
            string suffix = "." + extension;
            // The length test guarantees a non-empty id. For "Work", prefix "Work_" has 5
            // characters and suffix ".spe" has 4, so a name needs at least 10.
            if (name.Length <= prefix.Length + suffix.Length || !name.StartsWith(prefix, StringComparison.Ordinal) || !name.EndsWith(suffix, StringComparison.Ordinal))
                return false;
            // With a 36-character GUID the name "Work_<guid>.spe" is 45 characters long, and the
            // id is Substring(5, 45 - 5 - 4), which is the 36 characters between the prefix and
            // the suffix.
            string candidate = name.Substring(prefix.Length, name.Length - prefix.Length - suffix.Length);
            // Guid.TryParse also accepts other GUID layouts, such as braces or no hyphens, and the
            // id is returned exactly as written in the file name.
            if (!Guid.TryParse(candidate, out Guid guid))
                return false;
            id = candidate;
            return true;
        }

        private IContainerStore _Store(string fileName)
        {
            // The store wraps the combined path only; the file itself is not opened or created
            // here.
            return new FileContainerStore(Path.Combine(m_directory, fileName));
        }
    }
}
