/*
 * Export and Import move a keychain between its encrypted form and a plain bundle. Export checks
 * that the entry key is present, then serializes the header and each entry. It writes each
 * attachment decrypted under a GUID-based name and saves one JSON file, then packs the work folder
 * into a ZIP. Import opens the bundle through a _BundleReader (ZIP or folder) and checks Format
 * and Version. It re-encrypts each entry and then its attachment with the target's entry key, and
 * finally merges the header. Both sides build the attachment container path the same way from the
 * directory path, the keychain name and the GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Quatetec.Util;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Plaintext export/import of a keychain: a ZIP bundle with one big JSON file (header + all decrypted
    /// entries + attachment metadata) and the decrypted attachment files in an attachments/ folder.
    /// WARNING: the export is NOT encrypted - everything lands as plain text on disk.
    /// </summary>
    public static class KeychainImportExportExtensions
    {
        /// <summary>
        /// Import accepts a bundle only if its Format equals this tag exactly (ordinal comparison)
        /// and its Version equals FORMAT_VERSION.
        /// </summary>
        public const string FORMAT_TAG = "SPMKeychainExport";
        /// <summary>
        /// Import rejects any other Version, so raising this value makes Import refuse bundles
        /// written with the current one.
        /// </summary>
        public const int FORMAT_VERSION = 1;
        /// <summary>
        /// The JSON name is used both to write the bundle and to locate it again; the ZIP reader
        /// matches it case-insensitively.
        /// </summary>
        public const string JSON_NAME = "keychain.json";
        /// <summary>
        /// The attachments folder is resolved relative to the folder holding the JSON, in both the
        /// folder and the ZIP reader.
        /// </summary>
        public const string ATTACHMENTS_DIR = "attachments";
        /// <summary>
        /// This header key is dropped on export and ignored on merge, so a keychain's entry key
        /// never travels through a bundle.
        /// </summary>
        private const string HEADER_ENTRYKEY = "entrykey";

        // ------------------------------------------------------------------ Export

        private enum AttachmentExportStatus { Ok, MissingLocally, Failed }

        /// <summary>
        /// EntryCount includes entries whose attachment failed or was missing, so the attachment
        /// counters explain the difference.
        /// </summary>
        public class ExportResult
        {
            public string OutputPath;
            public bool IsZip;
            public int EntryCount;
            public int AttachmentCount;
            /// <summary>
            /// Only counted; a missing container adds no warning, unlike a failed one.
            /// </summary>
            public int AttachmentsMissingLocally;
            public int AttachmentFailures;
            public List<string> Warnings = new List<string>();
        }

        /// <summary>Writes all decrypted entries of the keychain to a JSON file and attachments to files.</summary>
        public static ExportResult Export(this Keychain kc, string parentDirectory)
        {
            // The directory path is required because every attachment container path is built by
            // appending to it.
            if (kc == null) throw new ArgumentNullException("kc");
            if (String.IsNullOrEmpty(kc.Name)) throw new InvalidOperationException("Keychain has no name.").WithCode("missing_name");
            if (String.IsNullOrEmpty(kc.GetDirectoryPath())) throw new InvalidOperationException("Keychain has no path.").WithCode("missing_path");
            if (String.IsNullOrEmpty(parentDirectory)) throw new ArgumentNullException("parentDirectory");

            ExportResult result = new ExportResult();

            // The key is fetched only to fail early with a coded error; the value is not kept,
            // since attachments are read via the entry or the candidates.
            try { kc.GetEntryPassword(); }
            catch (Exception ex) { throw new InvalidOperationException("entrykey not available from header: " + ex.Message, ex).WithCode("entrykey_unavailable"); }

            // Per-entry key candidates, tried in order. First success wins.
            List<byte[]> keyCandidates = _CollectKeyCandidates(kc);

            // The stamp has one-second resolution in local time. Two exports to the same parent
            // within one second reuse the folder and ZIP name, and the earlier ZIP is deleted
            // before packing.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string bundleName = kc.Name + "_export_" + stamp;
            string workDir = Path.Combine(parentDirectory, bundleName);
            // The attachments folder is not created here but only when the first attachment is
            // written, so a bundle without attachments has none.
            Directory.CreateDirectory(workDir);
            string attachmentsDir = Path.Combine(workDir, ATTACHMENTS_DIR);

            ExportFile export = new ExportFile();
            export.Format = FORMAT_TAG;
            export.Version = FORMAT_VERSION;
            export.KeychainName = kc.Name;
            // The export time is stored in UTC, while the folder stamp above uses local time.
            export.ExportedAt = DateTime.UtcNow;
            export.Header = _SerializeHeader(kc.Header);
            export.Entries = new List<ExportedEntry>();

            Dictionary<string, GenericEntry> entries = kc.GetEntries();
            if (entries != null)
            {
                foreach (KeyValuePair<string, GenericEntry> kv in entries)
                {
                    GenericEntry entry = kv.Value;
                    // Null entries and entries without a GUID are dropped silently and not
                    // counted.
                    if (entry == null || entry.Guid == null) continue;

                    ExportedEntry ee = _SerializeEntry(entry);

                    // Container presence via DataContainsKey
                    if (entry.DataContainsKey("binaryfilename"))
                    {
                        string attachmentFile;
                        string attachmentDetail;
                        // Whatever the status, the entry itself is still exported. Only Ok sets
                        // Attachment, so Import tries to restore just the attachments that were
                        // actually written.
                        AttachmentExportStatus status = _ExportAttachment(kc, entry, keyCandidates, attachmentsDir, out attachmentFile, out attachmentDetail);
                        switch (status)
                        {
                        case AttachmentExportStatus.Ok:
                            // Holds the file name relative to the attachments folder, for example
                            // "<guid>.pdf", which the readers look up again.
                            ee.Attachment = attachmentFile;
                            result.AttachmentCount++;
                            break;
                        case AttachmentExportStatus.MissingLocally:
                            result.AttachmentsMissingLocally++; // container missing locally - nothing to export
                            break;
                        default:
                            result.AttachmentFailures++;
                            result.Warnings.Add("Attachment " + entry.Guid + ": " + attachmentDetail);
                            break;
                        }
                    }

                    export.Entries.Add(ee);
                    result.EntryCount++;
                }
            }

            // The whole export is built in memory as one indented string before it is written.
            string json = JsonConvert.SerializeObject(export, Formatting.Indented);
            File.WriteAllText(Path.Combine(workDir, JSON_NAME), json, Encoding.UTF8);

            // Pack the work directory to a ZIP next to the work directory, remove the work directory
            string zipPath = Path.Combine(parentDirectory, bundleName + ".zip");
            // Any failure while deleting the old ZIP, packing or removing the folder falls back to
            // reporting the folder as the output, with a warning.
            try
            {
                if (File.Exists(zipPath)) File.Delete(zipPath);
                // With includeBaseDirectory false, keychain.json lands at the ZIP root. The ZIP
                // reader also accepts it one folder deep.
                ZipFile.CreateFromDirectory(workDir, zipPath, CompressionLevel.Optimal, false);
                Directory.Delete(workDir, true);
                result.OutputPath = zipPath;
                result.IsZip = true;
            }
            catch (Exception ex)
            {
                result.OutputPath = workDir;
                result.IsZip = false;
                result.Warnings.Add("ZIP failed, keeping folder: " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// The header is carried as an ExportedEntry with a null Guid, a fixed Type of 1 and no
        /// attachment; Import reads back only its Data.
        /// </summary>
        private static ExportedEntry _SerializeHeader(HeaderEntry header)
        {
            ExportedEntry ee = new ExportedEntry();
            ee.Guid = null;
            ee.Title = header.Title;
            ee.Type = 1;
            ee.CreatedAt = header.CreatedAt;
            ee.LastModified = header.LastModified;
            ee.Data = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> kv in header.GetData())
            {
                if (kv.Key == HEADER_ENTRYKEY) continue; // target keychain keeps its own entrykey
                ee.Data[kv.Key] = kv.Value;
            }
            // The user data dictionary is copied rather than shared with the header.
            ee.UserData = new Dictionary<string, string>(header.GetUserData());
            ee.Attachment = null;
            return ee;
        }

        /// <summary>
        /// Both dictionaries are copied. Attachment starts null and is set by Export only after the
        /// container is written.
        /// </summary>
        private static ExportedEntry _SerializeEntry(GenericEntry entry)
        {
            return new ExportedEntry
            {
                Guid = entry.Guid,
                Title = entry.Title,
                Type = (int)entry.Type,
                CreatedAt = entry.CreatedAt,
                LastModified = entry.LastModified,
                Data = new Dictionary<string, string>(entry.GetData()),
                UserData = new Dictionary<string, string>(entry.GetUserData()),
                Attachment = null
            };
        }

        /// <summary>
        /// writtenName is set only on Ok; failureDetail explains Failed. A missing container
        /// returns early without trying any key.
        /// </summary>
        private static AttachmentExportStatus _ExportAttachment(Keychain kc, GenericEntry entry, List<byte[]> keyCandidates, string attachmentsDir, out string writtenName, out string failureDetail)
        {
            writtenName = null;
            failureDetail = null;

            // No .bin on disk is genuinely "nothing to export"
            string binPath = kc.GetDirectoryPath() + FileKeychainStorage.AttachmentFileName(kc.Name, entry.Guid);
            // The path is a plain concatenation of the keychain directory and AttachmentFileName,
            // the same formula _WriteAttachment uses.
            if (!File.Exists(binPath)) return AttachmentExportStatus.MissingLocally;

            byte[] data = null;
            try
            {
                // An exception here is only recorded; control falls through to the key candidates.
                data = entry.OpenAttachment();
            }
            catch (Exception ex)
            {
                failureDetail = "OpenAttachment: " + ex.GetType().Name + ": " + ex.Message;
            }

            // Null and empty results are treated alike. Because the candidate loop also rejects
            // empty plaintext, a genuinely zero-byte attachment ends as Failed.
            if (data == null || data.Length == 0)
            {
                // Entry's stored key failed or gave an empty stream - try the other known keys directly.
                byte[] recovered = _TryMultiKeyDecrypt(binPath, keyCandidates, out string multiKeyDetail);
                if (recovered == null)
                {
                    // The OpenAttachment error takes precedence over the candidate detail when
                    // both exist.
                    failureDetail = failureDetail ?? multiKeyDetail ?? "unknown error";
                    return AttachmentExportStatus.Failed;
                }
                data = recovered;
            }

            try
            {
                // For example, "report.pdf" gives ".pdf", and "notes" or an empty name gives
                // ".bin". The file is named after the GUID, so entries with equal display names do
                // not collide.
                string ext = _ExtensionFromDisplayName(entry.GetData("binaryfiledisplayname", ""));
                string fileName = entry.Guid + ext;
                Directory.CreateDirectory(attachmentsDir);
                // WriteAllBytes overwrites a file of the same name already in the folder.
                File.WriteAllBytes(Path.Combine(attachmentsDir, fileName), data);
                writtenName = fileName;
                return AttachmentExportStatus.Ok;
            }
            catch (Exception ex)
            {
                failureDetail = "Write: " + ex.GetType().Name + ": " + ex.Message;
                return AttachmentExportStatus.Failed;
            }
        }

        /// <summary>Tries all known key candidates against a .bin container. Returns plaintext on the first
        /// success; otherwise null with an error detail (last exception, else the last open result).</summary>
        private static byte[] _TryMultiKeyDecrypt(string binPath, List<byte[]> keyCandidates, out string detail)
        {
            detail = null;
            // lastRc keeps the last non-zero Open result; -1 is used here to mark a key that
            // opened but yielded no plaintext.
            int lastRc = 0;
            string lastError = null;
            foreach (byte[] key in keyCandidates)
            {
                // Null candidates, which GetPassword may contribute, and empty ones are skipped.
                if (key == null || key.Length == 0) continue;
                try
                {
                    EncryptedContainer ec = new EncryptedContainer();
                    // Each key gets a fresh container bound to the same file, so a failed attempt
                    // leaves no state behind for the next key.
                    ec.Bind(new FileContainerStore(binPath));
                    ec.Prefetch();
                    // A clone is passed so the shared candidate array keeps its bytes for later
                    // entries, whatever the container does with the array.
                    ec.SetPassword((byte[])key.Clone(), false);
                    int rc = ec.Open();
                    if (rc != 0) { lastRc = rc; continue; }
                    byte[] data = ec.GetData();
                    if (data == null || data.Length == 0) { lastRc = -1; continue; }
                    return data;
                }
                catch (Exception ex)
                {
                    lastError = ex.GetType().Name + ": " + ex.Message;
                }
            }
            // Any exception's message wins over result codes. With no exception, -1 yields the
            // empty text, otherwise the code is reported. An empty candidate list gives "Open rc=0
            // with all keys".
            detail = lastError ?? (lastRc == -1 ? "empty plaintext with all keys" : "Open rc=" + lastRc + " with all keys");
            return null;
        }

        /// <summary>Ordered list of per-entry key candidates: password, derived password, stored entry password.</summary>
        private static List<byte[]> _CollectKeyCandidates(Keychain kc)
        {
            // Each source's failure is swallowed, so the list may hold fewer than three keys or
            // none.
            List<byte[]> keys = new List<byte[]>();
            try { keys.Add(kc.Header.GetPassword()); } catch (Exception) { }
            try
            {
                byte[] derived = kc.Header.GetDerivedPassword();
                if (derived != null && derived.Length > 0) keys.Add(derived);
            }
            catch (Exception) { }
            try
            {
                string ep = kc.Header.GetData("entrypassword", "");
                // The header stores this key as a string; StringToByteArray turns it back into
                // bytes.
                if (!String.IsNullOrEmpty(ep)) keys.Add(HeaderEntry.StringToByteArray(ep));
            }
            catch (Exception) { }
            return keys;
        }

        private static string _ExtensionFromDisplayName(string displayName)
        {
            // A missing display name or a name without extension both give ".bin".
            if (String.IsNullOrEmpty(displayName)) return ".bin";
            string ext = Path.GetExtension(displayName);
            return String.IsNullOrEmpty(ext) ? ".bin" : ext;
        }

        // ------------------------------------------------------------------ Import

        public class ImportResult
        {
            /// <summary>
            /// An entry counted as written may still have a failed attachment, which is counted
            /// separately under AttachmentsFailed.
            /// </summary>
            public int EntriesWritten;
            public int EntriesSkipped;
            public int EntriesFailed;
            public int AttachmentsWritten;
            public int AttachmentsFailed;
            public bool HeaderUpdated;
            /// <summary>GUIDs of entries that were written or updated (for the UI to match by GUID instead of entry instances)</summary>
            public List<string> WrittenEntryGuids = new List<string>();
            /// <summary>GUIDs of entries whose attachment was written</summary>
            public List<string> WrittenAttachmentGuids = new List<string>();
            public List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Loads decrypted entries from a ZIP bundle or an unpacked export folder and writes them encrypted
        /// into this keychain with the current entrykey. Existing entries (same GUID) are skipped unless
        /// overwriteExisting is set.
        /// </summary>
        public static ImportResult Import(this Keychain kc, string source, bool overwriteExisting)
        {
            if (kc == null) throw new ArgumentNullException("kc");
            if (String.IsNullOrEmpty(source)) throw new ArgumentNullException("source");

            byte[] entrykey;
            // The entry key comes from the target keychain, not from the bundle, so imported
            // entries are encrypted for this keychain.
            try { entrykey = kc.GetEntryPassword(); }
            catch (Exception ex) { throw new InvalidOperationException("entrykey not available from current keychain: " + ex.Message, ex).WithCode("entrykey_unavailable"); }

            // A source counts as a ZIP only if it is an existing file with a ".zip" extension in
            // any letter case. Any other path must be an existing folder.
            bool isZip = File.Exists(source) && String.Equals(Path.GetExtension(source), ".zip", StringComparison.OrdinalIgnoreCase);
            if (!isZip && !Directory.Exists(source)) throw new FileNotFoundException("Source is neither a .zip file nor a folder: " + source).WithCode("invalid_source");

            // The reader stays open for the whole import, because attachments are read lazily per
            // entry; disposing it closes the ZIP archive.
            using (_BundleReader reader = isZip ? (_BundleReader)new _ZipBundleReader(source) : new _FolderBundleReader(source))
            {
                string json = reader.ReadJson();
                if (json == null) throw new FileNotFoundException(JSON_NAME + " not found in " + source).WithCode("json_not_found");
                // Malformed JSON surfaces as the serializer's own exception, not as a coded error.
                ExportFile export = JsonConvert.DeserializeObject<ExportFile>(json);
                if (export == null || !String.Equals(export.Format, FORMAT_TAG, StringComparison.Ordinal) || export.Version != FORMAT_VERSION)
                {
                    throw new InvalidDataException("Invalid export format.").WithCode("invalid_format");
                }

                ImportResult result = new ImportResult();

                // The set is a snapshot taken before any write and is matched case-insensitively.
                // Two entries sharing a GUID within one bundle are both written.
                HashSet<string> existingGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                Dictionary<string, GenericEntry> existingEntries = kc.GetEntries();
                if (existingEntries != null)
                {
                    foreach (string guid in existingEntries.Keys) existingGuids.Add(guid);
                }

                if (export.Entries != null)
                {
                    foreach (ExportedEntry ee in export.Entries)
                    {
                        // Entries without a GUID count as failed rather than skipped.
                        if (ee == null || String.IsNullOrEmpty(ee.Guid))
                        {
                            result.EntriesFailed++;
                            result.Warnings.Add("Entry without GUID skipped.");
                            continue;
                        }

                        if (!overwriteExisting && existingGuids.Contains(ee.Guid))
                        {
                            result.EntriesSkipped++;
                            continue;
                        }

                        // The attachment is attempted only after its entry was written
                        // successfully.
                        string writeError = _WriteEntry(kc, ee, entrykey);
                        if (writeError != null)
                        {
                            result.EntriesFailed++;
                            result.Warnings.Add("Entry " + ee.Guid + ": " + writeError);
                            continue;
                        }

                        result.EntriesWritten++;
                        result.WrittenEntryGuids.Add(ee.Guid);

                        if (!String.IsNullOrEmpty(ee.Attachment))
                        {
                            string attachError = _WriteAttachment(kc, ee, entrykey, reader);
                            if (attachError != null)
                            {
                                result.AttachmentsFailed++;
                                result.Warnings.Add("Attachment " + ee.Guid + ": " + attachError);
                            }
                            else
                            {
                                result.AttachmentsWritten++;
                                result.WrittenAttachmentGuids.Add(ee.Guid);
                            }
                        }
                    }
                }

                // The header is merged after all entries, even when every entry was skipped.
                // HeaderUpdated is set even if no value actually changed.
                if (export.Header != null && export.Header.Data != null)
                {
                    _MergeHeader(kc, export.Header);
                    result.HeaderUpdated = true;
                }

                return result;
            }
        }

        /// <summary>Writes an entry encrypted into the keychain. Uses the default entry factory,
        /// falls back to a new GenericEntry if the factory is missing.</summary>
        private static string _WriteEntry(Keychain kc, ExportedEntry ee, byte[] entrykey)
        {
            try
            {
                // The factory may return null for an unknown type, in which case a plain
                // GenericEntry of that type is built.
                GenericEntry e = Keychain.DefaultEntryFactory?.CreateEmpty(ee.Type) ?? new GenericEntry(ee.Type);
                e.UseNewEncryptionFormat();
                // The same Rounds value is set on imported entries and on their attachment
                // containers.
                e.Rounds = 50;
                e.SetKeychain(kc, ee.Guid);
                // Each entry gets its own clone of the shared key array.
                e.SetPassword((byte[])entrykey.Clone());
                e.Title = ee.Title;
                // Only CreatedAt is restored; the exported LastModified is not applied.
                e.CreatedAt = ee.CreatedAt;
                if (ee.Data != null)
                {
                    foreach (KeyValuePair<string, string> kv in ee.Data)
                    {
                        // The exported container name is discarded and rebuilt from this
                        // keychain's name and the GUID, matching the path where _WriteAttachment
                        // stores the file.
                        if (kv.Key == "binaryfilename")
                        {
                            // Always write the GUID-based path of this keychain
                            e.SetData(kv.Key, FileKeychainStorage.AttachmentFileName(kc.Name, ee.Guid));
                        }
                        else
                        {
                            e.SetData(kv.Key, kv.Value);
                        }
                    }
                }
                if (ee.UserData != null)
                {
                    foreach (KeyValuePair<string, string> kv in ee.UserData) e.SetUserData(kv.Key, kv.Value);
                }
                // Close reports failures through LastActionError rather than by throwing, so both
                // paths are turned into an error string.
                e.Close();
                if (e.LastActionError != null)
                {
                    return "Close: " + e.LastActionError.Message;
                }
                return null; // success
            }
            catch (Exception ex)
            {
                return ex.GetType().Name + ": " + ex.Message;
            }
        }

        private static string _WriteAttachment(Keychain kc, ExportedEntry ee, byte[] entrykey, _BundleReader reader)
        {
            // Every entry with an attachment gets this error when the bundle has no attachments
            // folder.
            if (!reader.HasAttachments) return "attachments/ folder missing in export";
            try
            {
                byte[] data = reader.ReadAttachment(ee.Attachment);
                // The folder reader also returns null for names that resolve outside the
                // attachments folder.
                if (data == null) return "Source file missing: " + ee.Attachment;

                string binPath = kc.GetDirectoryPath() + FileKeychainStorage.AttachmentFileName(kc.Name, ee.Guid);

                EncryptedContainer ec = new EncryptedContainer();
                ec.Bind(new FileContainerStore(binPath));
                ec.UseNewEncryptionFormat();
                ec.Rounds = 50;
                ec.SetPassword((byte[])entrykey.Clone(), false);
                ec.SetData(data, data.Length);
                // A non-zero Close result is reported as a failure, and the entry written earlier
                // stays in place.
                int rc = ec.Close();
                if (rc != 0) return "EC.Close rc=" + rc;
                return null;
            }
            catch (Exception ex)
            {
                return ex.GetType().Name + ": " + ex.Message;
            }
        }

        /// <summary>Merges the header data of the export into the keychain header: changed values are set,
        /// the entrykey and the local pinned/deleted lists stay those of the current keychain.</summary>
        private static void _MergeHeader(Keychain kc, ExportedEntry importedHeader)
        {
            bool changed = false;
            foreach (KeyValuePair<string, string> kv in importedHeader.Data)
            {
                if (kv.Key == HEADER_ENTRYKEY) continue; // target keychain keeps its own entrykey
                // The target's pinned and deleted lists are left untouched by the merge.
                if (kv.Key == "pinned_entries" || kv.Key == "deleted_entries") continue; // local lists of the target keychain

                // The null default makes a missing key equal to an imported null value, so that
                // pair is skipped. A missing key with any non-null value is set.
                string current = kc.Header.GetData(kv.Key, null);
                if (current == kv.Value) continue;
                kc.Header.SetData(kv.Key, kv.Value);
                changed = true;
            }
            if (changed)
            {
                // The header is saved only when at least one value differs, so an identical header
                // causes no write.
                kc.Header.Save(false, false);
            }
        }

        // ------------------------------------------------------------------ Format types

        private class ExportFile
        {
            /// <summary>
            /// The field names are the JSON property names, so renaming one stops existing bundles
            /// from deserializing into it.
            /// </summary>
            public string Format;
            public int Version;
            public string KeychainName;
            public DateTime ExportedAt;
            public ExportedEntry Header;
            public List<ExportedEntry> Entries;
        }

        /// <summary>
        /// The same shape is used for the header (Guid null) and for every entry.
        /// </summary>
        private class ExportedEntry
        {
            public string Guid;
            public string Title;
            public int Type;
            public long CreatedAt;
            public long LastModified;
            public Dictionary<string, string> Data;
            public Dictionary<string, string> UserData;
            public string Attachment;
        }

        // ------------------------------------------------------------------ Zip bundle/folder readers

        private abstract class _BundleReader : IDisposable
        {
            public abstract string ReadJson();
            public abstract byte[] ReadAttachment(string fileName);
            public abstract bool HasAttachments { get; }
            /// <summary>
            /// The default Dispose does nothing; only the ZIP reader holds a handle.
            /// </summary>
            public virtual void Dispose() { }
        }

        private sealed class _FolderBundleReader : _BundleReader
        {
            private readonly string _jsonPath;
            private readonly string _attachmentsDir;

            /// <summary>
            /// The root is checked first, then each direct subfolder. The first subfolder the
            /// directory listing yields with keychain.json wins.
            /// </summary>
            public _FolderBundleReader(string workDir)
            {
                // Root or subfolder (one level) directly containing keychain.json
                string candidate = Path.Combine(workDir, JSON_NAME);
                if (!File.Exists(candidate))
                {
                    foreach (string sub in Directory.GetDirectories(workDir))
                    {
                        string subCandidate = Path.Combine(sub, JSON_NAME);
                        if (File.Exists(subCandidate)) { candidate = subCandidate; break; }
                    }
                }
                // Without a JSON file, ReadJson returns null and Import raises json_not_found.
                _jsonPath = File.Exists(candidate) ? candidate : null;
                if (_jsonPath != null)
                {
                    string att = Path.Combine(Path.GetDirectoryName(_jsonPath), ATTACHMENTS_DIR);
                    // The attachments folder must sit next to the found JSON, otherwise
                    // HasAttachments is false.
                    _attachmentsDir = Directory.Exists(att) ? att : null;
                }
            }

            public override string ReadJson()
            {
                return _jsonPath == null ? null : File.ReadAllText(_jsonPath, Encoding.UTF8);
            }

            public override bool HasAttachments
            {
                get { return _attachmentsDir != null; }
            }

            public override byte[] ReadAttachment(string fileName)
            {
                if (_attachmentsDir == null) return null;
                // The trailing separator stops a sibling such as "attachments2" from passing the
                // prefix test. A name like "../x" resolves outside the folder and yields null.
                string baseDir = Path.GetFullPath(_attachmentsDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string p = Path.GetFullPath(Path.Combine(_attachmentsDir, fileName));
                if (!p.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) return null;
                if (!File.Exists(p)) return null;
                return File.ReadAllBytes(p);
            }
        }

        private sealed class _ZipBundleReader : _BundleReader
        {
            private readonly ZipArchive _zip;
            private readonly ZipArchiveEntry _json;
            private readonly string _prefix;

            public _ZipBundleReader(string zipPath)
            {
                // The archive stays open for the reader's lifetime and is closed in Dispose.
                _zip = ZipFile.OpenRead(zipPath);
                foreach (ZipArchiveEntry e in _zip.Entries)
                {
                    // JSON either in the root or in exactly one subfolder (no __MACOSX files)
                    string[] parts = e.FullName.Replace('\\', '/').Split('/');
                    // Paths deeper than one folder are ignored. For example, "a/b/keychain.json"
                    // splits into three parts.
                    if (parts.Length > 2) continue;
                    if (!String.Equals(parts[parts.Length - 1], JSON_NAME, StringComparison.OrdinalIgnoreCase)) continue;
                    // The __MACOSX check is case-sensitive, unlike the file-name match above.
                    if (parts.Length == 2 && parts[0] == "__MACOSX") continue;
                    // A root-level JSON replaces any subfolder match found earlier, and among
                    // subfolders the first one seen is kept. For "bundle/keychain.json" followed
                    // by "keychain.json", the prefix ends up "".
                    if (_json == null || parts.Length == 1)
                    {
                        _json = e;
                        _prefix = parts.Length == 1 ? "" : parts[0] + "/";
                    }
                }
            }

            public override string ReadJson()
            {
                if (_json == null) return null;
                using (StreamReader r = new StreamReader(_json.Open(), Encoding.UTF8))
                {
                    return r.ReadToEnd();
                }
            }

            /// <summary>
            /// The archive is scanned on every call, and Import calls this once per attachment.
            /// </summary>
            public override bool HasAttachments
            {
                get
                {
                    string prefix = _prefix + ATTACHMENTS_DIR + "/";
                    foreach (ZipArchiveEntry e in _zip.Entries)
                    {
                        string name = e.FullName.Replace('\\', '/');
                        if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    return false;
                }
            }

            public override byte[] ReadAttachment(string fileName)
            {
                // Lookup is purely by name after slash normalization and case-insensitive
                // comparison, with no path resolution.
                string target = _prefix + ATTACHMENTS_DIR + "/" + fileName;
                foreach (ZipArchiveEntry e in _zip.Entries)
                {
                    if (!String.Equals(e.FullName.Replace('\\', '/'), target, StringComparison.OrdinalIgnoreCase)) continue;
                    using (Stream s = e.Open())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
                return null;
            }

            public override void Dispose()
            {
                _zip.Dispose();
            }
        }
    }
}
