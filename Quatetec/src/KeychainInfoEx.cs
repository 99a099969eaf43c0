/*
 * Wraps one keychain's files with lazy Keychain creation, cloud synchronization and a cached
 * password check. The three SyncAndOpen variants share one path: they initialize the cloud file
 * manager and either refresh the cloud and pull the header or refresh only local content. They
 * then register external entry changes, open the header with a password, derived key or pre-key,
 * sync entries, and open the entries, writing timings and failures into OpenInfos. Each cloud sync
 * sets the shared settings object's SyncMode before CloudFileManager.SyncAsync and restores NoSync
 * afterwards, because ShouldFileBeSynced filters files by that mode. Save and delete hooks stamp
 * managed files and feed the optional backup journal. Header syncs are refused while the local and
 * cloud headers belong to different generations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Quatetec.Encryption;
using System.Threading;
using Quatetec.Cloud;
using Quatetec.PasswordManager;
using Quatetec.Util;
using Quatetec.AppBase;

namespace Quatetec
{
    public class KeychainInfoEx : KeychainInfo
    {
        /// <summary>
        /// The bound Keychain. It is null until the Keychain constructor supplies one or
        /// _EnsureKeychain creates it, and CloseKeychain resets it to null; IsOpen and every open
        /// path test it.
        /// </summary>
        Keychain m_aKeychain = null;
        /// <summary>
        /// Throttle cadence for per-entry progress events.
        /// </summary>
        private const int PROGRESS_EVENT_STRIDE = 10;
        /// <summary>
        /// Set by NoteHeaderContentCheck() with the legacy magic when a header content
        /// check rejects the file. DetectLegacyHeaderFormat() falls back to it when the
        /// header file cannot be checked.
        /// </summary>
        private volatile string _vetoedLegacyHeaderMagic;

        /// <summary>
        /// Shared with _cloudFileManager: its SyncMode and AttachmentsToSync decide which files a
        /// sync moves. InitSync creates it and ResetSync nulls it, so the sync methods that use it
        /// need EnsureSync or InitSync first.
        /// </summary>
        private KeychainCloudManagerSettings _settings;
        /// <summary>
        /// Null until EnsureSync or InitSync runs. KeychainFolder, CheckWarning and several guards
        /// read null as "sync not initialized", while CancellationToken, LastActionCancelled and
        /// GetWebURL dereference it directly.
        /// </summary>
        private CloudFileManager _cloudFileManager;
        /// <summary>
        /// Set together with HasGenerationConflict by SyncKeychainHeaderAsync and cleared at the
        /// start of every header sync; LastActionError returns it ahead of the cloud access error.
        /// </summary>
        private Exception _generationConflictError;
        
        /// <summary>
        /// Reads and writes the base class's _cloudItem, casting it to CloudFolder on read.
        /// </summary>
        public CloudFolder CloudFolder { get => (CloudFolder)_cloudItem; set => _cloudItem = value; }

        /// <summary>
        /// Holds the hex SHA-256 of the password plus _passwordHashSalt. It is set after a
        /// successful password open, by a passing IsPasswordValidAsync header check, or by
        /// UpdatePasswordCheck. While it is null, IsPasswordValid is false for every input, since a
        /// computed hex string never equals null.
        /// </summary>
        private string _passwordHash = null; // used to check password during weak activities
        /// <summary>
        /// Only the path-based constructor fills the salt. It must stay paired with _passwordHash,
        /// which is why AdoptPasswordCheckFrom copies both.
        /// </summary>
        private string _passwordHashSalt;
        /// <summary>
        /// Diagnostics of the latest open. Each SyncAndOpen variant clears it and writes keys such
        /// as use_cloud, open_header, sync_entries and entries, plus any error_ or entrykey_ keys.
        /// ReSyncAndReopenAsync passes its own dictionary, so these values survive a re-sync.
        /// </summary>
        public Dictionary<string, string> OpenInfos = new Dictionary<string, string>();

        /// <summary>
        /// Wraps an existing Keychain. The file path comes from KeychainFileExtensions.GetFilePath
        /// and the location is fixed to Documents rather than derived from the path. No password
        /// salt is generated here.
        /// </summary>
        public KeychainInfoEx(Keychain keychain)
            : base(KeychainFileExtensions.GetFilePath(keychain))
        {
            m_aKeychain = keychain;
            Location = KeychainLocation.Documents;
        }

        /// <summary>
        /// Returns the keychain's last action error, logs it once when non-null, and returns
        /// whether one was present. A null LastActionError is the normal "no error" state and
        /// produces no output.
        /// </summary>
        private bool _CheckLastError(string context)
        {
            // The null-conditional makes a missing keychain count as "no error" too.
            Exception error = m_aKeychain?.LastActionError;
            if (error == null)
            {
                return false;
            }
            // The context, e.g. "SyncAndOpenAsync.OpenHeader result=RESULT_SUCCESS", is appended
            // to the class name to tag the log entry. This method does not reset LastActionError;
            // SyncAndOpenAsync reads its Message right after.
            AppBase.AppBase.Singleton.Logging.Exception(error, "KeychainInfoEx." + context, LogLevel.Info);
            return true;
        }

        /// <summary>
        /// Logs a password that the keychain refused, together with the size and time of the
        /// header file and the keychain's header diagnostics.
        /// </summary>
        private void _LogWrongPassword(string context, string keySource)
        {
            // "?" stays when FileInfo throws; the empty catch keeps this logging helper from
            // failing the open path that called it.
            string fileInfo = "?";
            try
            {
                FileInfo info = new FileInfo(FilePath);
                // Produces either "<length> bytes, mtime=<UTC write time>Z", using the fixed
                // yyyy-MM-dd HH:mm:ss layout, or "missing" when the header file does not exist.
                fileInfo = info.Exists
                    ? info.Length + " bytes, mtime=" + info.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss") + "Z"
                    : "missing";
            }
            catch (Exception)
            {
            }
            // Only the file name of FilePath is logged, followed by the keychain's own header
            // diagnostics; keySource says which material was refused: password, derived key or key
            // device.
            AppBase.AppBase.Singleton.Logging.Info("KeychainOpen", context + ": PASSWORD_WRONG (" + keySource + ") header " + System.IO.Path.GetFileName(FilePath) + " " + fileInfo + " " + m_aKeychain?.GetHeaderDiagnostics());
        }

        /// <summary>
        /// Opens the entries that belong to the already opened header and reports the result.
        /// Progress is reported as activity events, timings and failures are recorded in infos,
        /// and partial loads are logged. The returned result is always success.
        /// </summary>
        private async Task<KeychainOpenResult> _OpenEntriesReportedAsync(string context, Dictionary<string, string> infos)
        {
            // Times the whole entry load, progress callbacks included, for the open_entries info.
            System.Diagnostics.Stopwatch swOpenEntries = System.Diagnostics.Stopwatch.StartNew();
            // Starts below zero so that the first reported callback sets the baseline for the
            // stride comparison.
            int lastReported = -1;
            m_aKeychain.EntryLoadProgress = (total, completed, failed) =>
            {
                // Reports the first (0) and last (completed == total) callbacks, and otherwise
                // only after at least 10 more completions. With total 35 and callbacks at 0, 4, 9,
                // 10, 20, 34, 35, the callbacks at 0, 10, 20 and 35 are reported and 4, 9 and 34
                // are dropped. The failed count is passed through but never triggers a report on
                // its own.
                if (completed != 0 && completed != total && (completed - lastReported) < PROGRESS_EVENT_STRIDE)
                {
                    return;
                }
                lastReported = completed;
                OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.OpenEntries, total, completed, failed));
            };
            Quatetec.Encryption.OpenEntriesReport report;
            try
            {
                report = await m_aKeychain.OpenEntriesAsync(false, true);
            }
            finally
            {
                // Detaches the callback even when OpenEntriesAsync throws, so the keychain stops
                // raising events through this closure once the load ends.
                m_aKeychain.EntryLoadProgress = null;
            }
            // Written before the report checks, so these two keys exist for partial loads as well.
            infos["entries"] = m_aKeychain.Entries.Count.ToString() + " opened";
            infos["open_entries"] = swOpenEntries.ElapsedMilliseconds.ToString() + " ms";

            // With a journal, the opened entries are recorded as a baseline. A retention of 0 or
            // less skips pruning, and a prune that removed nothing adds no info key.
            if (BackupJournal != null)
            {
                System.Diagnostics.Stopwatch swBaseline = System.Diagnostics.Stopwatch.StartNew();
                int recorded = BackupJournal.EnsureBaseline(Path, m_aKeychain.Entries);
                infos["backup_baseline"] = recorded.ToString() + " version(s), " + swBaseline.ElapsedMilliseconds.ToString() + " ms";
                if (BackupRetentionDays > 0)
                {
                    System.Diagnostics.Stopwatch swPrune = System.Diagnostics.Stopwatch.StartNew();
                    int pruned = BackupJournal.PruneIfDue(BackupRetentionDays);
                    if (pruned > 0)
                    {
                        infos["backup_prune"] = pruned.ToString() + " removed, " + swPrune.ElapsedMilliseconds.ToString() + " ms";
                    }
                }
            }

            if (report.IsPartial)
            {
                // Each anomaly gets its own info key; for example, 3 failures out of 50 entries
                // give entries_failed = "3 of 50".
                infos["entries_failed"] = report.FailedCount.ToString() + " of " + report.TotalCount.ToString();
            }
            if (report.InfoCacheError != null)
            {
                infos["error_open_cache"] = report.InfoCacheError.Message;
            }
            if (report.UsedDerivedKeyAsEntryKey)
            {
                infos["entrykey_fallback"] = "derived header key";
            }
            // One warning carrying the report's details covers any combination of the three
            // anomalies.
            if (report.IsPartial || report.InfoCacheError != null || report.UsedDerivedKeyAsEntryKey)
            {
                AppBase.AppBase.Singleton.Logging.Warn("KeychainInfoEx." + context, report.GetDetails());
            }
            // Runs after the journal baseline and the reporting above. Its outcome shows up only
            // in infos and logs; the result below is built from the report alone.
            await _RepairMissingEntryKeyAsync(context, report, infos);
            return KeychainOpenResult.CreateSuccess(report);
        }

        /// <summary>
        /// Entries that opened with the derived header key show that the keychain has no
        /// stored entry key. It is written only after a complete entry load (partial loads
        /// never repair). The rewritten header is then recorded as saved and, when the
        /// cloud is available, synced right away (best effort).
        /// </summary>
        private async Task _RepairMissingEntryKeyAsync(string context, Quatetec.Encryption.OpenEntriesReport report, Dictionary<string, string> infos)
        {
            // Nothing to repair unless entries had to fall back to the derived header key.
            if (!report.UsedDerivedKeyAsEntryKey)
            {
                return;
            }
            // A partial load proves the derived key only for some entries, so the entry key is not
            // written and the gap is recorded.
            if (report.IsPartial)
            {
                infos["entrykey_write"] = "skipped (partial load)";
                AppBase.AppBase.Singleton.Logging.Warn("KeychainInfoEx." + context, "entrykey NOT written: " + report.FailedCount.ToString() + " of " + report.TotalCount.ToString() + " entries did not open with the derived header key");
                return;
            }
            // EnsureEntryKey writes the key into the header. A false result with no
            // LastActionError returns quietly, without an entrykey_write info.
            if (!m_aKeychain.EnsureEntryKey())
            {
                if (m_aKeychain.LastActionError != null)
                {
                    infos["entrykey_write"] = "failed: " + m_aKeychain.LastActionError.Message;
                    AppBase.AppBase.Singleton.Logging.Warn("KeychainInfoEx." + context, "entrykey could not be written: " + m_aKeychain.LastActionError.Message);
                }
                return;
            }
            infos["entrykey_write"] = "written";
            AppBase.AppBase.Singleton.Logging.Warn("KeychainInfoEx." + context, "entrykey materialized from the derived header key (" + report.LoadedCount.ToString() + " entries verified); header rewritten");
            try
            {
                // Stamps the rewritten header as locally modified and journals it, so the next
                // header sync treats it as a local change. A failure here ends the repair before
                // any upload.
                OnHeaderSaved(null, HeaderChangeReason.Saved);
            }
            catch (Exception ex)
            {
                infos["entrykey_sync"] = "bookkeeping failed: " + ex.Message;
                AppBase.AppBase.Singleton.Logging.Exception(ex, "KeychainInfoEx." + context + ".OnHeaderSaved", LogLevel.Info);
                return;
            }
            // Uses the same cloud condition as the open paths. Snapshots and missing or
            // unauthorized cloud managers skip the upload, and the rewritten header stays local
            // until a later header sync.
            bool headerCovered = !IsSnapshot && _cloudFileManager != null && _cloudFileManager.IsCloudAuthorized;
            if (!headerCovered)
            {
                infos["entrykey_sync"] = "skipped (no cloud)";
                return;
            }
            try
            {
                OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncHeader));
                // Passes doRefresh false, so no cloud refresh precedes this upload. Failures are
                // only recorded and logged; the entries stay open.
                await SyncKeychainHeaderAsync(false);
                infos["entrykey_sync"] = "header synced";
            }
            catch (Exception ex)
            {
                infos["entrykey_sync"] = "failed: " + ex.Message;
                AppBase.AppBase.Singleton.Logging.Exception(ex, "KeychainInfoEx." + context + ".SyncKeychainHeaderAsync", LogLevel.Info);
            }
        }

        /// <summary>
        /// Path-based instance: generates this instance's 20-character password salt and derives
        /// the location from where the file lies. The keychain itself is created later by
        /// _EnsureKeychain.
        /// </summary>
        public KeychainInfoEx(string sFilePath)
            : base(sFilePath)
        {
            _passwordHashSalt = EncryptionLayer.GeneratePassword(20, true, true, true, true);
            Location = _DetermineLocation(sFilePath);
        }

        private Keychain _EnsureKeychain()
        {
            // Lazily creates a keychain bound to FilePath. An existing one, open or not, is
            // returned unchanged, so only a CloseKeychain call leads to a fresh instance.
            if (m_aKeychain == null)
            {
                m_aKeychain = new Keychain();
                m_aKeychain.BindFile(FilePath);
            }
            return m_aKeychain;
        }
        /// <summary>
        /// Public access to the lazy creation; the Keychain property, by contrast, returns null
        /// when nothing has been created yet.
        /// </summary>
        public Keychain EnsureKeychain() => _EnsureKeychain();

        /// <summary>
        /// Closes and releases the bound keychain, so the next EnsureKeychain builds a
        /// fresh Keychain instead of reusing the closed one.
        /// </summary>
        public void CloseKeychain()
        {
            // Close failures, whether thrown or left in LastActionError, are only logged. The
            // reference is dropped regardless, so IsOpen turns false.
            if (m_aKeychain != null)
            {
                try
                {
                    m_aKeychain.Close();
                    _CheckLastError("CloseKeychain");
                }
                catch (Exception e)
                {
                    AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.CloseKeychain", LogLevel.Info);
                }
                m_aKeychain = null;
            }
        }

        /// <summary>
        /// Documents when the file sits in a folder named after itself under MyDocumentsPath, e.g.
        /// &lt;MyDocumentsPath&gt;/Work/Work.spm. AppData when its folder equals the app-data
        /// keychains folder. Custom otherwise, or when any lookup throws. The checks use exact
        /// string equality, so differing case or a trailing separator gives Custom.
        /// </summary>
        private static KeychainLocation _DetermineLocation(string sFilePath)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(sFilePath);
                if (System.IO.Path.Combine(AppBase.AppBase.Singleton.MyDocumentsPath, System.IO.Path.GetFileNameWithoutExtension(sFilePath)) == dir)
                    return KeychainLocation.Documents;
                if (KeychainListWindows.GetAppDataKeychainsPath() == dir)
                    return KeychainLocation.AppData;
            }
            catch { }
            return KeychainLocation.Custom;
        }

        /// <summary>
        /// Same as the path constructor, plus a cloud folder stored in the base class's _cloudItem,
        /// which BasicSyncState consults when the cloud is not authorized.
        /// </summary>
        public KeychainInfoEx(string sFilePath, CloudFolder cloudfolder) :
            this(sFilePath)
        {
            _cloudItem = cloudfolder;
        }

        /// <summary>
        /// Returns null until a constructor or EnsureKeychain supplies a keychain; it never creates
        /// one.
        /// </summary>
        public Keychain Keychain { get { return m_aKeychain; } }
        /// <summary>
        /// "Open" means a non-empty derived key is present, with a null key counting as length 0. A
        /// keychain that is bound but not yet opened reports false.
        /// </summary>
        public bool IsOpen => m_aKeychain != null && (m_aKeychain.GetDerivedKey()?.Length ?? 0) > 0;
        public bool IsRememberEnabled
        {
            // Stored under "RememberEnabled_" plus Name with a default of false, so two instances
            // with the same name share the flag.
            get => AppBase.AppBase.Singleton.SecureSettings.GetBoolValue("RememberEnabled_" + Name, false);
            set => AppBase.AppBase.Singleton.SecureSettings.SetBoolValue("RememberEnabled_" + Name, value);
        }

        public event EventHandler<KeychainActivityInfoChangedEventArgs> KeychainActivityInfoChanged;

        /// <summary>
        /// Invokes subscribers synchronously on the calling thread; the open and sync paths use it
        /// to report their current stage.
        /// </summary>
        protected virtual void OnKeychainActivityInfoChanged(KeychainActivityInfoChangedEventArgs e)
        {
            if (KeychainActivityInfoChanged != null)
            {
                KeychainActivityInfoChanged(this, e);
            }
        }

        /// <summary>
        /// Opens a keychain by optionally downloading the keychain header file from the cloud
        /// and re-opening it. You can skip the header download by setting
        /// "headerIsAlreadySynced" accordingly to save time.
        /// 
        /// After header sync, downloads remaining (and or changed) entries from the remote
        /// cloud folder
        /// </summary>
        public async Task<KeychainOpenResult> SyncAndOpenAsync(string password, bool headerIsAlreadySynced)
        {
            // OpenInfos is reused and cleared, so a caller reading it after this call sees only
            // this open's diagnostics.
            Dictionary<string, string> infos = OpenInfos;
            infos.Clear();
            try
            {
                // Reopening an open keychain: with a cached hash, the password is checked cheaply
                // and the existing keychain is reused for the re-sync below. Without a hash the
                // password cannot be checked, so the keychain is closed and opened from scratch.
                if (IsOpen)
                {
                    if (_passwordHash != null)
                    {
                        if (!IsPasswordValid(password))
                        {
                            _LogWrongPassword("SyncAndOpenAsync.AlreadyOpen", "password");
                            return KeychainOpenResult.CreateWrongPassword();
                        }
                        infos["already_open"] = "password verified against hash";
                    }
                    else
                    {
                        infos["already_open"] = "no password hash - closed and reopened";
                        CloseKeychain();
                    }
                }
                // One stopwatch is restarted before each stage, so every info value is that
                // stage's own duration in milliseconds.
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                // The cloud manager must exist before cloudActive is evaluated and before
                // RegisterExternalEntryChanges, which registers nothing without it.
                EnsureSync();
                // Snapshots never use the cloud; otherwise an authorized cloud manager turns on
                // the refresh, the header sync and the entry sync.
                bool cloudActive = !IsSnapshot && _cloudFileManager != null && _cloudFileManager.IsCloudAuthorized;
                infos["use_cloud"] = cloudActive ? "yes" : "no";
                if (cloudActive)
                {
                    // headerIsAlreadySynced skips both the cloud refresh and the header pull;
                    // entries are still synced once the header has opened.
                    if (!headerIsAlreadySynced)
                    {
                        sw.Restart();
                        OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.RefreshCloud));
                        await RefreshAsync();
                        infos["cloud_refresh"] = sw.ElapsedMilliseconds.ToString() + " ms";
                        sw.Restart();
                        OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncHeader));
                        await SyncKeychainHeaderAsync(false);
                        infos["sync_header"] = sw.ElapsedMilliseconds.ToString() + " ms";
                    }
                }
                else
                {
                    // Without the cloud, only local folder content is refreshed, and this path has
                    // no license check.
                    await RefreshLocalContentAsync();
                }

                // Runs before the header opens and before the entry sync, so entries changed
                // outside this instance are stamped and then uploaded by SyncEntriesAsync below.
                RegisterExternalEntryChanges();

                _EnsureKeychain();
                // Key material is set only after the syncs above, so the header opens from the
                // files now in place.
                m_aKeychain.SetPassword(password);
                sw.Restart();
                OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.OpenHeader));
                Quatetec.Encryption.ResultCode resultOpen = await m_aKeychain.OpenHeaderAsync();
                infos["open_header"] = sw.ElapsedMilliseconds.ToString() + " ms";
                // Recorded whenever LastActionError is set, whatever resultOpen is.
                if (_CheckLastError("SyncAndOpenAsync.OpenHeader result=" + resultOpen.ToString()))
                {
                    infos["error_open_header"] = m_aKeychain.LastActionError.Message;
                }
                // PASSWORD_WRONG becomes a wrong-password result. Any other failure goes through
                // _CreateOpenError, with a new exception naming the result code when the keychain
                // recorded no error.
                if (resultOpen != Quatetec.Encryption.ResultCode.RESULT_SUCCESS)
                {
                    if (resultOpen == Quatetec.Encryption.ResultCode.RESULT_PASSWORD_WRONG)
                    {
                        _LogWrongPassword("SyncAndOpenAsync.OpenHeader", "password");
                        return KeychainOpenResult.CreateWrongPassword();
                    }
                    return _CreateOpenError("SyncAndOpenAsync", m_aKeychain.LastActionError
                        ?? new Exception("SyncAndOpenAsync: OpenHeader returned " + resultOpen.ToString()));
                }

                // Entries are synced only after a successful header open; a failed header returns
                // before any entry transfer.
                if (cloudActive)
                {
                    sw.Restart();
                    OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncEntries));
                    await SyncEntriesAsync();
                    infos["sync_entries"] = sw.ElapsedMilliseconds.ToString() + " ms";
                }

                // Opens the entries, reports progress, fills infos and may write a missing entry
                // key into the header.
                KeychainOpenResult result = await _OpenEntriesReportedAsync("SyncAndOpenAsync", infos);
                if (result.IsSuccess)
                {
                    // Cache password hash after successful open (not after wrong password)
                    _passwordHash = _GetHash(password, _passwordHashSalt);
                }
                return result;

            }
            catch (Exception e)
            {
                // Any exception, including one from the cloud syncs, becomes an error result;
                // _CreateOpenError may still turn it into a legacy-format result.
                infos["error"] = e.Message;
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.SyncAndOpenAsync", LogLevel.Info);
                return _CreateOpenError("SyncAndOpenAsync", e);
            }

        }

        /// <summary>
        /// Converts an open-header failure into the wallet-facing open result. When the
        /// header is a legacy container, the result carries its format so the user sees a
        /// readable error instead of a sanity-check exception message.
        /// </summary>
        private KeychainOpenResult _CreateOpenError(string context, Exception error)
        {
            // A legacy magic outranks the error: the caller gets a legacy-format result, and the
            // error message goes only to the log.
            string legacyMagic = DetectLegacyHeaderFormat();
            if (legacyMagic != null)
            {
                AppBase.AppBase.Singleton.Logging.Warn("KeychainInfoEx." + context, Name + ": header is in legacy container format " + legacyMagic + " (" + (error != null ? error.Message : "no error") + ")");
                return KeychainOpenResult.CreateLegacyFormat(legacyMagic);
            }
            return KeychainOpenResult.CreateError(KeychainOpenStatus.Error, error);
        }

        /// <summary>
        /// Called by KeychainCloudManagerSettings.ValidateFileContent after the header
        /// content check. Records the legacy magic so DetectLegacyHeaderFormat() can
        /// attribute a later open failure to a legacy container.
        /// </summary>
        internal void NoteHeaderContentCheck(Quatetec.Encryption.ContainerSanityResult result)
        {
            // Each header check overwrites the value, so a later non-legacy check clears an
            // earlier finding. The volatile field makes the newest write visible to readers on
            // other threads.
            _vetoedLegacyHeaderMagic = result != null && result.IsLegacyFormat ? result.Magic : null;
        }

        /// <summary>
        /// Classifies the local header file: returns the legacy magic when the header
        /// carries one, else null. Used to decide whether an open failure belongs to a
        /// legacy container.
        /// </summary>
        public string DetectLegacyHeaderFormat()
        {
            try
            {
                // The header is FileKeychainStorage.HeaderFileName(Name) inside Path.
                string headerPath = System.IO.Path.Combine(Path, Quatetec.Encryption.FileKeychainStorage.HeaderFileName(Name));
                if (File.Exists(headerPath))
                {
                    // When the file exists, its own check decides; a non-legacy file returns null
                    // without consulting the recorded magic.
                    Quatetec.Encryption.ContainerSanityResult result = Quatetec.Encryption.ContainerSanityCheck.CheckFile(headerPath);
                    return result.IsLegacyFormat ? result.Magic : null;
                }
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.DetectLegacyHeaderFormat", LogLevel.Info);
            }

            // The header file is gone or unreadable: fall back to a legacy magic that the
            // content check recorded.
            return _vetoedLegacyHeaderMagic;
        }

        /// <summary>
        /// Returns the lowercase hex of SHA-256 over the UTF-8 bytes of input followed by salt. The
        /// result is always 64 characters, since each of the 32 bytes gives two digits (0x0a
        /// becomes "0a"). A null salt concatenates as empty.
        /// </summary>
        private static string _GetHash(string input, string salt)
        {
            byte[] hashBytes;
            using (SHA256 sha256 = SHA256.Create())
            {
                hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input + salt));
            }
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hashBytes)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Lets another instance of the same keychain adopt the salt and password
        /// hash of the given instance, so it may answer password checks too.
        /// </summary>
        public void AdoptPasswordCheckFrom(KeychainInfoEx source)
        {
            // A null source leaves this instance's check unchanged.
            if (source == null)
            {
                return;
            }
            // Salt and hash are copied together because a hash verifies only against the salt it
            // was made with. If the source has no hash, this instance ends up with no cached check
            // either.
            _passwordHashSalt = source._passwordHashSalt;
            _passwordHash = source._passwordHash;
        }

        /// <summary>
        /// Opens a disposable keychain instance on a temp copy of the header file with
        /// a copy of the given derived key and reports whether the header was not
        /// rejected as a wrong password. Returns true on any error.
        /// </summary>
        public static bool HeaderOpensWithDerivedKey(string headerFilePath, string keychainName, byte[] derivedKey)
        {
            // Without a header file or a key there is nothing to test, so the candidate key is
            // accepted.
            if (String.IsNullOrEmpty(headerFilePath) || !File.Exists(headerFilePath) || derivedKey == null || derivedKey.Length == 0)
            {
                // Nothing to verify against: indeterminate, trust the candidate.
                return true;
            }
            // A fresh folder per call under the temp path keeps concurrent checks apart and leaves
            // the real header untouched. The copy is named with HeaderFileName(keychainName), the
            // name the keychain expects.
            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spm-hdrcheck-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempDir);
                string tempHeader = System.IO.Path.Combine(tempDir, Quatetec.Encryption.FileKeychainStorage.HeaderFileName(keychainName));
                File.Copy(headerFilePath, tempHeader, true);
                Keychain keychain = new Keychain();
                try
                {
                    keychain.BindFile(tempHeader);
                    // The keychain gets its own copy of the key array, so the caller's array stays
                    // independent of this disposable instance.
                    keychain.SetDerivedKey((byte[])derivedKey.Clone());
                    // Only an explicit PASSWORD_WRONG rejects the key; success and every other
                    // result code count as accepted.
                    return keychain.OpenHeader() != Quatetec.Encryption.ResultCode.RESULT_PASSWORD_WRONG;
                }
                finally
                {
                    keychain.Close();
                }
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.HeaderOpensWithDerivedKey", LogLevel.Info);
                return true;
            }
            finally
            {
                // The temp folder is removed recursively on every path, and cleanup errors are
                // ignored so they cannot change the answer.
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Opens a disposable keychain instance on a temp copy of the header file with
        /// the given password and reports whether the header opened. Returns false on
        /// any error.
        /// </summary>
        public static bool HeaderOpensWithPassword(string headerFilePath, string keychainName, string password)
        {
            // Empty input cannot prove a password, so it is rejected; HeaderOpensWithDerivedKey
            // takes the opposite default.
            if (String.IsNullOrEmpty(headerFilePath) || !File.Exists(headerFilePath) || String.IsNullOrEmpty(password))
            {
                return false;
            }
            string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spm-hdrcheck-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(tempDir);
                string tempHeader = System.IO.Path.Combine(tempDir, Quatetec.Encryption.FileKeychainStorage.HeaderFileName(keychainName));
                File.Copy(headerFilePath, tempHeader, true);
                Keychain keychain = new Keychain();
                try
                {
                    keychain.BindFile(tempHeader);
                    keychain.SetPassword(password);
                    // Here only RESULT_SUCCESS confirms the password; any other code gives false,
                    // as does any exception.
                    return keychain.OpenHeader() == Quatetec.Encryption.ResultCode.RESULT_SUCCESS;
                }
                finally
                {
                    keychain.Close();
                }
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.HeaderOpensWithPassword", LogLevel.Info);
                return false;
            }
            finally
            {
                try
                {
                    if (Directory.Exists(tempDir))
                    {
                        Directory.Delete(tempDir, true);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Opens the keychain file with the password and regenerates its salt. Returns
        /// null on success, else a description of the step that failed.
        /// </summary>
        public static string MakeIndependentCopy(string spmFilePath, string password)
        {
            // Created before the try, so an exception from FromFile reaches the caller instead of
            // becoming a returned message.
            Keychain keychain = KeychainFileExtensions.FromFile(spmFilePath);
            try
            {
                keychain.SetPassword(password);
                Quatetec.Encryption.ResultCode result = keychain.OpenHeader();
                if (result != Quatetec.Encryption.ResultCode.RESULT_SUCCESS)
                {
                    // The failure text names the step and the result code, e.g. "OpenHeader:
                    // RESULT_PASSWORD_WRONG", followed by " - " and the keychain's error message
                    // when one is set.
                    return "OpenHeader: " + result.ToString() + (keychain.LastActionError != null ? " - " + keychain.LastActionError.Message : "");
                }
                // Salt regeneration runs on the opened header with the same password.
                result = keychain.RegenerateSalt(password);
                if (result != Quatetec.Encryption.ResultCode.RESULT_SUCCESS)
                {
                    return "RegenerateSalt: " + result.ToString() + (keychain.LastActionError != null ? " - " + keychain.LastActionError.Message : "");
                }
                return null;
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.MakeIndependentCopy", LogLevel.Warn);
                return e.Message;
            }
            finally
            {
                // The keychain is closed on every path, including returned failures.
                keychain.Close();
            }
        }

        /// <summary>
        /// Replace this keychain's header with the file at one backup path, record the
        /// save and sync the header when the cloud is available. Returns false on an
        /// invalid path, for snapshot instances and on errors.
        /// </summary>
        public async Task<bool> RestoreHeaderFileAsync(string sourceHeaderPath)
        {
            // Snapshots and missing sources are refused before any file is touched.
            if (String.IsNullOrEmpty(sourceHeaderPath) || !File.Exists(sourceHeaderPath) || IsSnapshot)
            {
                return false;
            }
            try
            {
                string headerPath = System.IO.Path.Combine(Path, Quatetec.Encryption.FileKeychainStorage.HeaderFileName(Name));
                // Overwrites the live header in place. OnHeaderSaved journals it with reason
                // PasswordChanged and stamps its local modification time, so the sync sees a local
                // change. OnHeaderSaved also requires an initialized cloud manager, and its
                // exceptions end in the catch below.
                File.Copy(sourceHeaderPath, headerPath, true);
                OnHeaderSaved(null, HeaderChangeReason.PasswordChanged);
                // IsSnapshot need not be checked again because snapshots returned above; this
                // header sync refreshes first (doRefresh true).
                bool cloudActive = _cloudFileManager != null && _cloudFileManager.IsCloudAuthorized;
                if (cloudActive)
                {
                    OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncHeader));
                    await SyncKeychainHeaderAsync(true);
                }
                AppBase.AppBase.Singleton.Logging.Info("KeychainInfoEx", Name + ": header restored from " + sourceHeaderPath + (cloudActive ? " (synced)" : ""));
                return true;
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.RestoreHeaderFileAsync", LogLevel.Warn);
                return false;
            }
        }

        /// <summary>
        /// Compares only against the cached hash and is false whenever no hash is cached;
        /// IsPasswordValidAsync covers that case.
        /// </summary>
        public bool IsPasswordValid(string password)
        {
            return _GetHash(password, _passwordHashSalt) == _passwordHash;
        }

        /// <summary>
        /// Password check that works without a cached hash: falls back to opening a copy
        /// of the header file with the password, and caches the hash when it opens.
        /// </summary>
        public async Task<bool> IsPasswordValidAsync(string password)
        {
            if (String.IsNullOrEmpty(password))
            {
                return false;
            }
            // A cached hash decides on its own, without touching the header file.
            if (_passwordHash != null)
            {
                return IsPasswordValid(password);
            }
            // FilePath and Name are read on the calling thread and captured, so the background
            // check uses the values current at the call.
            string headerFilePath = FilePath;
            string keychainName = Name;
            // The header test runs on the thread pool against a temp copy, leaving this instance's
            // keychain untouched.
            bool valid = await Task.Run(() => HeaderOpensWithPassword(headerFilePath, keychainName, password));
            if (valid)
            {
                _passwordHash = _GetHash(password, _passwordHashSalt);
            }
            else
            {
                AppBase.AppBase.Singleton.Logging.Warn("KeychainReauth", "password rejected by the header check (no hash, opened without password) for " + keychainName);
            }
            return valid;
        }

        /// <summary>
        /// Replace the cached password-hash check with the given password.
        /// </summary>
        public void UpdatePasswordCheck(string password)
        {
            // Uses this instance's current salt; after a password change this makes later checks
            // accept the new password.
            _passwordHash = _GetHash(password, _passwordHashSalt);
        }

        /// <summary>
        /// Follows the same open path as SyncAndOpenAsync, but with a derived key instead of a
        /// password. It has no already-open check and caches no password hash.
        /// </summary>
        public async Task<KeychainOpenResult> SyncAndOpenWithDerivedKeyAsync(byte[] headerDerivedKey, bool headerIsAlreadySynced)
        {
            Dictionary<string, string> infos = OpenInfos;
            infos.Clear();
            // Marks in OpenInfos that this open used derived keys.
            infos["derived_keys"] = "yes";
            try
            {
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                EnsureSync();
                bool cloudActive = !IsSnapshot && _cloudFileManager != null && _cloudFileManager.IsCloudAuthorized;
                infos["use_cloud"] = cloudActive ? "yes" : "no";
                if (cloudActive)
                {
                    if (!headerIsAlreadySynced)
                    {
                        sw.Restart();
                        OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.RefreshCloud));
                        await RefreshAsync();
                        infos["cloud_refresh"] = sw.ElapsedMilliseconds.ToString() + " ms";
                        sw.Restart();
                        OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncHeader));
                        await SyncKeychainHeaderAsync(false);
                        infos["sync_header"] = sw.ElapsedMilliseconds.ToString() + " ms";
                    }
                }
                else
                {
                    await RefreshLocalContentAsync();
                }

                RegisterExternalEntryChanges();

                _EnsureKeychain();
                // The header is opened with the given derived key instead of a password.
                m_aKeychain.SetDerivedKey(headerDerivedKey);
                sw.Restart();
                OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.OpenHeader));
                Quatetec.Encryption.ResultCode resultOpen = await m_aKeychain.OpenHeaderAsync();
                infos["open_header"] = sw.ElapsedMilliseconds.ToString() + " ms";
                if (_CheckLastError("SyncAndOpenWithDerivedKeyAsync.OpenHeader result=" + resultOpen.ToString()))
                {
                    infos["error_open_header"] = m_aKeychain.LastActionError.Message;
                }
                if (resultOpen != Quatetec.Encryption.ResultCode.RESULT_SUCCESS)
                {
                    if (resultOpen == Quatetec.Encryption.ResultCode.RESULT_PASSWORD_WRONG)
                    {
                        _LogWrongPassword("SyncAndOpenWithDerivedKeyAsync.OpenHeader", "derived key");
                        return KeychainOpenResult.CreateWrongPassword();
                    }
                    return _CreateOpenError("SyncAndOpenWithDerivedKeyAsync", m_aKeychain.LastActionError
                        ?? new Exception("SyncAndOpenWithDerivedKeyAsync: OpenHeader returned " + resultOpen.ToString()));
                }

                if (cloudActive)
                {
                    sw.Restart();
                    OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncEntries));
                    await SyncEntriesAsync();
                    infos["sync_entries"] = sw.ElapsedMilliseconds.ToString() + " ms";
                }

                // The entry result is returned as it is; there is no password here from which to
                // cache a hash.
                return await _OpenEntriesReportedAsync("SyncAndOpenWithDerivedKeyAsync", infos);
            }
            catch (Exception e)
            {
                infos["error"] = e.Message;
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.SyncAndOpenWithDerivedKeyAsync", LogLevel.Info);
                return _CreateOpenError("SyncAndOpenWithDerivedKeyAsync", e);
            }
        }

        /// <summary>
        /// Key-device variant of the same path: the header opens from a header pre-key, and
        /// OpenInfos notes keydevice = yes. Like the derived-key variant, it has no already-open
        /// check and caches no password hash.
        /// </summary>
        public async Task<KeychainOpenResult> SyncAndOpenWithKeyDeviceAsync(byte[] headerPreKey, bool headerIsAlreadySynced)
        {
            Dictionary<string, string> infos = OpenInfos;
            infos.Clear();
            infos["keydevice"] = "yes";
            try
            {
                System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
                EnsureSync();
                bool cloudActive = !IsSnapshot && _cloudFileManager != null && _cloudFileManager.IsCloudAuthorized;
                infos["use_cloud"] = cloudActive ? "yes" : "no";
                if (cloudActive)
                {
                    if (!headerIsAlreadySynced)
                    {
                        sw.Restart();
                        OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.RefreshCloud));
                        await RefreshAsync();
                        infos["cloud_refresh"] = sw.ElapsedMilliseconds.ToString() + " ms";
                        sw.Restart();
                        OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncHeader));
                        await SyncKeychainHeaderAsync(false);
                        infos["sync_header"] = sw.ElapsedMilliseconds.ToString() + " ms";
                    }
                }
                else
                {
                    await RefreshLocalContentAsync();
                }

                RegisterExternalEntryChanges();

                _EnsureKeychain();
                // SetHeaderPreKey is the only step that differs from the other variants; a
                // rejection is logged with key source "key device".
                m_aKeychain.SetHeaderPreKey(headerPreKey);
                sw.Restart();
                OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.OpenHeader));
                Quatetec.Encryption.ResultCode resultOpen = await m_aKeychain.OpenHeaderAsync();
                infos["open_header"] = sw.ElapsedMilliseconds.ToString() + " ms";
                if (_CheckLastError("SyncAndOpenWithKeyDeviceAsync.OpenHeader result=" + resultOpen.ToString()))
                {
                    infos["error_open_header"] = m_aKeychain.LastActionError.Message;
                }
                if (resultOpen != Quatetec.Encryption.ResultCode.RESULT_SUCCESS)
                {
                    if (resultOpen == Quatetec.Encryption.ResultCode.RESULT_PASSWORD_WRONG)
                    {
                        _LogWrongPassword("SyncAndOpenWithKeyDeviceAsync.OpenHeader", "key device");
                        return KeychainOpenResult.CreateWrongPassword();
                    }
                    return _CreateOpenError("SyncAndOpenWithKeyDeviceAsync", m_aKeychain.LastActionError
                        ?? new Exception("SyncAndOpenWithKeyDeviceAsync: OpenHeader returned " + resultOpen.ToString()));
                }

                if (cloudActive)
                {
                    sw.Restart();
                    OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncEntries));
                    await SyncEntriesAsync();
                    infos["sync_entries"] = sw.ElapsedMilliseconds.ToString() + " ms";
                }

                return await _OpenEntriesReportedAsync("SyncAndOpenWithKeyDeviceAsync", infos);
            }
            catch (Exception e)
            {
                infos["error"] = e.Message;
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.SyncAndOpenWithKeyDeviceAsync", LogLevel.Info);
                return _CreateOpenError("SyncAndOpenWithKeyDeviceAsync", e);
            }
        }

        /// <summary>
        /// Pulls the latest .spm/.spe/.bin from the cloud, re-opens the header with this
        /// instance's existing key material and, when something changed, re-opens the
        /// entries. Returns true when header or entries changed, false otherwise or on
        /// errors.
        /// </summary>
        public async Task<bool> ReSyncAndReopenAsync()
        {
            // Reset first, so a flag left by an earlier attempt does not outlive this one.
            RemotePasswordChangeDetected = false;
            // The default sync state means availability is not yet known, for example no
            // authorized cloud and no initial refresh; nothing is synced then.
            if (BasicSyncState == default(Quatetec.Cloud.BasicSyncState))
            {
                return false;
            }
            try
            {
                EnsureSync();
                OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.RefreshCloud));
                await RefreshAsync();
                OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncHeader));
                // doRefresh is false because RefreshAsync ran just above. A refused or failed
                // header sync returns false, which counts here as no header change.
                bool headerChanged = await SyncKeychainHeaderAsync(false);
                // The header is re-opened with the cached key material even when nothing changed.
                OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.OpenHeader));
                // Reuses the key material already set on m_aKeychain, so an earlier open must have
                // created the keychain; a wrong-password result also sets
                // RemotePasswordChangeDetected.
                if (await _ReopenHeaderAsync("ReSyncAndReopenAsync") != Quatetec.Encryption.ResultCode.RESULT_SUCCESS)
                {
                    return false;
                }
                OnKeychainActivityInfoChanged(new KeychainActivityInfoChangedEventArgs(KeychainActivityInfoChangedEventArgs.StateType.SyncEntries));
                bool entriesChanged = await SyncEntriesAsync();
                bool changed = headerChanged || entriesChanged;
                // Entries are reopened only when something changed. The report goes to a throwaway
                // dictionary, so OpenInfos keeps the values of the last full open.
                if (changed)
                {
                    await _OpenEntriesReportedAsync("ReSyncAndReopenAsync", new Dictionary<string, string>());
                }
                return changed;
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.ReSyncAndReopenAsync", LogLevel.Info);
                return false;
            }
        }

        /// <summary>
        /// Set when the last header re-open failed with PASSWORD_WRONG, i.e. the keychain was
        /// re-keyed elsewhere. Cleared at the start of every re-sync attempt.
        /// </summary>
        public bool RemotePasswordChangeDetected { get; private set; }

        /// <summary>
        /// Syncs the cloud header and re-opens it with the already-cached key material.
        /// Returns true when the header sync reported no change; otherwise whether the
        /// re-open succeeded.
        /// </summary>
        public async Task<bool> PullHeaderAndReopenAsync()
        {
            // Needs an initialized cloud manager and a keychain that already holds key material.
            // It calls no EnsureSync; the header sync refreshes the cloud first by default.
            RemotePasswordChangeDetected = false;
            // Any false from the header sync, whether no change, a missing license or a generation
            // conflict, returns true without reopening.
            if (!await SyncKeychainHeaderAsync())
            {
                return true;
            }
            return await _ReopenHeaderAsync("PullHeaderAndReopenAsync") == Quatetec.Encryption.ResultCode.RESULT_SUCCESS;
        }

        private async Task<Quatetec.Encryption.ResultCode> _ReopenHeaderAsync(string context)
        {
            // OpenHeaderAsync runs with whatever key material the keychain already holds.
            Quatetec.Encryption.ResultCode result = await m_aKeychain.OpenHeaderAsync();
            _CheckLastError(context + ".ReopenHeader result=" + result.ToString());
            // Only PASSWORD_WRONG marks a remote re-key; other failures are returned without
            // setting the flag.
            if (result != Quatetec.Encryption.ResultCode.RESULT_SUCCESS && result == Quatetec.Encryption.ResultCode.RESULT_PASSWORD_WRONG)
            {
                RemotePasswordChangeDetected = true;
                AppBase.AppBase.Singleton.Logging.Warn("KeychainInfoEx." + context, "header re-open failed with PASSWORD_WRONG — keychain was re-keyed by another client");
            }
            return result;
        }

        /// <summary>
        /// Passes an activity event from another sender on to this instance's subscribers
        /// unchanged.
        /// </summary>
        private void WalletManager_KeychainActivityInfoChanged(object sender, KeychainActivityInfoChangedEventArgs e)
        {
            OnKeychainActivityInfoChanged(e);
        }

        public override BasicSyncState BasicSyncState
        {
            get
            {
                // Without an authorized cloud: an assigned cloud item makes availability follow
                // whether FilePath's folder exists. Otherwise the state stays default until the
                // initial refresh completes.
                if (_cloudFileManager == null || !_cloudFileManager.IsCloudAuthorized)
                {
                    if (_cloudItem != null)
                    {
                        string dir = System.IO.Path.GetDirectoryName(FilePath);
                        return _GetFromInfo(System.IO.Directory.Exists(dir), CloudItem != null);
                    }
                    return IsInitialCloudRefreshDone ? _GetFromInfo(IsAvailable, false) : default(BasicSyncState);
                }

                // Authorized but not yet refreshed: ReadOnly until the cloud contents are known.
                if (!IsInitialCloudRefreshDone)
                {
                    return BasicSyncState.ReadOnly;
                }

                bool inCloud = CloudItem != null;
                return _GetFromInfo(IsAvailable, inCloud);
            }
        }

        /// <summary>
        /// Sync license feature a keychain requires for cloud operations.
        /// Null disables the check.
        /// </summary>
        public static string DefaultSyncLicenseFeature { get; set; }

        /// <summary>
        /// Gates remote cloud operations on the sync license. A missing license puts a
        /// "license_missing" warning on the cloud file manager and the operation is skipped.
        /// </summary>
        private bool _CheckLicenseOrSetWarning(string operation)
        {
            // The feature is static, so one setting gates every instance; null lets every
            // operation through.
            if (DefaultSyncLicenseFeature == null)
            {
                return true;
            }
            // A missing License object counts as not granted.
            bool granted = AppBase.AppBase.Singleton.License?.GrantFeature(DefaultSyncLicenseFeature, -1) ?? false;
            if (granted)
            {
                return true;
            }
            AppBase.AppBase.Singleton.Logging.Log("KeychainManager", "KeychainInfoEx:" + operation + ": license check failed for feature " + DefaultSyncLicenseFeature);
            // The warning is left on the cloud manager for CheckWarning to report; without a
            // manager, only the log entry remains.
            _cloudFileManager?.SetWarning(WARNING_LICENSE_MISSING);
            return false;
        }

        public const string WARNING_LICENSE_MISSING = "license_missing";

        /// <summary>
        /// Forwards to the cloud manager, so both get and set throw NullReferenceException before
        /// EnsureSync or InitSync.
        /// </summary>
        public CancellationToken CancellationToken { get { return _cloudFileManager.CancellationToken; } set { _cloudFileManager.CancellationToken = value; } }

        public void InitSync()
        {
            // ResetSync first unhooks the old manager's StateChanged handler, so re-initializing
            // leaves no subscription on a discarded manager.
            ResetSync();
            _settings = new KeychainCloudManagerSettings(this, null);
            // The third argument runs each action directly on the calling thread. The settings
            // start with no attachment list and SyncMode NoSync, the enum's default 0.
            _cloudFileManager = new CloudFileManager(_settings, new KeychainCloudManagerContainerSettings(), a => a());
            _cloudFileManager.StateChanged += CloudFileManager_StateChanged;
        }

        public void EnsureSync()
        {
            // An existing manager is kept along with its state; only a missing one is created.
            if (_cloudFileManager is null)
            {
                InitSync();
            }
        }

        public void ResetSync()
        {
            if (_cloudFileManager != null)
            {
                // Unsubscribed before the reference is dropped, so the discarded manager no longer
                // logs through this instance.
                _cloudFileManager.StateChanged -= CloudFileManager_StateChanged;
            }
            _cloudFileManager = null;
            _settings = null;
        }

        public bool IsInitialized => _cloudFileManager != null;

        private void CloudFileManager_StateChanged(object sender, CloudFileManager.StateChangedEventArgs e)
        {
            // Logs the current sync mode next to the state change, so each log line shows which
            // sync phase caused it.
            string s = _settings.SyncMode.ToString() + " (" + e.ToString() + ")";
            AppBase.AppBase.Singleton.Logging.Log("CLOUDSTATE", s);
        }


        /// <summary>
        /// Both read the cloud manager's access object and throw before sync is initialized; in
        /// LastActionError, a generation conflict error takes precedence.
        /// </summary>
        public bool LastActionCancelled => _cloudFileManager.Access.LastActionCancelled;
        // Generation conflicts surface as an ordinary error.
        public Exception LastActionError => _generationConflictError ?? _cloudFileManager.Access.LastActionError;

        /// <summary>
        /// The keychain header is a different generation than the cloud's. Entry and
        /// attachment syncs are refused while it is set.
        /// </summary>
        public bool HasGenerationConflict { get; private set; }

        /// <summary>
        /// Null when sync has never been initialized.
        /// </summary>
        public string CheckWarning(bool clearWarning = true)
        {
            return _cloudFileManager?.CheckWarning(clearWarning);
        }

        public async Task<bool> SyncKeychainHeaderAsync(bool doRefresh = true)
        {
            // Order matters: license gate, optional refresh, generation check on the refreshed
            // state, then the sync. The conflict state is cleared before each check, so a resolved
            // conflict clears the flag on the next header sync.
            if (!_CheckLicenseOrSetWarning("SyncKeychainHeaderAsync"))
            {
                return false;
            }
            if (doRefresh)
            {
                await RefreshAsync();
            }
            HasGenerationConflict = false;
            _generationConflictError = null;
            if (await _HasGenerationConflictAsync())
            {
                HasGenerationConflict = true;
                _generationConflictError = new KeychainGenerationConflictException(Name);
                _cloudFileManager.SetWarning("generation_conflict");
                AppBase.AppBase.Singleton.Logging.Warn("KeychainInfoEx.SyncKeychainHeaderAsync", Name + ": header sync refused - local copy and cloud copy are different generations of a same-named keychain. Sync stays off until this is resolved.");
                return false;
            }
            // ShouldFileBeSynced reads this mode, so only .spm files move. The finally restores
            // NoSync, so an error cannot leave the shared settings in header mode.
            _settings.SyncMode = KeychainSyncMode.SyncHeader;
            try
            {
                return await _cloudFileManager.SyncAsync(0);
            }
            finally
            {
                _settings.SyncMode = KeychainSyncMode.NoSync;
            }
        }

        public async Task RefreshAsync()
        {
            EnsureSync();
            if (!_CheckLicenseOrSetWarning("RefreshAsync"))
            {
                return;
            }
            // License-gated cloud refresh passing true, unlike RefreshLocalContentAsync, which
            // passes false and has no gate.
            await _cloudFileManager.RefreshAsync(0, true);
        }

        public async Task RefreshLocalContentAsync()
        {
            EnsureSync();
            await _cloudFileManager.RefreshAsync(0, false);
        }

        public async Task<bool> SyncEntriesAsync()
        {
            // Unlike the header sync, this checks for an initialized manager and throws a plain
            // Exception instead of failing on a null reference.
            if (_cloudFileManager == null)
            {
                throw new Exception("You need to Refresh or sync header before using sync");
            }
            if (!_CheckLicenseOrSetWarning("SyncEntriesAsync"))
            {
                return false;
            }
            // Entries are refused while HasGenerationConflict, set by the last header sync, is
            // true.
            if (_RefuseOnGenerationConflict("SyncEntriesAsync"))
            {
                return false;
            }
            _settings.SyncMode = KeychainSyncMode.SyncEntries;
            try
            {
                return await _cloudFileManager.SyncAsync(0);
            }
            finally
            {
                _settings.SyncMode = KeychainSyncMode.NoSync;
            }
        }

        public async Task<bool> SyncAttachmentsAsync(List<string> listAttachmentEntries)
        {
            if (_cloudFileManager == null)
            {
                throw new Exception("You need to Refresh before using sync");
            }
            if (!_CheckLicenseOrSetWarning("SyncAttachmentsAsync"))
            {
                return false;
            }
            if (_RefuseOnGenerationConflict("SyncAttachmentsAsync"))
            {
                return false;
            }
            // The list stays on the shared settings after the call but is read only in
            // SyncAttachments mode. A .bin file is selected only when its parsed attachment id is
            // in this list.
            _settings.AttachmentsToSync = listAttachmentEntries;
            _settings.SyncMode = KeychainSyncMode.SyncAttachments;
            try
            {
                return await _cloudFileManager.SyncAsync(0);
            }
            finally
            {
                _settings.SyncMode = KeychainSyncMode.NoSync;
            }
        }

        public void OnFileSaved(string fileName, DateTime? modified = null)
        {
            // The name is relative to Path. A missing file throws FileNotFoundException rather
            // than registering a file that does not exist.
            string fullName = System.IO.Path.Combine(Path, fileName);
            if (!File.Exists(fullName))
            {
                throw new FileNotFoundException("OnFileSaved: file does not exist: " + fileName, fullName);
            }

            // Needs an initialized cloud manager, since KeychainFolder is null without one; a file
            // that is not yet managed is added as a new local file.
            ManagedFile mf = KeychainFolder.GetFile(fileName);
            if (mf == null)
            {
                mf = _cloudFileManager.Base.AddNewLocalFile(fileName);
            }
            // Default is now, converted to UTC. Callers may pass the operation's real time instead.
            DateTime dt = modified ?? NTPServerRequest.Get();
            // Local times are converted to UTC; Utc and Unspecified values are stored unchanged.
            if (dt.Kind == DateTimeKind.Local)
            {
                dt = dt.ToUniversalTime();
            }
            mf.LocalModified = dt;
        }

        /// <summary>
        /// Source of entry changes saved outside this instance. Null when not used.
        /// </summary>
        public IExternalEntryChangeSource ExternalEntryChanges { get; set; }

        /// <summary>
        /// Registers pending external entry changes so the next sync uploads them,
        /// stamped with the change's own timestamp. Returns the ids of the entries
        /// that were registered.
        /// </summary>
        public List<string> RegisterExternalEntryChanges()
        {
            List<string> listRegistered = new List<string>();
            IExternalEntryChangeSource queue = ExternalEntryChanges;
            // Without a source, or before sync is initialized, the empty list is returned.
            if (queue == null || _cloudFileManager == null)
            {
                return listRegistered;
            }
            IList<ExternalEntryChange> pending;
            try
            {
                // A failing read from the source is logged and ends the call with nothing
                // registered.
                pending = queue.GetPendingEntryChanges(Name);
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.RegisterExternalEntryChanges.get", LogLevel.Warn);
                return listRegistered;
            }
            foreach (ExternalEntryChange change in pending)
            {
                try
                {
                    string fileName = Quatetec.Encryption.FileKeychainStorage.EntryFileName(Name, change.EntryGuid);
                    // Only entries whose file exists locally are stamped; a change whose file is
                    // missing is still acknowledged below.
                    if (File.Exists(System.IO.Path.Combine(Path, fileName)))
                    {
                        ManagedFile existing = KeychainFolder.GetFile(fileName);
                        // Local timestamps are normalized to UTC before the comparison with
                        // LocalModified.
                        DateTime changedAt = change.ModifiedUtc.Kind == DateTimeKind.Local ? change.ModifiedUtc.ToUniversalTime() : change.ModifiedUtc;
                        // Never move an entry backward in time: apply the change only when it
                        // is newer than the already registered state.
                        if (existing == null || existing.LocalModified < changedAt)
                        {
                            // Example: with 10:00 registered, a change at 09:30 is skipped, while
                            // a change at 10:30 stamps the entry at 10:30 through OnEntrySaved,
                            // which also journals it.
                            OnEntrySaved(change.EntryGuid, changedAt);
                            listRegistered.Add(change.EntryGuid);
                        }
                    }
                    // Acknowledged whether or not it was applied. A change whose handling throws
                    // is logged, is not acknowledged, and the loop moves on to the next one.
                    queue.OnEntryChangeRegistered(Name, change);
                }
                catch (Exception e)
                {
                    AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx.RegisterExternalEntryChanges " + change.EntryGuid, LogLevel.Warn);
                }
            }
            return listRegistered;
        }

        public void OnHeaderSaved(DateTime? modified = null, HeaderChangeReason reason = HeaderChangeReason.Saved)
        {
            // The journal records the header before OnFileSaved stamps it; OnFileSaved throws when
            // the header file is missing.
            string s = FileKeychainStorage.HeaderFileName(Name);
            if (BackupJournal != null)
            {
                BackupJournal.RecordHeaderSaved(System.IO.Path.Combine(Path, s), BackupOrigin.Local, reason);
            }
            OnFileSaved(s, modified);
        }

        public void OnEntrySaved(string entryguid, DateTime? modified = null)
        {
            // Journal first, then the managed-file stamp; without the entry object, no content
            // hash is stored.
            _RecordEntrySavedInBackup(entryguid, null, modified);
            string s = FileKeychainStorage.EntryFileName(Name, entryguid);
            OnFileSaved(s, modified);
        }

        /// <summary>
        /// Overload for callers that hold the entry: it lets the backup journal store a
        /// content hash of the saved entry.
        /// </summary>
        public void OnEntrySaved(Quatetec.Encryption.GenericEntry entry, DateTime? modified = null)
        {
            // entry must be non-null, since its Guid is read directly.
            _RecordEntrySavedInBackup(entry.Guid, entry, modified);
            string s = FileKeychainStorage.EntryFileName(Name, entry.Guid);
            OnFileSaved(s, modified);
        }

        /// <summary>
        /// Best-effort journal hook for a saved entry file. With the entry object a
        /// content hash and its modification time are recorded too. A failing hash
        /// never breaks the save path.
        /// </summary>
        private void _RecordEntrySavedInBackup(string entryguid, Quatetec.Encryption.GenericEntry entry, DateTime? at)
        {
            if (BackupJournal == null)
            {
                return;
            }
            // Records the full path of the same entry file name that OnEntrySaved stamps.
            string fullName = System.IO.Path.Combine(Path, FileKeychainStorage.EntryFileName(Name, entryguid));
            string hash = null;
            long hashLastModified = 0;
            if (entry != null)
            {
                try
                {
                    // A hash failure leaves hash null and its time 0 and is logged; the journal
                    // record is still written.
                    hash = KeychainBackupJournal.ComputeContentHash(entry);
                    hashLastModified = entry.LastModified;
                }
                catch (Exception e)
                {
                    AppBase.AppBase.Singleton.Logging.Exception("Backup", e, "KeychainInfoEx.OnEntrySaved.hash", LogLevel.Warn);
                }
            }
            BackupJournal.RecordEntrySaved(entryguid, fullName, BackupOrigin.Local, hash, hashLastModified, at);
        }

        public void OnAttachmentSaved(string entryguid, DateTime? modified = null)
        {
            string s = FileKeychainStorage.AttachmentFileName(Name, entryguid);
            if (BackupJournal != null)
            {
                // Attachments are journaled without a content hash.
                BackupJournal.RecordAttachmentSaved(entryguid, System.IO.Path.Combine(Path, s), BackupOrigin.Local, null);
            }
            OnFileSaved(s, modified);
        }

        /// <summary>
        /// Marks the named file as deleted in the managed folder and passes save through. It throws
        /// before sync is initialized, since KeychainFolder is null then.
        /// </summary>
        public void OnFileDeleted(string fileName, bool save) => KeychainFolder.SetItemDeleted(fileName, true, save);

        public void OnEntryDeleted(string entryguid, bool save)
        {
            // Journals, then marks the entry file deleted. The attachment check below uses
            // KeychainFolder.LocalPath, while the journal paths use Path.
            string entryName = Quatetec.Encryption.FileKeychainStorage.EntryFileName(Name, entryguid);
            if (BackupJournal != null)
            {
                BackupJournal.RecordEntryDeleted(entryguid, System.IO.Path.Combine(Path, entryName), BackupOrigin.Local, null);
            }
            KeychainFolder.SetItemDeleted(entryName, true, save);

            // Stage the attachment for deletion alongside the entry. The local file is
            // only marked as deleted here, not removed.
            string attachmentName = Quatetec.Encryption.FileKeychainStorage.AttachmentFileName(Name, entryguid);
            string attachmentPath = System.IO.Path.Combine(KeychainFolder.LocalPath, attachmentName);
            // Only an existing attachment file is journaled and marked; an entry without one skips
            // this step.
            if (File.Exists(attachmentPath))
            {
                if (BackupJournal != null)
                {
                    BackupJournal.RecordAttachmentDeleted(entryguid, attachmentPath, BackupOrigin.Local, null);
                }
                KeychainFolder.SetItemDeleted(attachmentName, true, save);
            }
        }
        public void OnAttachmentDeleted(string entryguid, bool save)
        {
            // Same journal-then-mark order as for entries, but without checking whether the
            // attachment file exists.
            string attachmentName = FileKeychainStorage.AttachmentFileName(Name, entryguid);
            if (BackupJournal != null)
            {
                BackupJournal.RecordAttachmentDeleted(entryguid, System.IO.Path.Combine(Path, attachmentName), BackupOrigin.Local, null);
            }
            KeychainFolder.SetItemDeleted(attachmentName, true, save);
        }

        /// <summary>
        /// Null before sync initialization; many of the hooks above dereference it.
        /// </summary>
        public ManagedFolder KeychainFolder => _cloudFileManager?.Base;

        /// <summary>
        /// Version journal for change history. Null when history is disabled.
        /// </summary>
        public KeychainBackupJournal BackupJournal { get; set; }

        /// <summary>
        /// Retention window for BackupJournal in days; 0 = keep forever. Pruning runs
        /// when the entries are opened.
        /// </summary>
        public int BackupRetentionDays { get; set; }

        /// <summary>
        /// True for snapshot instances. They open without the cloud and refuse header
        /// restores.
        /// </summary>
        public bool IsSnapshot { get; set; }

        /// <summary>
        /// Exposes the manager itself; it is null before EnsureSync or InitSync.
        /// </summary>
        public CloudFileManager CloudFileManager { get { return _cloudFileManager; } }

        public string GetWebURL()
        {
            // Needs an initialized manager whose base folder has a cloud folder.
            return _cloudFileManager.Cloud.GetWebFolderURL(KeychainFolder.CloudFolder.ID);
        }

        /// <summary>
        /// Compares the local header's generation fingerprint with the cloud's. Only
        /// asked while the header reads as divergent and only when both sides carry a
        /// fingerprint - null on either side means nothing to compare. A transient
        /// cloud error must not read as a conflict, hence the broad catch returning false.
        /// </summary>
        private async Task<bool> _HasGenerationConflictAsync()
        {
            try
            {
                // The header is found by file name in the managed folder; an unmanaged header
                // means no conflict.
                ManagedFile header = _GetHeaderFile();
                if (header == null)
                {
                    return false;
                }
                // Headers that are in sync, or in any other state, skip the check, so no download
                // happens for them.
                if (header.SyncState != SyncState.RemoteOutdated && header.SyncState != SyncState.LocalOutdated)
                {
                    return false;
                }
                // The local fingerprint is read first, so a header without one avoids the
                // download.
                string local = KeychainGeneration.ReadFingerprint(header.LocalFilePath);
                if (local == null)
                {
                    return false;
                }
                string remote = await _ReadRemoteGenerationFingerprintAsync(header.CloudFile.ID);
                if (remote == null)
                {
                    return false;
                }
                if (!KeychainGeneration.Differs(local, remote))
                {
                    return false;
                }
                AppBase.AppBase.Singleton.Logging.Warn("KeychainInfoEx._HasGenerationConflictAsync", Name + ": generation mismatch, local=" + local + " cloud=" + remote + " state=" + header.SyncState.ToString());
                return true;
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(e, "KeychainInfoEx._HasGenerationConflictAsync", LogLevel.Info);
                return false;
            }
        }

        /// <summary>
        /// Every sync driver that moves entry/attachment data checks this guard first.
        /// </summary>
        private bool _RefuseOnGenerationConflict(string operation)
        {
            if (!HasGenerationConflict)
            {
                return false;
            }
            AppBase.AppBase.Singleton.Logging.Warn("KeychainInfoEx." + operation, Name + ": refused - generation conflict is unresolved");
            _cloudFileManager?.SetWarning("generation_conflict");
            return true;
        }

        /// <summary>
        /// Downloads the cloud header to a short-lived temp file and fingerprints it.
        /// Returns null when the download yields nothing.
        /// </summary>
        private async Task<string> _ReadRemoteGenerationFingerprintAsync(string cloudFileId)
        {
            // Uses a unique temp name per call. The finally deletes the file on success, on a null
            // result and on an exception alike; download exceptions propagate to the catch in
            // _HasGenerationConflictAsync.
            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "spm_genchk_" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                var file = await _cloudFileManager.Access.DownloadFileAsync(cloudFileId, temp);
                // A null download result or a missing file reads as "no fingerprint".
                if (file == null || !File.Exists(temp))
                {
                    return null;
                }
                return KeychainGeneration.ReadFingerprint(temp);
            }
            finally
            {
                try
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch
                {
                }
            }
        }

        private ManagedFile _GetHeaderFile()
        {
            // Linear scan matching ManagedFile.Name against the base class's FileName, returning
            // null when there is no match; it throws before sync is initialized.
            foreach (KeyValuePair<string, ManagedFile> pair in _cloudFileManager.Base.Files)
            {
                if (pair.Value.Name == FileName)
                {
                    return pair.Value;
                }
            }
            return null;
        }

        public override string ToString()
        {
            // E.g. "Work (Ex)", or "(Ex)" when Name is null.
            string name = Name;
            if (name == null)
            {
                return "(Ex)";
            }
            return name + " (Ex)";
        }

        /// <summary>
        /// Static and shared by all instances; CloudAppBase places each keychain under this folder,
        /// e.g. "Keychains/Work".
        /// </summary>
        public static string CloudKeychainsBase { get; set; } = "Keychains";

        /// <summary>
        /// Selects the filter applied by ShouldFileBeSynced; the sync drivers set it for each call
        /// and restore NoSync afterwards.
        /// </summary>
        public enum KeychainSyncMode
        {
            NoSync = 0,
            SyncHeader = 1,
            SyncEntries = 2,
            SyncAttachments = 3
        }

        public class KeychainCloudManagerContainerSettings : ICloudFileManagerContainerSettings
        {
            /// <summary>
            /// Reuses the value 10 of PROGRESS_EVENT_STRIDE.
            /// </summary>
            public int CreationThreshold => PROGRESS_EVENT_STRIDE;

            /// <summary>
            /// Only .spe files are included, compared case-sensitively.
            /// </summary>
            public bool IsFileIncluded(ManagedFile file)
            {
                string extensionName = System.IO.Path.GetExtension(file.Name).Substring(1);
                return extensionName == "spe";
            }
        }

        /// <summary>
        /// Associates settings to a cloud manager
        /// </summary>
        public class KeychainCloudManagerSettings : ICloudManagerSettings
        {
            /// <summary>
            /// Typed as the base KeychainInfo. Members that need the extended class cast it and
            /// fall back when the cast yields null.
            /// </summary>
            private KeychainInfo _info;
            private List<string> _attachmentsToSync;

            public event EventHandler<KeychainActivityInfoChangedEventArgs> KeychainActivityInfoChanged;

            protected void OnKeychainActivityInfoChanged(KeychainActivityInfoChangedEventArgs e)
            {
                if (KeychainActivityInfoChanged != null)
                {
                    KeychainActivityInfoChanged(this, e);
                }
            }
            
            private void OnKeychainActivityInfoChanged(KeychainActivityInfoChangedEventArgs.StateType type = KeychainActivityInfoChangedEventArgs.StateType.SyncEntries,
                                                       int? completed = null,
                                                       int? total = null,
                                                       int? failed = null)
            {
                
            }


            /// <summary>
            /// The local root is the keychain's folder; Depth is 0, and IsFolderManaged refuses
            /// every folder.
            /// </summary>
            public string LocalBaseFolder => _info.Path;
            /// <summary>
            /// Fixed top-level cloud folder name; CloudAppBase supplies the per-keychain folder
            /// beneath it.
            /// </summary>
            public string CloudCompanyBase => "Quatetec";
            public string CloudAppBase => KeychainInfoEx.CloudKeychainsBase + "/" + _info.Name;
            public int Depth => 0;
            /// <summary>
            /// Written by KeychainInfoEx's sync drivers right before each SyncAsync and reset to
            /// NoSync after it.
            /// </summary>
            public KeychainSyncMode SyncMode { get; set; }
            public KeychainCloudManagerSettings(KeychainInfo info, List<string> attachmentsToSync)
            {
                _info = info;
                _attachmentsToSync = attachmentsToSync;
            }
            public List<string> AttachmentsToSync { get => _attachmentsToSync; set => _attachmentsToSync = value; }

            /// <summary>
            /// Sync-managed keychain extensions.
            /// </summary>
            public static bool IsKeychainFile(string fileName)
            {
                // TrimStart copes with a missing extension, since "" matches nothing. The
                // comparisons are case-sensitive, so "X.SPM" is not a keychain file.
                string extensionName = System.IO.Path.GetExtension(fileName).TrimStart('.');
                return extensionName == "spm"
                    || extensionName == "spe"
                    || extensionName == "bin";
            }

            /// <summary>
            /// Content check for the three keychain file types against the locally-stored bytes.
            /// </summary>
            public static string ValidateKeychainFileContent(string fileName, string filePath)
            {
                if (!IsKeychainFile(fileName))
                {
                    return null;
                }
                // Null means valid or not a keychain file; otherwise the sanity check's reason is
                // returned.
                Quatetec.Encryption.ContainerSanityResult result = Quatetec.Encryption.ContainerSanityCheck.CheckFile(filePath);
                return result.IsValid ? null : result.Reason;
            }

            public bool IsFileManaged(string pathID)
            {
                // .spm for auth information, .spe for enty information, .bin for attachments
                if (!IsKeychainFile(ManagedItem.GetNameFromPathID(pathID)))
                {
                    return false;
                }
                return true;
            }

            public bool IsFolderManaged(string pathID)
            {
                // No subfolder is ever managed.
                return false;
            }

            public bool ShouldFileBeSynced(ManagedFile file)
            {
                string managedItemName = file.Name;
                // NoSync selects nothing, which is why the drivers reset to it after each sync.
                if (SyncMode == KeychainSyncMode.NoSync)
                {
                    return false;
                }

                string extensionName = System.IO.Path.GetExtension(managedItemName).Substring(1);

                if (SyncMode == KeychainSyncMode.SyncHeader)
                {
                    return extensionName == "spm";
                }

                if (SyncMode == KeychainSyncMode.SyncEntries)
                {
                    return extensionName == "spe";
                }

                if (SyncMode == KeychainSyncMode.SyncAttachments)
                {
                    // An attachment is selected only when its name parses for this keychain's name
                    // and the parsed id is in AttachmentsToSync. With a list of one id, every
                    // other .bin file is skipped.
                    if (extensionName != "bin"
                        || !FileKeychainStorage.TryParseAttachmentId(managedItemName, _info.Name, out string attachmentId))
                    {
                        return false;
                    }

                    return _attachmentsToSync.Contains(attachmentId);
                }

                return false;
            }

            public bool ShouldFolderBeSynced(ManagedFolder folder)
            {
                return false;
            }

            public string ValidateFileContent(string fileName, string filePath)
            {
                KeychainInfoEx info = _info as KeychainInfoEx;
                // Only the header of an extended instance takes this path, and its single check
                // feeds both NoteHeaderContentCheck and the returned verdict. Other files, and the
                // header of a plain KeychainInfo, use the generic check.
                if (info != null && fileName == FileKeychainStorage.HeaderFileName(_info.Name))
                {
                    // The header check result is also handed to the keychain so a legacy
                    // container can be recognized when opening fails later.
                    Quatetec.Encryption.ContainerSanityResult headerResult = Quatetec.Encryption.ContainerSanityCheck.CheckFile(filePath);
                    info.NoteHeaderContentCheck(headerResult);
                    return headerResult.IsValid ? null : headerResult.Reason;
                }
                return ValidateKeychainFileContent(fileName, filePath);
            }

            /// <summary>
            /// Tells the cloud manager to track deletions; the delete hooks above mark files
            /// through SetItemDeleted.
            /// </summary>
            public bool TrackDeletedItems => true;

            /// <summary>
            /// Receives previous versions of synced keychain files; the keychain's backup
            /// journal, or null when there is none.
            /// </summary>
            public Quatetec.Cloud.IFileVersionSink FileVersionSink => (_info as KeychainInfoEx)?.BackupJournal;
        }
    }
}
