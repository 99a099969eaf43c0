/*
 * Exposes a COM-visible command interface: the host passes a command name and JSON arguments as
 * native UTF-16 string pointers to Execute, which dispatches to one handler per command and hands
 * back the JSON result as a BSTR. Handlers share one keychain list object whose selected keychain
 * most commands require, and they answer with JSON objects carrying status, code and data or
 * message; a success can be turned into a warning from the list or keychain. When recording is
 * enabled, a backup history journal is attached to the selected keychain, and the host's save and
 * delete notifications feed it before the keychain's own cache is updated. Cloud connect, list and
 * sync calls block on async work and share cancellation token sources that Cancel can trip from
 * another call. Init creates the application singleton, the settings and the keychain list, so
 * every command depends on Init having run first.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quatetec;
using Quatetec.Encryption;
using Quatetec.Cloud;
using Quatetec.Util;
using Quatetec.AppBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;
using System.Net.Http;
using System.Globalization;
using System.Net;
using System.IO;
using AppBase = Quatetec.AppBase;

namespace KeychainManagerExDLL
{
    /// <summary>
    /// Implements both the host command interface and the cloud authentication UI callbacks.
    /// _ConnectCloudAsync passes this instance to the cloud layer, so browser-open and credential
    /// requests made during a connect come back into OpenURL and RequestCredentials here.
    /// </summary>
    [ComVisible(true)]
    public class KeychainManagerExDLLImpl : IKeychainManagerExDLL, ICloudServiceAuthUI
    {
        // Settings stored next to IsWeblogEnabled/LogLevel (see Init).
        private const string SETTING_BACKUP_ENABLED = "BackupHistoryEnabled";
        /// <summary>
        /// Settings key for the retention period. SetBackupSettings only ever stores integers of 0
        /// or more under it; any other stored value is read back unchanged through
        /// _BackupRetentionDays.
        /// </summary>
        private const string SETTING_BACKUP_RETENTION_DAYS = "BackupRetentionDays";
        /// <summary>
        /// Used when the setting has never been written. It is read on each access, so a changed
        /// setting takes effect at the next attach or prune.
        /// </summary>
        private const int DEFAULT_BACKUP_RETENTION_DAYS = 365;  // 0 = keep forever

        /// <summary>
        /// Read from settings on every access rather than cached. The default of false means
        /// nothing is recorded until SetBackupSettings stores enabled=true.
        /// </summary>
        private bool _IsBackupEnabled
        { get { return AppBase.AppBase.Singleton.Settings.GetBoolValue(SETTING_BACKUP_ENABLED, false); } }

        /// <summary>
        /// Current retention in days, read live from settings; the value flows into
        /// info.BackupRetentionDays on attach and into PruneBackupHistory when no explicit value is
        /// given.
        /// </summary>
        private int _BackupRetentionDays
        { get { return AppBase.AppBase.Singleton.Settings.GetIntValue(SETTING_BACKUP_RETENTION_DAYS, DEFAULT_BACKUP_RETENTION_DAYS); } }

        /// <summary>
        /// Attaches the backup history journal to a keychain when backup recording is enabled, and prunes
        /// superseded versions past the retention window. No-op when backup is disabled or when the platform
        /// defines no backup path.
        /// </summary>
        /// <param name="info">Keychain to attach to; may be null</param>
        private void _AttachBackupJournal(KeychainInfoEx info, bool importLegacyBackups = true)
        {
            // SetBackupSettings passes the selected keychain, which is null when nothing is
            // selected, so null has to be a silent no-op.
            if (info == null)
                return;

            try
            {
                // This branch is how switching recording off takes effect: the journal is cleared,
                // so _RecordFileInBackup, RecordBackupRestore, RestoreBackupKeychain and
                // ImportLegacyBackups all see null and decline or skip. Read-only commands still
                // reach old history through _GetReadJournal.
                string backupPath = AppBase.AppBase.Singleton.BackupPath;
                if (!_IsBackupEnabled || string.IsNullOrEmpty(backupPath))
                {
                    info.BackupJournal = null;
                    info.BackupRetentionDays = 0;
                    return;
                }

                // An already attached journal is reused, so calling attach again, for example from
                // SetBackupSettings after SelectKeychain, keeps the same instance and only
                // refreshes retention, baseline, import and pruning.
                if (info.BackupJournal == null)
                {
                    // The journal is built from the backup root, the keychain name and its header
                    // file path; _GetReadJournal and DeleteKeychain build one from the same three
                    // values.
                    var journal = new KeychainBackupJournal(backupPath, info.Name, info.FilePath);
                    // a journal recording ANOTHER keychain with the same name means this one is a copy - never write into it
                    if (journal.IsCopyOfAnotherKeychain(_KeychainExists))
                    {
                        // In the copy case BackupJournal is still null here, since this branch
                        // only runs when none was attached, so the keychain stays without a
                        // recording journal and with retention 0.
                        info.BackupRetentionDays = 0;
                        return;
                    }
                    info.BackupJournal = journal;
                }

                // Retention is copied on every attach, so a retention change made through
                // SetBackupSettings reaches the selected keychain immediately.
                info.BackupRetentionDays = _BackupRetentionDays;

                // record changes that happened while backup recording was off
                int baselined = info.BackupJournal.EnsureBaseline(info.Path, null);

                // import app-generated dump files
                int imported = 0;
                // DeleteBackupHistory passes false here; otherwise dump files still on disk would
                // be imported again and rebuild the history that was just deleted.
                if (importLegacyBackups)
                {
                    // The import has its own try block, so a broken dump folder is logged and the
                    // prune and summary log below still run, with the imported count left at 0.
                    try
                    {
                        string dumpFolder = LegacyBackupDumpImporter.DefaultDumpFolder(AppBase.AppBase.Singleton.MyDocumentsPath, info.Name);
                        imported = LegacyBackupDumpImporter.Import(info.BackupJournal, info.Path, dumpFolder).EventsWritten;
                    }
                    catch (Exception eImport)
                    {
                        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, eImport, "_AttachBackupJournal.import");
                    }
                }

                // Pruning uses the retention copied above. The summary line is only written when
                // something happened: with baseline 0, imported 0 and pruned 3, one info line is
                // logged; with all three 0, nothing is logged.
                int pruned = info.BackupJournal.PruneIfDue(info.BackupRetentionDays);
                if (baselined > 0 || imported > 0 || pruned > 0)
                    AppBase.AppBase.Singleton.Logging.Info(LOGTAG, "Backup " + info.Name + ": baseline " + baselined
                        + ", imported " + imported + ", pruned " + pruned);
            }
            catch (Exception ex)
            {
                // Every failure during attach is logged and swallowed, so SelectKeychain and
                // SetBackupSettings still succeed; the keychain may then be left with whatever
                // journal and retention values were set before the exception.
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, ex, "_AttachBackupJournal");
            }
        }

        /// <summary>
        /// Records a file change in the attached journal and archives the new state.
        /// </summary>
        /// <param name="info">Affected keychain</param>
        /// <param name="fileName">Changed file name (header, entry or attachment)</param>
        /// <param name="deleted">True if the file was deleted</param>
        private static void _RecordFileInBackup(KeychainInfoEx info, string fileName, bool deleted)
        {
            // Static helper with no effect while no journal is attached, that is while recording
            // is off or the keychain is a copy of another.
            KeychainBackupJournal journal = info.BackupJournal;
            if (journal == null)
                return;
            // The file name was already checked by the callers to be a bare name, so the combined
            // path stays inside the keychain folder.
            string filepath = Path.Combine(info.Path, fileName);
            string entryId;
            // The name is tried as an entry file first, then as an attachment file, and finally
            // compared with the header file name; a name matching none of these produces no
            // history record.
            if (FileKeychainStorage.TryParseEntryId(fileName, info.Name, out entryId))
            {
                if (deleted)
                    journal.RecordEntryDeleted(entryId, filepath, BackupOrigin.Local);
                else
                    journal.RecordEntrySaved(entryId, filepath, BackupOrigin.Local, null, 0);
            }
            else if (FileKeychainStorage.TryParseAttachmentId(fileName, info.Name, out entryId))
            {
                // Attachments are recorded under the id of the entry they belong to, which is what
                // TryParseAttachmentId yields into entryId.
                if (deleted)
                    journal.RecordAttachmentDeleted(entryId, filepath, BackupOrigin.Local);
                else
                    journal.RecordAttachmentSaved(entryId, filepath, BackupOrigin.Local);
            }
            else if (!deleted && fileName == FileKeychainStorage.HeaderFileName(info.Name))
                journal.RecordHeaderSaved(filepath, BackupOrigin.Local, HeaderChangeReason.Saved);
        }

        /// <summary>
        /// Journal to read from for a keychain: the attached one when backup recording is switched on, otherwise a fresh
        /// read-only journal (history may exist even while new changes are not being recorded).
        /// </summary>
        /// <param name="info">Keychain whose history to read; must not be null</param>
        /// <returns>Journal; null when the platform defines no backup path</returns>
        private static KeychainBackupJournal _GetReadJournal(KeychainInfoEx info)
        {
            // The attached journal wins, so reads and writes go through the same instance while
            // recording is on.
            if (info.BackupJournal != null)
                return info.BackupJournal;
            string backupPath = AppBase.AppBase.Singleton.BackupPath;
            if (string.IsNullOrEmpty(backupPath))
                return null;
            // A new, unattached journal is returned on each call; it is not stored on info, so
            // reading history never switches recording on for the keychain.
            return new KeychainBackupJournal(backupPath, info.Name, info.FilePath);
        }

        /// <summary>
        /// Sets the automatic backup mode and its retention period. Missing parameters keep their stored value.
        /// </summary>
        /// <param name="args">{ "enabled":bool, "retentionDays":int (0 = keep forever) }</param>
        public JObject SetBackupSettings(JObject args)
        {
            // A null argument object would make every key lookup below fail, so it is rejected up
            // front.
            if (args == null)
                return _CreateFailedResult("invalid_args", "Expected { enabled, retentionDays }");
            // An absent key keeps the stored retention. The type check runs before the cast: 30 is
            // accepted, while -1, "30" (a string token) and 2.5 (a float token) all return
            // invalid_retention.
            if (args["retentionDays"] != null)
            {
                if (args["retentionDays"].Type != JTokenType.Integer || (int)args["retentionDays"] < 0)
                    return _CreateFailedResult("invalid_retention", "retentionDays must be an integer >= 0 (0 = keep forever)");
                AppBase.AppBase.Singleton.Settings.SetIntValue(SETTING_BACKUP_RETENTION_DAYS, (int)args["retentionDays"]);
            }
            // A missing enabled key keeps the stored mode, so the host can change only the
            // retention.
            if (args["enabled"] != null)
                AppBase.AppBase.Singleton.Settings.SetBoolValue(SETTING_BACKUP_ENABLED, (bool)args["enabled"]);

            // attach/detach immediately to the currently selected keychain if there is one
            _AttachBackupJournal(_keychainList.SelectedKeychainInfo);
            // The answer is the settings as read back from storage, so the host sees the values
            // actually in effect.
            return GetBackupSettings();
        }

        /// <summary>
        /// Gets the current automatic backup mode, retention period and storage location.
        /// </summary>
        public JObject GetBackupSettings()
        {
            // Reports the live setting values; backupPath is an empty string rather than null when
            // the platform defines no backup location.
            JObject result = new JObject();
            result["enabled"] = _IsBackupEnabled;
            result["retentionDays"] = _BackupRetentionDays;
            result["backupPath"] = AppBase.AppBase.Singleton.BackupPath ?? "";
            return _CreateSuccessResult(result);
        }

        /// <summary>
        /// Gets the version events of the selected keychain, optionally only those of one entry.
        /// </summary>
        /// <param name="args">{ "entryguid":string (optional), "limit":int (optional, 0 = all) }</param>
        public JObject GetBackupHistory(JObject args)
        {
            // Requires a selected keychain of the extended type; otherwise the check result is
            // returned as is.
            JObject checkResult = _CheckKeychainInfo();
            if (checkResult != null)
                return checkResult;

            // The read journal works even with recording off, so history written earlier is still
            // listed.
            KeychainBackupJournal journal = _GetReadJournal(_keychainList.SelectedKeychainInfo);
            if (journal == null)
                return _CreateFailedResult("backup_unavailable", "No backup path on this platform");

            // args may be null: the entry filter is then empty and limit 0, which lists every
            // event.
            string entryGuid = (string)args?["entryguid"];
            int limit = args?["limit"] != null ? (int)args["limit"] : 0;

            // journal in order of occurrence (file order)
            IEnumerable<BackupEvent> events = journal.Exists ? journal.ReadEvents() : new List<BackupEvent>();
            // The optional entry filter compares GUIDs without case. The sort that follows orders
            // by event time descending and, for equal times, by later file position first: with A
            // (t1, first), B (t1, second) and C (t2 > t1, third) the result is C, B, A.
            if (!string.IsNullOrEmpty(entryGuid))
                events = events.Where(e => string.Equals(e.Guid, entryGuid, StringComparison.OrdinalIgnoreCase));

            // newest first
            var newestFirst = events
                .Select((e, i) => new { e, i })
                .OrderByDescending(x => x.e.Time)
                .ThenByDescending(x => x.i)
                .Select(x => x.e)
                .ToList();
            // total is counted before the limit: with 120 matching events and limit 50, fifty
            // events are returned and total is 120.
            int total = newestFirst.Count;
            // A limit of 0 or below means no limit.
            if (limit > 0 && newestFirst.Count > limit)
                newestFirst = newestFirst.Take(limit).ToList();

            JArray jEvents = new JArray();
            foreach (BackupEvent e in newestFirst)
            {
                // The journal has to resolve version files to on-disk paths; tombstones and
                // restore events carry no readable version, so they never get a path.
                JObject jEvent = _BackupEventToJson(e);

                // for events with a version file, the resolved path is made visible to the caller
                if (e.VersionFile != null && !e.IsTombstone && e.Kind != "restore.entry" && e.Kind != "restore.keychain")
                {
                    // A null path, for example for a pruned version file, simply leaves the path
                    // key out of the event.
                    string versionPath = journal.ResolveVersionPath(e);
                    if (versionPath != null)
                        jEvent["path"] = versionPath;
                }

                jEvents.Add(jEvent);
            }

            JObject result = new JObject();
            result["events"] = jEvents;
            result["total"] = total;
            // Statistics describe the whole journal, not the filtered or limited event list.
            result["stats"] = _BackupStatsToJson(journal.GetJournalStats());
            return _CreateSuccessResult(result);
        }

        /// <summary>
        /// Gets statistics of the selected keychain's history and optionally of all keychains with history.
        /// </summary>
        /// <param name="args">{ "all":bool (optional) - always append statistics of all keychains }</param>
        public JObject GetBackupStats(JObject args)
        {
            // all defaults to false when args or the key is missing.
            bool all = args?["all"] != null && (bool)args["all"];
            JObject result = new JObject();

            // With no selection the per-keychain block is skipped, and the all-histories
            // statistics below are added instead.
            KeychainInfoEx selected = _keychainList.SelectedKeychainInfo;
            if (selected != null)
            {
                KeychainBackupJournal journal = _GetReadJournal(selected);
                // A null journal, meaning no backup path, leaves the keychain key out of the
                // result.
                if (journal != null)
                    result["keychain"] = _BackupStatsToJson(journal.GetJournalStats());
            }

            // The all key is added when asked for or when nothing is selected, so the caller
            // always gets at least one statistics object.
            if (all || selected == null)
                result["all"] = _BackupStatsToJson(KeychainBackupJournal.GetAllStats(AppBase.AppBase.Singleton.BackupPath));

            return _CreateSuccessResult(result);
        }

        /// <summary>
        /// Resolves a version event of the selected keychain's history.
        /// Returns null when valid; otherwise the error result to return.
        /// </summary>
        private JObject _ResolveBackupVersion(JObject args, out KeychainBackupJournal journal, out BackupEvent e)
        {
            // Both out values are nulled first, so callers never see stale values when an error
            // result is returned.
            journal = null;
            e = null;
            JObject checkResult = _CheckKeychainInfo();
            if (checkResult != null)
                return checkResult;
            // The versionId is the event's version file name, compared case-sensitively below.
            string versionId = (string)args?["versionId"];
            if (string.IsNullOrEmpty(versionId))
                return _CreateFailedResult("invalid_args", "versionId is required");
            journal = _GetReadJournal(_keychainList.SelectedKeychainInfo);
            // A journal with no file on disk has no events to resolve, so this is reported the
            // same way as having no backup path.
            if (journal == null || !journal.Exists)
                return _CreateFailedResult("no_backup_history", "The selected keychain has no backup history");
            // last event with that version id
            e = journal.ReadEvents().LastOrDefault(x => string.Equals(x.VersionFile, versionId, StringComparison.Ordinal));
            // A null return is the success signal; journal and e are then both set for the caller.
            if (e == null)
                return _CreateFailedResult("version_not_found", "Unknown versionId: " + versionId);
            return null;
        }

        /// <summary>
        /// Gets the on-disk location of one version.
        /// </summary>
        /// <param name="args">{ "versionId":string }</param>
        public JObject GetBackupVersion(JObject args)
        {
            KeychainBackupJournal journal;
            BackupEvent e;
            JObject errorResult = _ResolveBackupVersion(args, out journal, out e);
            if (errorResult != null)
                return errorResult;
            // The event can still be listed while its version file was already pruned or removed,
            // so existence is checked before the path is handed out.
            string path = journal.ResolveVersionPath(e);
            if (path == null || !File.Exists(path))
                return _CreateFailedResult("version_not_found", "Version file missing: " + e.VersionFile);
            JObject result = _BackupEventToJson(e);
            result["path"] = path;
            return _CreateSuccessResult(result);
        }

        /// <summary>
        /// Builds a snapshot of the selected keychain as it was at a given UTC instant.
        /// </summary>
        /// <param name="args">{ "asOf":"yyyy-MM-ddTHH:mm:ssZ" (UTC, required) }</param>
        public JObject BuildBackupSnapshot(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if (checkResult != null)
                return checkResult;
            KeychainInfoEx info = _keychainList.SelectedKeychainInfo;
            KeychainBackupJournal journal = _GetReadJournal(info);
            if (journal == null || !journal.Exists)
                return _CreateFailedResult("no_backup_history", "The selected keychain has no backup history");

            // An absent asOf makes the parser return true with a null value, so the required check
            // is done separately just below.
            if (!_TryGetUtcArg(args, "asOf", out DateTime? asOfUtc, out checkResult))
                return checkResult;
            if (asOfUtc == null)
                return _CreateFailedResult("invalid_asof", "asOf (ISO-8601 UTC) is required");

            try
            {
                // The snapshot is built from the journal and the current keychain folder as of the
                // given instant; the returned path's folder is then scanned with the keychain's
                // entry and attachment file patterns to report how many files it holds.
                string snapshotPath = journal.BuildSnapshot(asOfUtc.Value, info.Path);
                string snapshotFolder = Path.GetDirectoryName(snapshotPath);
                JObject result = new JObject();
                result["path"] = snapshotPath;
                result["folder"] = snapshotFolder;
                result["asOf"] = asOfUtc.Value.ToString("o", CultureInfo.InvariantCulture);
                result["entries"] = Directory.GetFiles(snapshotFolder, FileKeychainStorage.EntrySearchPattern(info.Name)).Length;
                result["attachments"] = Directory.GetFiles(snapshotFolder, FileKeychainStorage.AttachmentSearchPattern(info.Name)).Length;
                return _CreateSuccessResult(result);
            }
            catch (Exception e)
            {
                // Logged as critical with the message passed back to the host; no partly built
                // snapshot is cleaned up here.
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, e, "BuildBackupSnapshot", LogLevel.Critical);
                return _CreateFailedResult("snapshot_failed", e.Message);
            }
        }

        /// <summary>
        /// Deletes a snapshot previously built by BuildBackupSnapshot. Only paths below the snapshot root are accepted.
        /// </summary>
        /// <param name="args">{ "path":string }</param>
        public JObject DeleteBackupSnapshot(JObject args)
        {
            string path = (string)args?["path"];
            // _IsUnder resolves both paths to full form, so a relative path or one with
            // parent-directory parts is judged by where it really ends up; the root folder itself
            // is rejected.
            if (string.IsNullOrEmpty(path) || !_IsUnder(path, KeychainBackupJournal.SnapshotsRoot))
                return _CreateFailedResult("invalid_path", "Not a snapshot path: " + path);
            // Deletion is left to the journal class; any exception it throws reaches Execute's
            // catch and is returned as uncaught_exception.
            KeychainBackupJournal.DeleteSnapshot(path);
            return _CreateSuccessResult();
        }

        /// <summary>
        /// Removes all snapshots of the selected keychain.
        /// </summary>
        public JObject CleanupBackupSnapshots()
        {
            JObject checkResult = _CheckKeychainInfo();
            if (checkResult != null)
                return checkResult;
            // With no backup path there is nothing to clean, and the command still reports
            // success.
            KeychainBackupJournal journal = _GetReadJournal(_keychainList.SelectedKeychainInfo);
            if (journal != null)
                journal.CleanupSnapshots();
            return _CreateSuccessResult();
        }

        /// <summary>
        /// Restores a header version as the current keychain header. Beware: a header version can be from before a
        /// password or keydevice change and then no longer decrypt with the current credentials.
        /// </summary>
        /// <param name="args">{ "versionId":string }</param>
        public JObject RestoreBackupHeader(JObject args)
        {
            KeychainBackupJournal journal;
            BackupEvent e;
            JObject errorResult = _ResolveBackupVersion(args, out journal, out e);
            if (errorResult != null)
                return errorResult;
            // Only header.saved events hold a header version; entry or attachment versions are
            // refused with a specific code.
            if (e.Kind != "header.saved")
                return _CreateFailedResult("not_a_header_version", "Version is not a header version: " + e.VersionFile);
            string path = journal.ResolveVersionPath(e);
            if (path == null || !File.Exists(path))
                return _CreateFailedResult("version_not_found", "Version file missing: " + e.VersionFile);

            // The async restore is blocked on; a false result means the keychain rejected the
            // header and nothing is reported as restored.
            Task<bool> restoreTask = _keychainList.SelectedKeychainInfo.RestoreHeaderFileAsync(path);
            restoreTask.Wait();
            if (!restoreTask.Result)
                return _CreateFailedResult("restore_failed", "Could not restore the header version");
            // A successful restore can still come back as a warning if the list or keychain has
            // one pending.
            return _ApplyWarnings(_CreateSuccessResult());
        }

        /// <summary>
        /// Records a restore that the host performed itself in the attached journal.
        /// </summary>
        /// <param name="args">{ "entryguid":string? | "wholeKeychain":bool, "versionId":string?, "asOf":string? }</param>
        public JObject RecordBackupRestore(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if (checkResult != null)
                return checkResult;
            // Only the attached journal is used, so recording a restore is refused while recording
            // is off, unlike the read-only history commands.
            KeychainBackupJournal journal = _keychainList.SelectedKeychainInfo.BackupJournal;
            if (journal == null)
                return _CreateFailedResult("backup_disabled", "Backup history recording is switched off");

            bool wholeKeychain = (args?["wholeKeychain"] != null && (bool)args["wholeKeychain"]);
            string entryGuid = (string)args?["entryguid"];
            string versionId = (string)args?["versionId"];
            // For a whole-keychain restore without a versionId, one is derived from asOf as the
            // text asof@ followed by the instant in yyyyMMddTHHmmss.fffZ form, the same format
            // RestoreBackupKeychain records.
            if (wholeKeychain && versionId == null)
            {
                // the restore as of this instant - see RestoreBackupKeychain
                if (!_TryGetUtcArg(args, "asOf", out DateTime? asOf, out JObject errorArg))
                    return errorArg;
                // Without asOf the versionId stays null and the restore is recorded with no
                // version reference.
                if (asOf != null)
                    versionId = "asof@" + asOf.Value.ToString("yyyyMMdd'T'HHmmss.fff'Z'", CultureInfo.InvariantCulture);
            }
            // An entry-level restore needs the entry GUID; a whole-keychain restore does not.
            if (!wholeKeychain && string.IsNullOrEmpty(entryGuid))
                return _CreateFailedResult("invalid_args", "entryguid or wholeKeychain=true is required");

            // The entry GUID is dropped for whole-keychain restores even if the host sent one.
            journal.RecordRestore(wholeKeychain, wholeKeychain ? null : entryGuid, versionId);
            return _CreateSuccessResult();
        }

        /// <summary>
        /// Restores the complete keychain state as it was at a given UTC instant. Entries changed since then are
        /// overwritten, entries created later are deleted.
        ///
        /// Entry and attachment version files are copied directly to the keychain folder; with useBackupPassword the
        /// header version that was current at that instant is restored as well (needs that version's old passphrase).
        /// Missing version files leave the current file untouched and are counted as missing.
        /// </summary>
        /// <param name="args">{ "asOf":"yyyy-MM-ddTHH:mm:ssZ" (UTC, required), "useBackupPassword":bool (optional, default false) }</param>
        public JObject RestoreBackupKeychain(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if (checkResult != null)
                return checkResult;
            KeychainInfoEx info = _keychainList.SelectedKeychainInfo;
            // Restoring writes into the journal, so it needs the attached journal and refuses
            // while recording is off.
            KeychainBackupJournal journal = info.BackupJournal;
            if (journal == null)
                return _CreateFailedResult("backup_disabled", "Backup history recording is switched off");
            if (!journal.Exists)
                return _CreateFailedResult("no_backup_history", "The selected keychain has no backup history");

            // The asOf parse accepts an ISO-8601 string or a date token; a string without an
            // offset is taken as UTC.
            if (!_TryGetUtcArg(args, "asOf", out DateTime? asOfUtc, out JObject errorResult))
                return errorResult;
            if (asOfUtc == null)
                return _CreateFailedResult("invalid_asof", "asOf (ISO-8601 UTC) is required");
            // useBackupPassword defaults to false, in which case only entries and attachments are
            // restored and the current header stays.
            bool useBackupPassword = (args?["useBackupPassword"] != null && (bool)args["useBackupPassword"]);

            // resolve the header version first - fail before any file is replaced
            string headerSource = null;
            // The header version is resolved before any entry file is touched, so a missing header
            // version fails the command with the keychain folder unchanged.
            if (useBackupPassword)
            {
                BackupEvent headerEvent = journal.GetHeaderVersionAsOf(asOfUtc.Value);
                headerSource = headerEvent != null ? journal.ResolveVersionPath(headerEvent) : null;
                if (headerSource == null || !File.Exists(headerSource))
                    return _CreateFailedResult("version_not_found", "No header version as of " + asOfUtc.Value.ToString("o", CultureInfo.InvariantCulture));
            }

            // The counters are reported back to the host and logged; missingVersions counts
            // entries whose version file could not be found.
            int changed = 0, deleted = 0, recreated = 0, attachments = 0, missingVersions = 0;
            try
            {
                // Per the journal's baseline behaviour, unrecorded current changes are captured
                // before files are overwritten, so the state being replaced stays reachable in
                // history.
                journal.EnsureBaseline(info.Path, null);

                // Map from entry id to the event that describes that entry's state at the instant;
                // entries deleted by then are absent from it.
                Dictionary<string, BackupEvent> entriesAtInstant = journal.GetEntryStateAsOf(asOfUtc.Value);
                var currentFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Collects the ids of entry files now in the folder, without case, to decide below
                // between changed and recreated and which entries to delete.
                foreach (string entryFile in Directory.GetFiles(info.Path, FileKeychainStorage.EntrySearchPattern(info.Name)))
                {
                    string entryId;
                    if (FileKeychainStorage.TryParseEntryId(Path.GetFileName(entryFile), info.Name, out entryId))
                        currentFiles.Add(entryId);
                }

                // restore all entries that existed at that instant from their version files
                foreach (KeyValuePair<string, BackupEvent> kvp in entriesAtInstant)
                {
                    string entryId = kvp.Key;
                    string source = journal.ResolveVersionPath(kvp.Value);
                    // A missing version file leaves the current entry and its attachment untouched
                    // and is only counted and logged.
                    if (source == null || !File.Exists(source))
                    {
                        missingVersions++;
                        AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, "RestoreBackupKeychain: version file missing " + kvp.Value.VersionFile);
                        continue;
                    }

                    // The target name comes from the keychain name and entry id, so the restored
                    // file lands where the keychain expects it.
                    string entryPath = Path.Combine(info.Path, FileKeychainStorage.EntryFileName(info.Name, entryId));
                    bool existedBefore = currentFiles.Contains(entryId);
                    // Files are only copied when needed: an entry that exists with identical bytes
                    // counts nothing, one with different bytes counts as changed, and one absent
                    // now counts as recreated.
                    if (!existedBefore || !_FilesEqual(source, entryPath))
                    {
                        File.Copy(source, entryPath, true);
                        // The keychain is told about each written entry, so its cache matches the
                        // file just copied in.
                        info.OnEntrySaved(entryId);
                        if (existedBefore) changed++; else recreated++;
                    }

                    // Attachments are handled for each entry that existed at the instant, using
                    // the attachment state for that entry as of the same instant.
                    string attachmentPath = Path.Combine(info.Path, FileKeychainStorage.AttachmentFileName(info.Name, entryId));
                    BackupEvent attachmentState = journal.GetAttachmentVersionAsOf(entryId, asOfUtc.Value);
                    string attachmentSource = attachmentState != null ? journal.ResolveVersionPath(attachmentState) : null;
                    // If an attachment version exists but its file is missing on disk, neither
                    // branch runs and the current attachment is left as it is.
                    if (attachmentSource != null && File.Exists(attachmentSource))
                    {
                        // As with entries, an attachment is only rewritten when absent or
                        // different in content.
                        if (!File.Exists(attachmentPath) || !_FilesEqual(attachmentSource, attachmentPath))
                        {
                            File.Copy(attachmentSource, attachmentPath, true);
                            info.OnAttachmentSaved(entryId);
                            attachments++;
                        }
                    }
                    else if (attachmentState == null && File.Exists(attachmentPath))
                    {
                        // the attachment did not exist at that instant
                        info.OnAttachmentDeleted(entryId, true);
                        // The keychain is notified before the file is removed, mirroring the order
                        // used for deleted entries below.
                        File.Delete(attachmentPath);
                        attachments++;
                    }
                }

                // entries added since that instant do not belong to the restored state
                foreach (string entryId in currentFiles)
                {
                    // Entries present in the folder but absent from the restored state were
                    // created after the instant, or deleted by then, and are removed together with
                    // their attachment.
                    if (entriesAtInstant.ContainsKey(entryId))
                        continue;
                    info.OnEntryDeleted(entryId, true);
                    File.Delete(Path.Combine(info.Path, FileKeychainStorage.EntryFileName(info.Name, entryId)));
                    string attachmentPath = Path.Combine(info.Path, FileKeychainStorage.AttachmentFileName(info.Name, entryId));
                    if (File.Exists(attachmentPath))
                        File.Delete(attachmentPath);
                    // deleted counts entries only; removed attachments here are not added to the
                    // attachments counter.
                    deleted++;
                }

                // Recording the restore is the last step inside the try, so it is only written
                // once every file operation succeeded.
                journal.RecordRestore(true, null, "asof@" + asOfUtc.Value.ToString("yyyyMMdd'T'HHmmss.fff'Z'", CultureInfo.InvariantCulture));
            }
            catch (Exception e)
            {
                // An exception partway through leaves the files already copied or deleted in place
                // and no restore event is written.
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, e, "RestoreBackupKeychain", LogLevel.Critical);
                return _CreateFailedResult("restore_failed", e.Message);
            }

            bool headerRestored = false;
            // The header is restored only after entries succeeded; if it fails the result says so,
            // but the entry changes already made stay.
            if (headerSource != null)
            {
                Task<bool> headerTask = info.RestoreHeaderFileAsync(headerSource);
                headerTask.Wait();
                headerRestored = headerTask.Result;
                if (!headerRestored)
                    return _CreateFailedResult("restore_failed", "Entries restored, but the header version could not be restored");
            }

            AppBase.AppBase.Singleton.Logging.Info(LOGTAG, "RestoreBackupKeychain " + info.Name + " as of " + asOfUtc.Value.ToString("o", CultureInfo.InvariantCulture)
                + ": changed " + changed + ", deleted " + deleted + ", recreated " + recreated + ", attachments " + attachments
                + ", missing " + missingVersions);

            // All counters plus headerRestored are returned, so the host can report exactly what
            // changed.
            JObject data = new JObject();
            data["changed"] = changed;
            data["deleted"] = deleted;
            data["recreated"] = recreated;
            data["attachments"] = attachments;
            data["missingVersions"] = missingVersions;
            data["headerRestored"] = headerRestored;
            return _ApplyWarnings(_CreateSuccessResult(data));
        }

        /// <summary>
        /// Imports backup dump files from the given folder into the selected keychain's journal.
        /// </summary>
        /// <param name="args">{ "path":string? - dump folder; optional, defaults to the keychain's default dump folder }</param>
        public JObject ImportLegacyBackups(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if (checkResult != null)
                return checkResult;
            KeychainInfoEx info = _keychainList.SelectedKeychainInfo;
            KeychainBackupJournal journal = info.BackupJournal;
            // Imported events are written into the journal, so the attached journal is required.
            if (journal == null)
                return _CreateFailedResult("backup_disabled", "Backup history recording is switched off");

            string argPath = (string)args?["path"];
            // Without a path argument the default dump folder under the documents path for this
            // keychain is used, the same folder that attaching imports from.
            string folder = string.IsNullOrEmpty(argPath)
                ? LegacyBackupDumpImporter.DefaultDumpFolder(AppBase.AppBase.Singleton.MyDocumentsPath, info.Name)
                : argPath;
            try
            {
                // A baseline is ensured first, as during attach, before dump events are merged
                // into the journal.
                journal.EnsureBaseline(info.Path, null);
                LegacyDumpImportResult r = LegacyBackupDumpImporter.Import(journal, info.Path, folder);
                JObject result = new JObject();
                result["path"] = folder;
                result["dumpsFound"] = r.DumpsFound;
                result["dumpsUsed"] = r.DumpsUsed;
                result["alreadyImported"] = r.AlreadyImported;
                result["eventsWritten"] = r.EventsWritten;
                result["invalidFiles"] = r.InvalidFiles;
                JArray skipped = new JArray();
                // Each skipped dump becomes an object with the dump key and the reason the
                // importer gave.
                foreach (KeyValuePair<string, string> kvp in r.Skipped)
                    skipped.Add(new JObject() { { "dump", kvp.Key }, { "reason", kvp.Value } });
                result["skipped"] = skipped;
                return _CreateSuccessResult(result);
            }
            catch (Exception e)
            {
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, e, "ImportLegacyBackups", LogLevel.Critical);
                return _CreateFailedResult("import_failed", e.Message);
            }
        }

        /// <summary>
        /// Prunes superseded versions past the retention limit on demand.
        /// </summary>
        /// <param name="args">{ "retentionDays":int (optional, default current setting) }</param>
        public JObject PruneBackupHistory(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if (checkResult != null)
                return checkResult;
            // An explicit retentionDays overrides the setting just for this run; it is not checked
            // for range here and is handed to the journal as given.
            int retentionDays = args?["retentionDays"] != null ? (int)args["retentionDays"] : _BackupRetentionDays;
            // The read journal is used, so pruning works while recording is off as long as a
            // backup path exists.
            KeychainBackupJournal journal = _GetReadJournal(_keychainList.SelectedKeychainInfo);
            JObject result = new JObject();
            result["removedVersions"] = journal != null ? journal.Prune(retentionDays) : 0;
            // Histories of deleted keychains are pruned across the whole backup root on every
            // call, independent of the selected keychain.
            result["removedDeletedHistories"] = KeychainBackupJournal.PruneDeletedHistories(AppBase.AppBase.Singleton.BackupPath, retentionDays);
            return _CreateSuccessResult(result);
        }

        /// <summary>
        /// Deletes old header version files, keeping those that belong to the currently available keychain headers.
        /// </summary>
        /// <param name="args">{ "all":bool (optional) - all histories, not just the selected keychain's journal }</param>
        public JObject PurgeBackupHeaderVersions(JObject args)
        {
            // all defaults to false when args or the key is missing.
            bool all = args?["all"] != null && (bool)args["all"];
            string backupPath = AppBase.AppBase.Singleton.BackupPath;
            if (string.IsNullOrEmpty(backupPath))
                return _CreateFailedResult("backup_unavailable", "No backup path on this platform");

            // existing header files of all known keychains
            var availableHeaders = _keychainList.KeychainsList.OfType<KeychainInfoEx>().Select(k => k.FilePath).Where(p => !string.IsNullOrEmpty(p) && File.Exists(p)).ToList();

            int removed;
            // The all branch needs no selected keychain; every history is purged against the list
            // of header files that currently exist.
            if (all)
            {
                removed = KeychainBackupJournal.PurgeAllOldHeaderVersions(backupPath, availableHeaders);
            }
            else
            {
                // The selection check only applies in the per-keychain branch.
                JObject checkResult = _CheckKeychainInfo();
                if (checkResult != null)
                    return checkResult;
                KeychainBackupJournal journal = _GetReadJournal(_keychainList.SelectedKeychainInfo);
                // A journal without a recorded fingerprint is treated like one without history, so
                // nothing is purged.
                string fingerprint = journal?.Fingerprint;
                if (journal == null || fingerprint == null || !journal.Exists)
                    return _CreateFailedResult("no_backup_history", "The selected keychain has no backup history");
                // only the headers with this journal's fingerprint (_FingerprintOf returns null when unreadable)
                var headerPaths = availableHeaders.Where(p => _FingerprintOf(p) == fingerprint).ToList();
                // Only headers whose generation fingerprint equals this journal's are passed as
                // the ones to keep versions for.
                removed = journal.PurgeOldHeaderVersions(headerPaths);
            }

            JObject result = new JObject();
            result["removedVersions"] = removed;
            return _CreateSuccessResult(result);
        }

        /// <summary>
        /// Fingerprint of a header file's generation; null when it cannot be opened/parsed.
        /// </summary>
        private static string _FingerprintOf(string headerPath)
        {
            // Any open or parse failure yields null; since the caller compares with a non-null
            // journal fingerprint, an unreadable header never matches.
            try
            {
                using (FileStream stream = File.OpenRead(headerPath))
                    return Keychain.GetGenerationFingerprint(stream);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the backup history of the selected keychain entirely.
        /// </summary>
        public JObject DeleteBackupHistory()
        {
            JObject checkResult = _CheckKeychainInfo();
            if (checkResult != null)
                return checkResult;
            KeychainInfoEx info = _keychainList.SelectedKeychainInfo;
            // The read journal is used, so history can be deleted even while recording is off.
            KeychainBackupJournal journal = _GetReadJournal(info);
            // a copy must not delete the history of the keychain it was copied from
            if (journal != null && journal.IsCopyOfAnotherKeychain(_KeychainExists))
                return _CreateFailedResult("history_of_another_keychain", "This keychain is a copy; the history belongs to '" + journal.RecordedDisplayName + "'");
            // With no backup path there is nothing to delete, and the command still succeeds.
            if (journal != null)
                journal.DeleteHistory();

            // deleting the history removed the journal file: detach and reattach without importing legacy dumps
            if (info.BackupJournal != null)
            {
                // The attached instance refers to a history that no longer exists, so it is
                // dropped and attach builds a fresh one, which runs the baseline step again on the
                // empty history.
                info.BackupJournal = null;
                _AttachBackupJournal(info, importLegacyBackups: false);
            }

            // legacy dump imports would recreate the history - block them
            var journalAfterDelete = info.BackupJournal ?? _GetReadJournal(info);
            // Marks dumps up to now as already imported, so neither a later attach nor
            // ImportLegacyBackups brings the deleted history back from old dump files.
            if (journalAfterDelete != null)
                journalAfterDelete.SetImportedUntil("win32-dumps", DateTime.UtcNow);
            return _CreateSuccessResult();
        }

        /// <summary>
        /// True when a keychain with the given name exists.
        /// </summary>
        private bool _KeychainExists(string name)
        {
            // Name comparison ignores case; the method is passed as a callback to
            // IsCopyOfAnotherKeychain.
            return _keychainList.KeychainsList.Any(k => string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool _FilesEqual(string a, string b)
        {
            // A missing file on either side means not equal. Differing lengths decide without
            // reading, so 10 bytes against 12 returns false; equal lengths load both files fully
            // and compare byte by byte.
            var fa = new FileInfo(a);
            var fb = new FileInfo(b);
            if (!fa.Exists || !fb.Exists || fa.Length != fb.Length)
                return false;
            return File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(b));
        }

        /// <summary>
        /// True when path is below root.
        /// </summary>
        private static bool _IsUnder(string path, string root)
        {
            // Both paths are made absolute and the root gets exactly one trailing separator, so
            // with root /data/snaps the path /data/snaps/a passes, while /data/snaps2/a and
            // /data/snaps itself do not.
            string fullPath = Path.GetFullPath(path);
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            return fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Converts a backup event to its JSON representation.
        /// </summary>
        private static JObject _BackupEventToJson(BackupEvent e)
        {
            JObject j = new JObject();
            // Times use the round-trip format so the host can parse them back exactly.
            j["time"] = e.Time.ToString("o", CultureInfo.InvariantCulture);
            j["kind"] = e.Kind;
            if (e.Guid != null)
                j["entryguid"] = e.Guid;
            // Origin is sent as the lower-case enum name.
            j["origin"] = e.Origin.ToString().ToLowerInvariant();
            if (e.VersionFile != null)
                j["versionId"] = e.VersionFile;
            // A negative size marks an unknown size and leaves the key out; likewise LastModified
            // 0 and null fields are omitted.
            if (e.Size >= 0)
                j["size"] = e.Size;
            if (e.LastModified != 0)
                j["lastModified"] = e.LastModified;
            if (e.Detail != null)
                j["detail"] = e.Detail;
            return j;
        }

        private static JObject _BackupStatsToJson(BackupStats s)
        {
            // Counts are always present; oldest and newest appear only when the statistics hold a
            // value, for example not for an empty history.
            JObject j = new JObject();
            j["histories"] = s.Histories;
            j["deletedHistories"] = s.DeletedHistories;
            j["versions"] = s.Versions;
            j["entries"] = s.Entries;
            j["totalBytes"] = s.TotalBytes;
            if (s.Oldest.HasValue)
                j["oldest"] = s.Oldest.Value.ToString("o", CultureInfo.InvariantCulture);
            if (s.Newest.HasValue)
                j["newest"] = s.Newest.Value.ToString("o", CultureInfo.InvariantCulture);
            return j;
        }

        /// <summary>
        /// Parses an optional ISO-8601 UTC argument. Absent or JSON null argument leaves the target null and returns true.
        /// </summary>
        /// <param name="args">JSON arguments</param>
        /// <param name="name">Argument name</param>
        /// <param name="value">Parsed UTC value, null when the argument is absent</param>
        /// <param name="error">Failed result when the argument is present but not a valid UTC timestamp</param>
        /// <returns>True on success</returns>
        private bool _TryGetUtcArg(JObject args, string name, out DateTime? value, out JObject error)
        {
            value = null;
            error = null;
            // args may be null; then the token is null and the argument counts as absent.
            JToken token = args?[name];
            if (token == null || token.Type == JTokenType.Null)
                return true;
            // Json.NET can already turn ISO date strings into date tokens while parsing, so both
            // date tokens and string tokens are accepted.
            if (token.Type == JTokenType.Date)
            {
                value = _NormalizeToUtc(token.Value<DateTime>());
                return true;
            }
            // Tokens of any other type, such as numbers, are treated like an unparsable string and
            // produce the error.
            string raw = (token.Type == JTokenType.String) ? (string)token : null;
            // AssumeUniversal reads a string without offset as UTC, and AdjustToUniversal converts
            // one with an offset: a time of 10:00 with offset +02:00 becomes 08:00 UTC.
            if (string.IsNullOrEmpty(raw) || !DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed))
            {
                // The error code is built from the argument name, so asOf gives invalid_asof.
                error = _CreateFailedResult("invalid_" + name.ToLowerInvariant(), "Invalid " + name + ", expected ISO-8601 UTC: " + token);
                return false;
            }
            value = _NormalizeToUtc(parsed);
            return true;
        }

        /// <summary>
        /// Gets basic cloud info: if a connection exists and name and account name of the connection
        /// </summary>
        private JObject GetCloudState()
        {
            // A new access object is created on each call; its IsAuthorized and Cloud values
            // describe the current connection state.
            AsyncCloudAccess cloud = new AsyncCloudAccess();
            // retire an in-memory refresh token from a retired client before IsAuthorized is evaluated
            (cloud.Cloud as OAuth2ServiceBase)?.DisconnectIfTokenFromRetiredClient();
            JObject data = new JObject();
            // The result always has isConnected; the other keys depend on which branch below runs.
            data["isConnected"] = cloud.IsAuthorized;
            if (cloud.IsAuthorized)
            {
                data["name"] = cloud.Cloud.Name;
                data["displayname"] = cloud.Cloud.DisplayName;
                data["accountName"] = cloud.Cloud.AccountName ?? "";

                // OAuth2 token expiry info for the UI (access token expiry; refresh token expiry where known)
                if (cloud.Cloud is OAuth2ServiceBase oauthService)
                {
                    data["isOAuth2"] = true;
                    // The access token expiry is always sent for OAuth2 services; the refresh
                    // token expiry only when it lies strictly between DateTime.MinValue and
                    // DateTime.MaxValue, which the code treats as unknown.
                    data["accessTokenExpires"] = oauthService.AccessTokenExpires.ToUniversalTime().ToString("o");
                    if (oauthService.RefreshTokenExpires > DateTime.MinValue && oauthService.RefreshTokenExpires < DateTime.MaxValue)
                        data["refreshTokenExpires"] = oauthService.RefreshTokenExpires.ToUniversalTime().ToString("o");
                }
                else
                {
                    data["isOAuth2"] = false;
                }
            }
            else if (cloud.Cloud != null)
            {
                // A service is selected but no longer authorised: expose the reconnect reason so the UI can ask the user to reconnect.
                data["selectedService"] = cloud.Cloud.Name;
                // This branch is the selected but unauthorized case; the service is named so the
                // UI can offer a reconnect.
                data["selectedServiceDisplayName"] = cloud.Cloud.DisplayName;
                string reconnectReason = (cloud.Cloud as OAuth2ServiceBase)?.ReconnectRequiredReason;
                if (reconnectReason != null)
                {
                    // The reason is split at its first dot: a reason a.b.c gives reconnectCode a
                    // and reconnectSubcode b.c, while a reason without a dot gives only a code.
                    int dot = reconnectReason.IndexOf('.');
                    data["reconnectRequired"] = true;
                    data["reconnectCode"] = dot < 0 ? reconnectReason : reconnectReason.Substring(0, dot);
                    if (dot >= 0)
                        data["reconnectSubcode"] = reconnectReason.Substring(dot + 1);
                    // The localized message is used when one exists, otherwise the raw reason
                    // text.
                    data["reconnectMessage"] = LocalizedStrings.WarningMessage(reconnectReason) ?? reconnectReason;
                }
            }
            // Warnings from the keychain list can still turn this into a warning result.
            return _ApplyWarnings(_CreateSuccessResult(data));
        }

        /// <summary>
        /// Pending credential values for the current Connect call (set/cleared in Connect).
        /// </summary>
        private Dictionary<string, string> _pendingCredentials;

        /// <summary>
        /// Last validation error reported by a service; surfaced instead of the generic failure.
        /// </summary>
        private string _credentialsError;

        /// <summary>
        /// Connects to a cloud service via the generic AsyncCloudAccess path (OAuth browser flow, credential form, ...).
        /// </summary>
        private JObject Connect(JObject args)
        {
            // The service name is read directly from args.
            string serviceName = (string)args["servicename"];

            // Both fields are cleared before the connect, so credentials or errors of an earlier
            // call cannot leak into this one.
            _pendingCredentials = null;
            _credentialsError = null;
            // A credentials object is flattened into name-to-string pairs that RequestCredentials
            // later hands to the service; other value types are cast to string.
            if (args["credentials"] is JObject jCredentials)
            {
                _pendingCredentials = new Dictionary<string, string>();
                foreach (JProperty prop in jCredentials.Properties())
                    _pendingCredentials[prop.Name] = (string)prop.Value;
            }

            // Blocks until the connect finishes; the cloud layer calls back into
            // RequestCredentials on this instance while it runs.
            JObject result = _ConnectCloudAsync(serviceName).Result;
            // A validator error replaces whatever result the connect produced, so the host sees
            // credentials_failed with the service's message instead of a generic failure or
            // cancel.
            if (_credentialsError != null)
                result = _CreateFailedResult("credentials_failed", _credentialsError);

            // Credentials are cleared again right after use so they do not stay in memory on the
            // instance.
            _pendingCredentials = null;
            _credentialsError = null;
            // The keychain list is disposed and rebuilt after every connect attempt, whether it
            // succeeded or not.
            _ReInit();
            return result;
        }

        private JObject Disconnect()
        {
            // Disconnects the current cloud service and then rebuilds the keychain list, just like
            // Connect.
            AsyncCloudAccess cloud = new AsyncCloudAccess();
            cloud.DisconnectCloud();
            _ReInit();
            return _CreateSuccessResult();
        }
        private async Task<JObject> _ConnectCloudAsync(string cloudname)
        {
            // Connect has its own token source, separate from the one for list and sync commands;
            // Cancel trips both.
            _connectCancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = _connectCancellationTokenSource.Token;

            var access = new AsyncCloudAccess();
            try
            {
                access.CancellationToken = token;
                
                // Passing this instance makes this class the UI for the service's authentication
                // steps.
                bool success = await access.ConnectCloudAsync(cloudname, this);
                if (!success)
                {
                    // A user cancel returns the cancelled result; any other failure is logged as
                    // critical and its message returned.
                    if (!access.LastActionCancelled)
                    {
                        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, access.LastActionError, "CloudCnnnection", LogLevel.Critical);
                        return _CreateFailedResult("connection_failed", "Exceotion: " + access.LastActionError.Message);
                    }
                    else
                        return _CreateCancelledResult();
                }
            }
            finally
            {
                // Everything is disposed and the field nulled in finally, so a Cancel arriving
                // after the connect ends finds nothing to cancel.
                access.Dispose();
                access = null;
                _connectCancellationTokenSource.Dispose();
                _connectCancellationTokenSource = null;
            }

            return _CreateSuccessResult();
        }
        public JObject GetList(JObject args)
        {
            // doCloudRefresh is only read when the key is present.
            bool doCloudRefresh = false;
            // doCloudRefresh defaults to false, also when the command comes without arguments.
            if(args?["doCloudRefresh"] != null)
                doCloudRefresh = (bool)args["doCloudRefresh"];

            // The token source is stored in the shared field so Cancel can stop the refresh, and
            // the list receives its token.
            _cancellationTokenSource = new CancellationTokenSource();
            _keychainList.CancellationToken = _cancellationTokenSource.Token;
            try
            {
                // The refresh is awaited synchronously; cancellation is checked only after it
                // returns and then wins over the list it built.
                _keychainList.RefreshAsync(doCloudRefresh).Wait();
                if (_cancellationTokenSource.Token.IsCancellationRequested)
                    return _CreateCancelledResult();

                JArray jlist = new JArray();
                foreach (KeychainInfo keychainInfo in _keychainList.KeychainsList)
                {
                    JObject jinfo = _CreateKeychainInfoObject(keychainInfo);
                    jlist.Add(jinfo);
                }
                JObject data = new JObject();
                data["keychains"] = jlist;
                return _ApplyWarnings(_CreateSuccessResult(data));
            }
            finally
            {
                // The source is disposed and the field cleared on every exit path.
                if(_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }
        private JObject SelectKeychain(JObject args)
        {
            // An empty or missing name clears the selection and counts as success.
            string keychainname = (string)args["name"];
            if(string.IsNullOrEmpty(keychainname))
            {
                _keychainList.SelectedKeychainInfo = null;
                return _CreateSuccessResult();
            }

            // Every failure path clears the selection, so later commands never act on a keychain
            // whose selection failed.
            KeychainInfo keychainInfo = _keychainList.GetKeychain(keychainname);
            if(keychainInfo == null)
            {
                _keychainList.SelectedKeychainInfo = null;
                return _CreateFailedResult("invalid_keychainname", "No keychain with this name: " + keychainname);
            }

            JObject checkResult = _CheckKeychainInfo(keychainInfo);
            if(checkResult != null)
            {
                _keychainList.SelectedKeychainInfo = null;
                return checkResult;
            }

            // A folder holding more than one header file is refused before the keychain is
            // initialised or selected.
            if (_FolderHasMultipleHeaderFiles(keychainInfo.Path))
            {
                AppBase.AppBase.Singleton.Logging.Error(LOGTAG, "Found multiple Header files in folder " + keychainInfo.Path);
                _keychainList.SelectedKeychainInfo = null;
                return _CreateFailedResult("found_multiple_spm_files_in_folder", "Found multiple Header files in folder " + keychainInfo.Path);
            }

            // _CheckKeychainInfo has already ensured the extended type, so this cast does not
            // yield null.
            KeychainInfoEx infoEx = keychainInfo as KeychainInfoEx;
            // The keychain is initialised synchronously before it becomes the selection and before
            // the journal is attached.
            infoEx.InitSync();
            _keychainList.SelectedKeychainInfo = infoEx;
            // The journal is attached before the refresh below, so the selection gets history
            // recording even if that refresh then fails.
            _AttachBackupJournal(infoEx);

            // Local content is refreshed before the cloud state; both run inside
            // _DoSimpleInfoTask, which requires a cloud file manager and can be cancelled.
            JObject refreshResult = _DoSimpleInfoTask(async () =>
            {
                await infoEx.RefreshLocalContentAsync();
                await infoEx.RefreshAsync();
            });

            // A failed or cancelled refresh is returned as is; the keychain stays selected.
            if (_IsFailedResult(refreshResult))
                return refreshResult;

            // The same info object shape as in GetList is returned, possibly turned into a
            // warning.
            return _ApplyWarnings(_CreateSuccessResult(_CreateKeychainInfoObject(keychainInfo)));
        }

        public JObject RefreshCloud()
        {
            // Needs a selected keychain; the cloud file manager check happens inside
            // _DoSimpleInfoTask.
            KeychainInfoEx infoEx = _keychainList.SelectedKeychainInfo;
            if(infoEx == null)
                return _CreateFailedResult("no_keychain_selected", "No Keychain was selected");
            // Refreshes only the cloud state, without the local refresh SelectKeychain also does.
            return _ApplyWarnings(_DoSimpleInfoTask(infoEx.RefreshAsync));
        }
        public JObject SyncHeader()
        {
            KeychainInfoEx info = _keychainList.SelectedKeychainInfo;
            if(info == null)
                return _CreateFailedResult("no_keychain_selected", "No Keychain was selected");
            // The header sync is wrapped in a delegate so _DoSyncTask can start it after
            // installing the cancellation token.
            var result = _DoSyncTask(info, delegate{ return info.SyncKeychainHeaderAsync(true); });
            return _ApplyWarnings(result);
        }
        public JObject SyncEntries()
        {
            KeychainInfoEx infoEx = _keychainList.SelectedKeychainInfo;
            if(infoEx == null)
                return _CreateFailedResult("no_keychain_selected", "No Keychain was selected");
            // The sync result tells whether local items were changed, returned as
            // haveLocalItemsBeenChanged.
            var result = _DoSyncTask(infoEx, infoEx.SyncEntriesAsync);
            return _ApplyWarnings(result);
        }
        public JObject SyncAttachments(JObject args)
        {
            // The attachmentEntries array is required; each element is converted to a string.
            var jattachmentEntries = (JArray)args["attachmentEntries"];
            var attachmentEntries = new List<string>();

            foreach (JToken jattachmentEntry in jattachmentEntries)
            {
                string attachmentEntry = (string)jattachmentEntry;
                attachmentEntries.Add(attachmentEntry);
            }
            // Logs only the number of attachments asked for.
            AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "Sync: Attachments count: " + (attachmentEntries == null ? "null" : attachmentEntries.Count.ToString()));
            
            // The keychain check runs after the arguments are read.
            JObject checkResult = _CheckKeychainInfo();
            if(checkResult != null)
                return checkResult;

            KeychainInfoEx info = _keychainList.SelectedKeychainInfo;
            // The list built above is captured by the delegate and passed to the keychain's
            // attachment sync.
            return _ApplyWarnings(_DoSyncTask(info, delegate{ return info.SyncAttachmentsAsync(attachmentEntries); }));
        }
        public JObject DeleteKeychain(JObject args)
        {
            // The name is looked up in the current keychain list.
            string qualifiedname = (string)args["name"];
            bool deleteAlsoFromCloud = false;
            // deleteAlsoFromCloud defaults to false, that is a local-only delete.
            if(args.ContainsKey("deleteAlsoFromCloud"))
                deleteAlsoFromCloud = (bool)args["deleteAlsoFromCloud"];

            KeychainInfo infoBase = _keychainList.GetKeychain(qualifiedname);
            if(infoBase == null)
                return _CreateFailedResult("invalid_keychainname", "No keychain with this name: " + qualifiedname);
            JObject checkResult = _CheckKeychainInfo(infoBase);
            if(checkResult != null)
                return checkResult;

            // deleteBackupHistory defaults to false; when neither flag is set the history stays in
            // place.
            bool deleteBackupHistory = args.ContainsKey("deleteBackupHistory") && (bool)args["deleteBackupHistory"];
            KeychainBackupJournal backupJournal = null;
            // The journal is looked up and checked for being a copy before the keychain is
            // deleted; a missing journal file or a copy leaves backupJournal null so history is
            // not touched.
            if (!string.IsNullOrEmpty(AppBase.AppBase.Singleton.BackupPath))
            {
                backupJournal = new KeychainBackupJournal(AppBase.AppBase.Singleton.BackupPath, infoBase.Name, infoBase.FilePath);
                // a copy must not touch the history of its original
                if (!backupJournal.Exists || backupJournal.IsCopyOfAnotherKeychain(_KeychainExists))
                    backupJournal = null;
            }

            // The keychain list asks whether only the local copy is deleted: the opposite of the
            // "deleteAlsoFromCloud" argument. With the argument absent (false), true is passed.
            bool deleteOnlyLocalCopy = !deleteAlsoFromCloud;
            // The cast is valid since _CheckKeychainInfo accepted only the extended type.
            Task<bool> deleteTask = _keychainList.DeleteKeychainAsync(infoBase as KeychainInfoEx, deleteOnlyLocalCopy);
            deleteTask.Wait();
            // A false result stops before any history change and is reported as a cloud delete
            // failure.
            if(!deleteTask.Result)
                return _CreateFailedResult("cloud_delete_failed", "Could not delete the keychain from the cloud - nothing was deleted");

            if (backupJournal != null)
            {
                try
                {
                    // An explicit deleteBackupHistory removes the history; otherwise a cloud
                    // delete moves it to the deleted histories, which PruneBackupHistory later
                    // prunes by retention; a local-only delete keeps it as is.
                    if (deleteBackupHistory)
                        backupJournal.DeleteHistory();
                    else if (deleteAlsoFromCloud)
                        backupJournal.MoveToDeleted();
                }
                catch (Exception e)
                {
                    // History errors are only logged; the keychain is already deleted, so the
                    // command still succeeds.
                    AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, e, "DeleteKeychain.history");
                }
            }

            return _CreateSuccessResult();
        }

        /// <summary>
        /// Detaches a keychain from the cloud under a new name, leaving the complete local keychain in place.
        /// The local backup journal is given the new name.
        /// </summary>
        public JObject DetachLocalKeychain(JObject args)
        {
            // args may be null; both names are then null and the lookup below fails with
            // invalid_keychainname.
            string qualifiedname = (string)args?["name"];
            string newName = (string)args?["newName"];

            KeychainInfoEx info = _keychainList.GetKeychain(qualifiedname) as KeychainInfoEx;
            if(info == null)
                return _CreateFailedResult("invalid_keychainname", "No keychain with this name: " + qualifiedname);
            JObject checkResult = _CheckKeychainInfo(info);
            if(checkResult != null)
                return checkResult;

            // The new name has to pass the keychain name rules and, checked next, must not match
            // an existing keychain ignoring case.
            FileNameValidation nameValidation = Keychain.ValidateKeychainName(newName);
            if(!nameValidation.IsValid)
                return _CreateFailedResult("invalid_newname", nameValidation.Message);
            if(_keychainList.KeychainsList.Any(k => string.Equals(k.Name, newName, StringComparison.OrdinalIgnoreCase)))
                return _CreateFailedResult("keychain_exists", "A keychain with this name already exists: " + newName);

            // The list performs the detach and reports a reason on failure, which is passed on
            // unchanged.
            if(!_keychainList.DetachLocalKeychain(info, newName, out string failedReason))
                return _CreateFailedResult("detach_failed", failedReason);

            if(!string.IsNullOrEmpty(AppBase.AppBase.Singleton.BackupPath))
            {
                // The new header path is a sibling folder of the old one: a keychain folder ending
                // in Keys/Old/ is trimmed to Keys/Old, its parent Keys is taken, and the result is
                // Keys/New plus the header file name for New.
                string newPath = Path.Combine(Path.GetDirectoryName(info.Path.TrimEnd(Path.DirectorySeparatorChar)), newName, FileKeychainStorage.HeaderFileName(newName));
                // A journal is built under the new name only to store the display name; it is not
                // attached to any keychain here.
                var backupJournal = new KeychainBackupJournal(AppBase.AppBase.Singleton.BackupPath, newName, newPath);
                backupJournal.SetDisplayName(newName);
            }

            JObject result = new JObject();
            result["newName"] = newName;
            return _CreateSuccessResult(result);
        }

        /// <summary>
        /// Parses the optional common modified argument from command JSON. Absent or JSON null leaves the target null and returns true.
        /// </summary>
        /// <param name="args">Command JSON; may be null</param>
        /// <param name="modified">Parsed UTC timestamp when present</param>
        /// <param name="error">Failed result when the argument is present but not a valid timestamp</param>
        /// <returns>True on success, false when error should be returned</returns>
        private bool _TryGetModifiedArg(JObject args, out DateTime? modified, out JObject error)
        {
            // Same parsing rules as _TryGetUtcArg, fixed to the modified argument and the
            // invalid_modified code.
            modified = null;
            error = null;
            // Null args count as an absent argument.
            JToken token = args == null ? null : args["modified"];
            if(token == null || token.Type == JTokenType.Null)
                return true;
            if (token.Type == JTokenType.Date)
            {
                modified = _NormalizeToUtc(token.Value<DateTime>());
                return true;
            }
            string raw = (token.Type == JTokenType.String) ? (string)token : null;
            if (string.IsNullOrEmpty(raw) || !DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime parsed))
            {
                error = _CreateFailedResult("invalid_modified", "Invalid modified timestamp, expected ISO-8601 UTC: " + token);
                return false;
            }
            modified = _NormalizeToUtc(parsed);
            return true;
        }

        /// <summary>
        /// Normalizes a parsed DateTime to UTC so downstream DateTime.ToUniversalTime calls cannot double-shift a wrongly tagged value.
        /// </summary>
        private static DateTime _NormalizeToUtc(DateTime value)
        {
            // Local values are converted to UTC.
            if(value.Kind == DateTimeKind.Local)
                return value.ToUniversalTime();
            // Unspecified values are relabelled as UTC without shifting: 10:00 Unspecified becomes
            // 10:00 UTC.
            if(value.Kind == DateTimeKind.Unspecified)
                return DateTime.SpecifyKind(value, DateTimeKind.Utc);
            return value;
        }

        public JObject OnFileSaved(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if(checkResult != null)
                return checkResult;

            if(!_TryGetModifiedArg(args, out DateTime? modified, out checkResult))
                return checkResult;

            // Only a bare file name is accepted: a/b.x gives b.x from GetFileName, does not match
            // and is rejected.
            string filename = (string)args["filename"];
            if(filename != Path.GetFileName(filename))
                return _CreateFailedResult("invalid_filename", "Use only filname, not full path");

            // The file must already exist in the selected keychain's folder.
            if(!File.Exists(Path.Combine(_keychainList.SelectedKeychainInfo.Path, filename)))
                return _CreateFailedResult("file_not_found", "File does not exist: " + filename);

            // These log lines record the file name and whether list and selection are set.
            AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "Execute Args Command OnFileSaved Filename " + filename.ToString());
            AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "Execute Args Command OnFileSaved list" + (_keychainList != null ? "set" : "null"));
            AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "Execute Args Command OnFileSaved selectedkeychain" + (_keychainList.SelectedKeychainInfo != null ? "set" : "null"));

            _RecordFileInBackup(_keychainList.SelectedKeychainInfo, filename, false);  // history records before the cache update
            // modified may be null when the host sent no timestamp.
            _keychainList.SelectedKeychainInfo.OnFileSaved(filename, modified);
            return _CreateSuccessResult();
        }
        public JObject OnHeaderSaved(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if(checkResult != null)
                return checkResult;
            if(!_TryGetModifiedArg(args, out DateTime? modified, out checkResult))
                return checkResult;
            HeaderChangeReason reason = HeaderChangeReason.Saved;
            string reasonArg = (string)args?["reason"];
            if(!string.IsNullOrEmpty(reasonArg))
            {
                // Enum.TryParse also accepts numeric text, for example 7, which may name no
                // member, so IsDefined rejects such values; names match ignoring case.
                if (!Enum.TryParse(reasonArg, ignoreCase: true, out reason) || !Enum.IsDefined(typeof(HeaderChangeReason), reason))
                    return _CreateFailedResult("invalid_reason", "Invalid reason: " + reasonArg + ". Use: saved, passwordChanged, keyDeviceChanged");
            }
            // The header handler does not call _RecordFileInBackup; header history is recorded
            // through OnFileSaved with the header file name.
            _keychainList.SelectedKeychainInfo.OnHeaderSaved(modified, reason);
            return _CreateSuccessResult();
        }
        public JObject OnEntrySaved(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if(checkResult != null)
                return checkResult;

            if(!_TryGetModifiedArg(args, out DateTime? modified, out checkResult))
                return checkResult;

            // The entry file name is derived from the keychain name and the GUID, and the file
            // must exist.
            string entryguid = (string)args["entryguid"];
            string filename = FileKeychainStorage.EntryFileName(_keychainList.SelectedKeychainInfo.Name, entryguid);
            if(!File.Exists(Path.Combine(_keychainList.SelectedKeychainInfo.Path, filename)))
                return _CreateFailedResult("file_not_found", "Entry file does not exist: " + filename);

            // This handler does not call _RecordFileInBackup; only the file-name based handlers
            // do.
            _keychainList.SelectedKeychainInfo.OnEntrySaved(entryguid, modified);
            return _CreateSuccessResult();
        }
        public JObject OnAttachmentSaved(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if(checkResult != null)
                return checkResult;
            if(!_TryGetModifiedArg(args, out DateTime? modified, out checkResult))
                return checkResult;
            // As for entries, the attachment file name is derived from the GUID and must exist.
            string entryguid = (string)args["entryguid"];
            string filename = FileKeychainStorage.AttachmentFileName(_keychainList.SelectedKeychainInfo.Name, entryguid);
            if(!File.Exists(Path.Combine(_keychainList.SelectedKeychainInfo.Path, filename)))
                return _CreateFailedResult("file_not_found", "Attachment file does not exist: " + filename);
            // No _RecordFileInBackup call here either.
            _keychainList.SelectedKeychainInfo.OnAttachmentSaved(entryguid, modified);
            return _CreateSuccessResult();
        }
        public JObject OnFileDeleted(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if(checkResult != null)
                return checkResult;
            // Same bare-name check as OnFileSaved; existence is not checked since the file is
            // gone.
            string filename = (string)args["filename"];
            if(filename != Path.GetFileName(filename))
                return _CreateFailedResult("invalid_filename", "Use only filname, not full path");

            // Any savemode other than suspend, including a missing one, passes true to the
            // keychain.
            string savemode = "immediate";
            if(args.ContainsKey("savemode"))
                savemode = (string)args["savemode"];

            _RecordFileInBackup(_keychainList.SelectedKeychainInfo, filename, true);  // history records the deletion before the cache update
            // The boolean is true unless the host asked to suspend.
            _keychainList.SelectedKeychainInfo.OnFileDeleted(filename, savemode != "suspend");
            return _CreateSuccessResult();
        }
        public JObject OnEntryDeleted(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if(checkResult != null)
                return checkResult;
            // The GUID is passed on without checking that the entry file existed.
            string entryguid = (string)args["entryguid"];
            string savemode = "immediate";
            if(args.ContainsKey("savemode"))
                savemode = (string)args["savemode"];

            // Same savemode rule as OnFileDeleted.
            _keychainList.SelectedKeychainInfo.OnEntryDeleted(entryguid, savemode != "suspend");
            return _CreateSuccessResult();
        }
        public JObject OnAttachmentDeleted(JObject args)
        {
            JObject checkResult = _CheckKeychainInfo();
            if(checkResult != null)
                return checkResult;
            string entryguid = (string)args["entryguid"];
            string savemode = "immediate";
            if(args.ContainsKey("savemode"))
                savemode = (string)args["savemode"];
            // Same savemode rule as OnFileDeleted.
            _keychainList.SelectedKeychainInfo.OnAttachmentDeleted(entryguid, savemode != "suspend");
            return _CreateSuccessResult();
        }
        public JObject SetWeblogEnabled(JObject args)
        {
            // The flag is applied to logging directly; Init later reads the IsWeblogEnabled
            // setting on startup.
            bool enable = (bool)args["enable"];
            AppBase.AppBase.Singleton.Logging.IsWebLogEnabled = enable;
            return _CreateSuccessResult();
        }
        public JObject SetLogLevel(JObject args)
        {
            string levelStr = (string)args["level"];
            // The level name is matched ignoring case.
            if(!Enum.TryParse<LogLevel>(levelStr, ignoreCase: true, out var level))
                return _CreateFailedResult("invalid_loglevel", "Invalid log level: " + levelStr + ". Use: DEBUG, INFO, WARN, ERROR, CRITICAL");
            AppBase.AppBase.Singleton.Logging.LogLevel = level;
            return _CreateSuccessResult();
        }
        public JObject GetLogSettings()
        {
            JObject data = new JObject();
            // The level is reported in upper case, matching the names SetLogLevel lists.
            data["level"] = AppBase.AppBase.Singleton.Logging.LogLevel.ToString().ToUpperInvariant();
            data["weblogEnabled"] = AppBase.AppBase.Singleton.Logging.IsWebLogEnabled;
            return _CreateSuccessResult(data);
        }
        /// <summary>
        /// Dev switch: arms ONE forced refresh-token failure on the next token refresh.
        /// </summary>
        public JObject SimulateNextRefreshFailure()
        {
            // Sets a static flag on the OAuth2 base class, so it affects whichever service does
            // the next token refresh.
            OAuth2ServiceBase.SimulateNextRefreshFailure = true;
            AppBase.AppBase.Singleton.Logging.Info(LOGTAG, "SimulateNextRefreshFailure = true (dev switch armed)");
            return _CreateSuccessResult();
        }

        /// <summary>
        /// Dev switch: arms ONE forced transient refresh error on the next token refresh.
        /// </summary>
        public JObject SimulateNextRefreshTransient()
        {
            // Same mechanism as SimulateNextRefreshFailure, with the transient flag.
            OAuth2ServiceBase.SimulateNextRefreshTransient = true;
            AppBase.AppBase.Singleton.Logging.Info(LOGTAG, "SimulateNextRefreshTransient = true (dev switch armed)");
            return _CreateSuccessResult();
        }

        #region UI Callbacks
        void ICloudServiceAuthUI.OpenURL(string url)
        {
            try
            {
                // Process.Start hands the URL to the shell; on a Win32Exception the xdg-open
                // command is tried with the URL quoted.
                Process.Start(url);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Mono on Linux opens no URL by itself
                Process.Start("xdg-open", "\"" + url + "\"");
            }
        }

        async Task<Dictionary<string, string>> ICloudServiceAuthUI.RequestCredentials(string titleResourceId, List<InputField> fields, Func<Dictionary<string, string>, Task<string>> validator)
        {
            // Without supplied credentials a null answer makes the service act as if the dialog
            // was cancelled.
            if (_pendingCredentials == null)
                return null;   // no values supplied — service aborts like a cancelled dialog

            // The service's validator is run on the supplied values; a null return means they are
            // accepted.
            if (validator != null)
            {
                string error = await validator(_pendingCredentials);
                if (error != null)
                {
                    // The error is kept so Connect replaces the connect result with
                    // credentials_failed and this message.
                    _credentialsError = error;
                    return null;
                }
            }

            // The same dictionary Connect built is returned; Connect clears the field afterwards.
            return _pendingCredentials;
        }
        #endregion UI Callbacks

        /// <summary>
        /// Either token may be null, or just disposed by a command that finishes on another thread,
        /// when nothing is running; cancelling then does nothing.
        /// </summary>
        void IKeychainManagerExDLL.Cancel()
        {
            // Each source is cancelled in its own try, so a disposed list or sync source does not
            // stop the connect source from being cancelled.
            try { _cancellationTokenSource?.Cancel(); } catch (ObjectDisposedException) { }
            try { _connectCancellationTokenSource?.Cancel(); } catch (ObjectDisposedException) { }
        }
        void IKeychainManagerExDLL.Init(string[] args)
        {
            int numArgs = args.Length;

            try
            {
                // Allows TLS 1.2 and 1.3 for all HTTP connections of the process.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;

                // don't call multiple times per process session
                if (!_isAppInitialised)
                {
                    // Creates the application singleton from a manifest of product identity,
                    // folder templates and the backup history location, plus the host arguments;
                    // settings, logging and paths used everywhere else come from it.
                    App.CreateAppSingleton(new AppManifest(
                        "SPM26",
                        "Quatetec Password Manager",
                        "KeychainManagerExDLL",
                        "Quatetec Software GmbH",
                        "Quatetec",
                        "Cloud",
                        "{SpecialFolder.ApplicationData}\\{App.BasePublisher}\\{App.ProductID}",
                        "{SpecialFolder.MyDocuments}\\Quatetec Password Manager",
                        @"SOFTWARE\Quatetec\PasswordManager\26\Cloud",
                        "{App.DocumentsPath}\\Backup\\.history"),
                        args);
                    // register OAuth credential selection
                    SpmAppCredentials.Register();
                    // Web logging and the log level are restored from settings, with defaults off
                    // and Warn.
                    AppBase.AppBase.Singleton.Logging.IsWebLogEnabled = AppBase.AppBase.Singleton.Settings.GetBoolValue("IsWeblogEnabled", false);
                    AppBase.AppBase.Singleton.Logging.LogLevel = AppBase.AppBase.Singleton.Settings.GetEnumValue<LogLevel>("LogLevel", LogLevel.Warn);

                    // language passed by the host
                    string spmLanguage = AppBase.AppBase.Singleton.Args.GetStringOption("-SpmLanguage");
                    // The host can pass a language option, which is applied when present.
                    if (spmLanguage != null)
                        AppBase.AppBase.Singleton.SetLanguageID(spmLanguage);
                    // write the sync advice file into the documents folder
                    SyncAdviceFile.Ensure(AppBase.AppBase.Singleton.MyDocumentsPath);
                    // clean up snapshots a previous session left behind
                    KeychainBackupJournal.CleanupStaleSnapshots(TimeSpan.FromDays(1));

                    // avoid multiple init calls
                    _isAppInitialised = true;
                }

                // Version and environment are logged on every Init, even when the one-time block
                // is skipped.
                string assemblyFileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                AppBase.AppBase.Singleton.Logging.ForceInfo("Init " + AppBase.AppBase.Singleton.AssemblyName?.ToString() + " fileversion: " + assemblyFileVersion);
                AppBase.AppBase.Singleton.Logging.ForceInfo("Assembly Location: " + AppBase.AppBase.Singleton.AssemblyDirectory);
                AppBase.AppBase.Singleton.Logging.ForceInfo("Registry Path: " + AppBase.AppBase.Singleton.Manifest.AppRegistryPath);
                AppBase.AppBase.Singleton.Logging.ForceInfo("Device Name: " + AppBase.AppBase.Singleton.DeviceName);
                AppBase.AppBase.Singleton.Logging.ForceInfo("Installation GUID: " + AppBase.AppBase.Singleton.AppInstallationGUID);

                // The check-ntp argument shows the NTP check result in a message box.
                if (Array.IndexOf(args, "check-ntp") >= 0)
                    MessageBox.Show(NTPServerRequest.CheckAllServers(), "NTP Check");

                // resyncing ntp here causes timeouts of the dll and therfore of pluginhost
                NTPServerRequest.Get(); // async and cached also for outdated cache

                // The keychain list is rebuilt on each Init.
                _ReInit();
            }
            catch (Exception ex)
            {
                // Any Init failure is shown in a message box, written to the console and logged as
                // critical; the exception is not rethrown to the host.
                MessageBox.Show(ex.Message, "Could not create singleton");
                Console.WriteLine("Manifest Exception {0}", ex.Message);
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, ex, "Could not create singleton", LogLevel.Critical);
            }
        }

        nint IKeychainManagerExDLL.Execute(nint command, nint args)
        {
            JObject jresult = null;

            string scommand = "undefined";
            string sargs = null;
            string sargsLog = null;
            try
            {
                // Both pointers are read as UTF-16 strings.
                scommand = Marshal.PtrToStringUni(command);
                sargs = Marshal.PtrToStringUni(args);
                // connect arguments may carry credentials - never write them to the log
                sargsLog = scommand == "connectCloud" ? "<redacted>" : sargs;
                AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "Execute Command " + scommand + ", args: " + sargsLog);
                // Empty arguments become null; handlers that index args directly then throw, and
                // the catch below returns uncaught_exception.
                var jargs_orNull = string.IsNullOrEmpty(sargs) ? null : JObject.Parse(sargs);
                AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "Execute Args parsed");
                // Each command name maps to exactly one handler; names are case-sensitive.
                switch (scommand)
                {
                    case "getCloudState":       jresult = GetCloudState();                              break;
                    case "connectCloud":        jresult = Connect(jargs_orNull);                        break;
                    case "disconnectCloud":     jresult = Disconnect();                                 break;
                    case "getList":             jresult = GetList(jargs_orNull);                        break;
                    case "selectKeychain":      jresult = SelectKeychain(jargs_orNull);                 break;
                    case "refreshCloud":        jresult = RefreshCloud();                               break;
                    case "syncHeader":          jresult = SyncHeader();                                 break;
                    case "syncEntries":         jresult = SyncEntries();                                break;
                    case "syncAttachments":     jresult = SyncAttachments(jargs_orNull);                break;
                    case "deleteKeychain":      jresult = DeleteKeychain(jargs_orNull);                 break;
                    case "detachLocalKeychain": jresult = DetachLocalKeychain(jargs_orNull);            break;
                    case "onFileSaved":         jresult = OnFileSaved(jargs_orNull);                    break;
                    case "onHeaderSaved":       jresult = OnHeaderSaved(jargs_orNull);                  break;
                    case "onEntrySaved":        jresult = OnEntrySaved(jargs_orNull);                   break;
                    case "onAttachmentSaved":   jresult = OnAttachmentSaved(jargs_orNull);              break;
                    case "onFileDeleted":       jresult = OnFileDeleted(jargs_orNull);                  break;
                    case "onEntryDeleted":      jresult = OnEntryDeleted(jargs_orNull);                 break;
                    case "onAttachmentDeleted": jresult = OnAttachmentDeleted(jargs_orNull);            break;
                    case "setBackupSettings":   jresult = SetBackupSettings(jargs_orNull);              break;
                    case "getBackupSettings":   jresult = GetBackupSettings();                          break;
                    case "getBackupHistory":    jresult = GetBackupHistory(jargs_orNull);               break;
                    case "getBackupStats":      jresult = GetBackupStats(jargs_orNull);                 break;
                    case "getBackupVersion":    jresult = GetBackupVersion(jargs_orNull);               break;
                    case "buildBackupSnapshot":     jresult = BuildBackupSnapshot(jargs_orNull);            break;
                    case "deleteBackupSnapshot":    jresult = DeleteBackupSnapshot(jargs_orNull);           break;
                    case "cleanupBackupSnapshots":  jresult = CleanupBackupSnapshots();                     break;
                    case "importLegacyBackups":     jresult = ImportLegacyBackups(jargs_orNull);            break;
                    case "restoreBackupHeader":     jresult = RestoreBackupHeader(jargs_orNull);            break;
                    case "restoreBackupKeychain":   jresult = RestoreBackupKeychain(jargs_orNull);          break;
                    case "recordBackupRestore":     jresult = RecordBackupRestore(jargs_orNull);            break;
                    case "pruneBackupHistory":      jresult = PruneBackupHistory(jargs_orNull);             break;
                    case "purgeBackupHeaderVersions": jresult = PurgeBackupHeaderVersions(jargs_orNull);    break;
                    case "deleteBackupHistory":     jresult = DeleteBackupHistory();                        break;
                    case "setWeblogEnabled":    jresult = SetWeblogEnabled(jargs_orNull);               break;
                    case "setLogLevel":         jresult = SetLogLevel(jargs_orNull);                    break;
                    case "getLogSettings":      jresult = GetLogSettings();                             break;
                    case "simulateNextRefreshFailure":  jresult = SimulateNextRefreshFailure();         break;
                    case "simulateNextRefreshTransient": jresult = SimulateNextRefreshTransient();       break;
                    // Unknown names return invalid_command instead of throwing.
                    default:                    jresult = _CreateFailedResult("invalid_command", "Invalid Command"); break;
                }
            }
            catch(Exception ex)
            {
                // The redacted argument text is used here too, so connect credentials stay out of
                // the exception log.
                string sArgsSafe = sargsLog ?? "<null>";
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, ex, "Command " + scommand + " Args " + sArgsSafe, LogLevel.Critical);
                // The full exception text, including the stack trace, is returned in the message.
                jresult = _CreateFailedResult("uncaught_exception", ex.ToString());
            }
            // The host has no shutdown call, so settings a command changed are written here
            // (portable settings are kept in memory until flushed).
            AppBase.AppBase.Singleton.FlushSettings();

            // Guards against a handler that returned null.
            if(jresult == null)
                jresult = _CreateFailedResult("internal_error", "Command returned no result");

            // The full result is logged before it is returned.
            string result = jresult.ToString();
            AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "Call " + scommand + " completed, result: " + result);
            // The result is returned as a newly allocated BSTR that this side does not free.
            return Marshal.StringToBSTR(result);
        }

        private JObject _CheckInfoLastResults(KeychainInfoEx info)
        {
            // No keychain means no recorded error.
            if(info == null)
                return null;

            // A cancelled last action takes priority over any error.
            if(info.LastActionCancelled)
                return _CreateCancelledResult();

            // The error is classified in order and the first match wins: rejected refresh token
            // and unreachable cloud become success, the last two with a warning set; a generation
            // conflict becomes generation_conflict; anything else is internal_error. An aggregate
            // holding both an HttpRequestException and a conflict is thus treated as a warning.
            if(info.LastActionError != null)
            {
                // refresh token was rejected during a sync: the sync itself has succeeded, the UI shows the reconnect
                // request via GetCloudState.
                if (_ContainsException<RefreshTokenFailedException>(info.LastActionError))
                {
                    AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "info.LastActionError ist RefreshTokenFailedException — wird als warning behandelt");
                    return null;
                }
                // cloud service not reachable: surface a warning and continue with the local state.
                if (_ContainsException<CloudUnavailableException>(info.LastActionError))
                {
                    AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "info.LastActionError ist CloudUnavailableException — wird als warning behandelt");
                    info.CloudFileManager?.SetWarning("cloud_unreachable");
                    return null;
                }
                // connectivity failures of the HTTP client that were not classified as CloudUnavailableException
                if (_ContainsException<HttpRequestException>(info.LastActionError) || _ContainsException<IOException>(info.LastActionError))
                {
                    AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "info.LastActionError is an unclassified HttpRequestException/IOException - treated as cloud_unreachable warning: " + info.LastActionError.Message);
                    // The warning code for unclassified connection errors comes from
                    // CloudFileManager.
                    info.CloudFileManager?.SetWarning(CloudFileManager.ClassifyCloudUnreachable());
                    return null;
                }
                // distinct code from internal_error so UI/automation can tell logical conflicts from real errors
                if (_ContainsException<KeychainGenerationConflictException>(info.LastActionError))
                {
                    AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "info.LastActionError ist KeychainGenerationConflictException — als generation_conflict gemeldet");
                    return _CreateFailedResult("generation_conflict", LocalizedStrings.WarningMessage("generation_conflict") ?? info.LastActionError.Message);
                }
                // The message of the outermost exception is returned.
                return _CreateFailedResult("internal_error", info.LastActionError.Message);
            }
            return null;
        }

        private static bool _ContainsException<T>(Exception ex) where T : Exception
        {
            // Searches the exception, its inner chain and the inner exceptions of aggregates.
            return _FindException<T>(ex) != null;
        }

        private static T _FindException<T>(Exception ex) where T : Exception
        {
            // Follows InnerException links. For an aggregate, each inner exception is searched
            // depth first and null is returned if none matches: searching an IOException in an
            // aggregate of an HttpRequestException whose inner is an IOException finds that
            // IOException.
            while (ex != null)
            {
                if (ex is T typed)
                    return typed;
                if (ex is AggregateException aggregate)
                {
                    foreach (Exception inner in aggregate.InnerExceptions)
                    {
                        T found = _FindException<T>(inner);
                        if (found != null)
                            return found;
                    }
                    return null;
                }
                ex = ex.InnerException;
            }
            return null;
        }

        private JObject _CreateKeychainInfoObject(KeychainInfo info)
        {
            JObject result = new JObject();
            result.Add(new JProperty("name", info.Name));
            // Keychains that exist only remotely get an empty path.
            result.Add(new JProperty("path", info.BasicSyncState == BasicSyncState.RemoteOnly ? "" : info.FilePath));
            // type is new or old, from the encryption format flag.
            result.Add(new JProperty("type", new JValue(info.UseNewEncryptionFormat ? "new" : "old")));
            result.Add(new JProperty("syncstate", info.BasicSyncState.ToString()));
            result.Add(new JProperty("location", info.Location.ToString()));
            // The web URL comes from the list.
            result.Add(new JProperty("url", _keychainList.GetWebURL(info)));
            return result;
        }
        private void _ReInit()
        {
            // The previous list is disposed before a new one replaces it.
            if(_keychainList != null)
                _keychainList.Dispose();
            _keychainList = new KeychainListWindows();
        }

        private JObject _CreateCancelledResult()
        {
            return _CreateFailedResult(CODE_CANCEL, "Cancelled by user");
        }
        private bool _IsFailedResult(JObject jr)
        {
            // Anything other than success counts as failed, including a warning status, so
            // _ApplyWarnings should only run after this check is no longer needed.
            return jr["status"].ToString() != STATUS_SUCCESS;
        }
        private bool _IsSuccessResult(JObject jr)
        {
            return jr["status"].ToString() == STATUS_SUCCESS;
        }
        private JObject _CreateFailedResult(string code = null, string message = null)
        {
            // Empty codes and messages are replaced by error and Failed.
            if(string.IsNullOrEmpty(code)) code = "error";
            if(string.IsNullOrEmpty(message)) message = "Failed";
            return new JObject
            {
                { "status", STATUS_FAILED },
                { "code", code },
                { "message", message }
            };
        }
        private JObject _CreateSuccessResult(JObject data = null)
        {
            // code repeats success; data is sent as JSON null when not given.
            return new JObject
            {
                { "status", STATUS_SUCCESS },
                { "code", STATUS_SUCCESS },
                { "data", data }
            };
        }

        // Modifies a success result into a warning result if a warning is set in _keychainList or its SelectedKeychainInfo.
        // DLL-level warnings take priority over keychain-level ones.
        // Does nothing if the result is not a success result.
        private JObject _ApplyWarnings(JObject result)
        {
            if (_IsSuccessResult(result))
            {
                // The list's warning is checked first, then the selected keychain's.
                string warning = _keychainList?.CheckWarning(true) ?? _keychainList?.SelectedKeychainInfo?.CheckWarning(true);
                if (warning != null)
                {
                    result["status"] = STATUS_WARNING;
                    // The warning is split at its first dot into code and subcode, like the
                    // reconnect reason in GetCloudState.
                    int codedot = warning.IndexOf('.');
                    result["code"] = codedot < 0 ? warning : warning.Substring(0, codedot);
                    if (codedot >= 0)
                        result["subcode"] = warning.Substring(codedot + 1);
                    result["message"] = LocalizedStrings.WarningMessage(warning) ?? warning;
                }
            }
            return result;
        }

        private JObject _CheckKeychainInfo(KeychainInfo info = null)
        {
            // isSelected tells whether the selection was checked, which chooses between
            // no_keychain_selected and no_keychain.
            bool isSelected = (info == null);
            if(info == null)
                info = _keychainList.SelectedKeychainInfo;
                
            if(info == null)
            {
                if(isSelected)
                    return _CreateFailedResult("no_keychain_selected", "No Keychain was selected");
                return _CreateFailedResult("no_keychain", "No Keychain given");
            }
            // Only the extended keychain type is supported by the commands.
            if(!(info is KeychainInfoEx))
                return _CreateFailedResult("invalid_keychain_selected", "This is no new encryption keyhchain");

            return null;
        }
        private JObject _DoSimpleInfoTask(Func<Task> taskFactory)
        {
            // Works on the selected keychain, whatever task the factory runs.
            KeychainInfoEx info = _keychainList.SelectedKeychainInfo;
            if(info == null)
                return _CreateFailedResult("no_keychain_selected", "No Keychain was selected");
            // Needs a cloud file manager; without one the caller is told to refresh or sync the
            // header first.
            if(info.CloudFileManager == null)
                return _CreateFailedResult("cloud_not_initialized", "You need to Refresh or sync header before using sync");

            // The shared token source lets Cancel stop the task; a second command started
            // meanwhile would overwrite the field.
            _cancellationTokenSource = new CancellationTokenSource();
            info.CancellationToken = _cancellationTokenSource.Token;
            try
            {
                // Wait wraps task exceptions in an AggregateException; only those thrown after
                // cancellation are turned into a cancelled result, others reach Execute's catch.
                taskFactory().Wait();
                JObject checkerrorresult = _CheckInfoLastResults(info);
                if(checkerrorresult != null)
                    return checkerrorresult;
            }
            catch(AggregateException) when (_cancellationTokenSource.IsCancellationRequested)
            {
                // the cloud layer stops a cancelled run by throwing
                return _CreateCancelledResult();
            }
            finally
            {
                // The source is disposed and cleared on every exit.
                if(_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
            // Success carries no data.
            return _CreateSuccessResult();
        }
        private JObject _DoSyncTask(KeychainInfoEx infoEx, Func<Task<bool>> taskFactory)
        {
            // Same precondition as _DoSimpleInfoTask.
            if(infoEx.CloudFileManager == null)
                return _CreateFailedResult("cloud_not_initialized", "You need to Refresh or sync header before using sync");

            _cancellationTokenSource = new CancellationTokenSource();
            infoEx.CancellationToken = _cancellationTokenSource.Token;
            try
            {
                // Blocks on the result; the boolean reports whether local items were changed.
                bool haveLocalItemsBeenChanged = taskFactory().Result;
                JObject checkerrorresult = _CheckInfoLastResults(infoEx);
                if(checkerrorresult != null)
                    return checkerrorresult;                    
                JObject jresult = new JObject();
                jresult.Add("haveLocalItemsBeenChanged", haveLocalItemsBeenChanged);
                return _CreateSuccessResult(jresult);
            }
            catch(AggregateException) when (_cancellationTokenSource.IsCancellationRequested)
            {
                // Same cancellation handling as _DoSimpleInfoTask.
                return _CreateCancelledResult();
            }
            finally
            {
                // The source is disposed and cleared on every exit.
                if(_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }
        private static bool _FolderHasMultipleHeaderFiles(string path)
        {
            // A missing folder counts as no duplicate headers.
            if(!Directory.Exists(path))
                return false;
            // More than one file matching the header pattern counts as multiple.
            return Directory.EnumerateFiles(path, FileKeychainStorage.HeaderSearchPattern()).Count() > 1;
        }
        /// <summary>
        /// Set only while _ConnectCloudAsync runs; Cancel reads it from another call.
        /// </summary>
        private CancellationTokenSource _connectCancellationTokenSource;
        private const string LOGTAG = "DLL";
        private const string BASE_REGISTRY_PATH = "SOFTWARE\\Quatetec\\PasswordManager\\26";
        public const string ServiceNameFileExport = "FILEEXPORT";

        /// <summary>
        /// Replaced by _ReInit on Init, connect and disconnect; its selected keychain is the one
        /// most commands act on.
        /// </summary>
        private KeychainListWindows _keychainList;
        /// <summary>
        /// Shared by GetList, _DoSimpleInfoTask and _DoSyncTask; null when nothing is running.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Set only at the end of Init's one-time block, so an exception before that leaves it
        /// false and a later Init retries the block.
        /// </summary>
        private bool _isAppInitialised = false;
        
        /// <summary>
        /// Status values sent to the host; a cancel is a failed status with this code.
        /// </summary>
        public const string STATUS_SUCCESS = "success";
        public const string STATUS_FAILED = "failed";
        /// <summary>
        /// Successful result with an advisory notice attached (e.g. cloud temporarily unreachable). STATUS_SUCCESS stays the success indicator.
        /// </summary>
        public const string STATUS_WARNING = "warning";
        /// <summary>
        /// Code used together with the failed status for cancelled actions.
        /// </summary>
        public const string CODE_CANCEL = "cancelled";
    }
}
