using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quatetec.AppBase;
using Quatetec.Cloud;
using Quatetec.Encryption;
using Quatetec.Util;

namespace Quatetec
{
  /// <summary>
  /// The per-keychain backup journal: an append-only event log (JSONL) that records -
  /// independent of the clouds - when entries were saved or deleted, where the backup came from
  /// (baseline / local backup / cloud restore) and a version file per save. The file version
  /// archive is not a mirror: a deletion would otherwise destroy entries and history.
  /// Thread-safe, all I/O goes through here.
  /// </summary>
  public sealed class KeychainBackupJournal : IFileVersionSink
  {
    public const string LOGTAG = "Backup";

    public const string WindowsSharedBackupPathTemplate = @"{App.DocumentsPath}\Backup\.history";

    /// <summary>Reserved version/marker folders in a keychain's history folder.</summary>
    public const string HEADER_FOLDER = "_header";
    public const string ATTACHMENTS_FOLDER = "_attachments";
    public const string DELETED_FOLDER = "_deleted";
    public const string RESTORES_FOLDER = "_restores";

    public const string JOURNAL_FILE = "journal.jsonl";
    public const string NAME_FILE = "name.txt";

    /// <summary>Temp-folder subfolder holding materialized snapshots for the inspection mode.</summary>
    public const string SNAPSHOTS_TEMP_FOLDER = "Quatetec.SPM.Snapshots";

    public const string RESTORE_EXTENSION = "restore";
    public const string TOMBSTONE_EXTENSION = "deleted";

    /// <summary>Sortable, filename-safe UTC timestamp with millisecond precision: 20260701T081523.123Z.</summary>
    public const string TIMESTAMP_FORMAT = "yyyyMMdd'T'HHmmss.fff'Z'";

    public const string KIND_ENTRY_SAVED = "entry.saved";
    public const string KIND_ENTRY_DELETED = "entry.deleted";
    public const string KIND_ATTACHMENT_SAVED = "attachment.saved";
    public const string KIND_ATTACHMENT_DELETED = "attachment.deleted";
    public const string KIND_HEADER_SAVED = "header.saved";
    public const string KIND_RESTORE_ENTRY = "restore.entry";
    public const string KIND_RESTORE_KEYCHAIN = "restore.keychain";
    public const string KIND_KEYCHAIN_DELETED = "keychain.deleted";

    /// <summary>
    /// Lines are read into a JObject without date parsing. "t" stays a string and is parsed
    /// explicitly with RoundtripKind.
    /// </summary>
    static readonly JsonSerializerSettings s_journalJsonSettings = new JsonSerializerSettings
    {
      // Timestamps stay raw strings: keys and user data are free text (decrypted or cross-device
      // synced) and must never be rewritten by Newtonsoft's DateTime recognition.
      DateParseHandling = DateParseHandling.None
    };

    /// <summary>
    /// Bounds how long one journal operation waits for another process before going on unlocked.
    /// </summary>
    static readonly TimeSpan MUTEX_TIMEOUT = TimeSpan.FromSeconds(15);

    readonly string _root;
    readonly string _keychainName;
    readonly string _headerPath;

    /// <summary>Generation fingerprint, resolved lazily (the keychain's first save creates its header).</summary>
    string _fingerprint;
    string _folder;

    /// <summary>Cached journal index and the newest event per target.</summary>
    List<BackupEvent> _events;
    int _loadErrors;
    Dictionary<string, BackupEvent> _latestEntryEvent;
    Dictionary<string, BackupEvent> _latestAttachmentEvent;
    BackupEvent _latestHeaderEvent;
    DateTime _loadedAtUtc;

    // When a keychain library is shared between the devices on one storage (a network share),
    // two processes can append to the same per-generation journal at the same time. A
    // cross-process mutex per generation folder makes the read/append/capture windows atomic;
    // the in-process lock (_lock) is still taken first - it covers the cached index and all
    // folder-level operations (rename, delete, prune).
    const string MUTEX_PREFIX = @"Local\Quatetec.SPM.BackupJournal.";

    /// <summary>
    /// Guards the cached index, fingerprint and mutex fields. Reentrant on one thread, which the
    /// nested Record* calls rely on.
    /// </summary>
    readonly object _lock = new object();
    Mutex _mutex;
    string _mutexKey;

    /// <summary>
    /// Takes the in-process lock and the cross-process lock (if any). A process must hold both
    /// before updating the cached index with Append or before a restore reads the journal -
    /// another process may have written in between. Release in reverse order (Dispose).
    /// </summary>
    JournalScope _Enter()
    {
      // Lock order is always _lock first, then the mutex. JournalScope.Dispose releases them in
      // reverse order.
      Monitor.Enter(_lock);
      Mutex taken = null;
      try
      {
        Mutex mutex = _GetMutexLocked();
        if (mutex != null)
        {
          try
          {
            // After the timeout the work goes on without the cross-process lock, so the history is
            // still recorded. A warning is logged and the scope holds no mutex to release.
            if (mutex.WaitOne(MUTEX_TIMEOUT))
              taken = mutex;
            else
              AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, _keychainName + ": history mutex not acquired within " + MUTEX_TIMEOUT.TotalSeconds + " s - continuing without");
          }
          catch (AbandonedMutexException)
          {
            // A previous owner died without releasing - the lock is ours all the same.
            taken = mutex;
          }
        }
      }
      catch (Exception x)
      {
        // No mutex name (rare) or no mutex at all: close the gap rather than fail.
        _Warn("history mutex", x);
      }
      return new JournalScope(this, taken);
    }

    /// <summary>
    /// The cross-process mutex for the current generation folder. The mutex name follows the
    /// generation fingerprint (folder name), so a save that coincides with another device's
    /// header re-key is serialized under whichever generation is live when it lands. Null
    /// off-Windows or while there is no header/folder yet. Call under _lock.
    /// </summary>
    Mutex _GetMutexLocked()
    {
      if (!AppBase.AppBase.IsWindows)
        return null;
      string folder = _ResolveFolderLocked();
      if (folder == null)
        return null;
      string key = Path.GetFileName(folder);
      // One mutex is kept per instance. It is replaced only when the generation folder name
      // changes, for example after InvalidateGeneration followed by a re-key.
      if (_mutex != null && _mutexKey == key)
        return _mutex;
      if (_mutex != null)
      {
        try { _mutex.Dispose(); } catch (Exception) { }
      }
      _mutexKey = key;
      // The mutex is not initially owned; ownership comes only from WaitOne in _Enter. The name
      // has the "Local\" prefix, so it is shared only within one session.
      _mutex = new Mutex(false, MUTEX_PREFIX + key);
      return _mutex;
    }

    /// <summary>Journal length and write time on disk as last seen - used to pick up lines written by another process. Call under both locks.</summary>
    long _knownJournalLength = -1;
    DateTime _knownJournalWriteUtc = DateTime.MinValue;

    /// <summary>True if the journal file changed on disk since this process last saw it - another process appended (or rewrote) it.</summary>
    bool _JournalChangedOnDisk()
    {
      string path = JournalPath;
      if (path == null)
        return false;
      var info = new FileInfo(path);
      long length = info.Exists ? info.Length : -1;
      DateTime write = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
      // An absent file has length -1, the same as the initial known state. A missing journal
      // therefore never counts as changed before the first load.
      return length != _knownJournalLength || write != _knownJournalWriteUtc;
    }

    /// <summary>Records the journal file's current length and write time (after an own write or an index load). Call under both locks.</summary>
    void _RememberJournalState()
    {
      string path = JournalPath;
      var info = path != null ? new FileInfo(path) : null;
      _knownJournalLength = info != null && info.Exists ? info.Length : -1;
      _knownJournalWriteUtc = info != null && info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
    }

    /// <param name="backupRoot">The backup root (WindowsSharedBackupPathTemplate expanded).</param>
    /// <param name="keychainName">Live keychain name (display; renames are followed automatically).</param>
    /// <param name="headerPath">Path to this keychain's header (<name>.spm) - its GUID keys the generation.</param>
    public KeychainBackupJournal(string backupRoot, string keychainName, string headerPath)
    {
      if (string.IsNullOrEmpty(backupRoot)) throw new ArgumentNullException("backupRoot");
      if (string.IsNullOrEmpty(keychainName)) throw new ArgumentNullException("keychainName");
      if (string.IsNullOrEmpty(headerPath)) throw new ArgumentNullException("headerPath");

      _root = backupRoot;
      _keychainName = keychainName;
      _headerPath = headerPath;
    }

    /// <summary>
    /// Opens an existing history folder directly (no live header): the folder name is the
    /// fingerprint, the display name comes from name.txt (the fingerprint if unreadable).
    /// </summary>
    KeychainBackupJournal(string historyFolder)
    {
      _folder = historyFolder;
      _root = Path.GetDirectoryName(historyFolder);
      _fingerprint = Path.GetFileName(historyFolder);
      // The fingerprint and folder are already set here, so _ResolveFingerprintLocked returns
      // early and this header path is never opened.
      _headerPath = Path.Combine(historyFolder, "_none_.spm");
      string namePath = Path.Combine(historyFolder, NAME_FILE);
      string recorded = null;
      try
      {
        if (File.Exists(namePath))
          recorded = File.ReadAllText(namePath).Trim();
      }
      catch (Exception) { }
      // An empty or unreadable name.txt falls back to the folder name. The instance always has a
      // non-empty display name.
      _keychainName = string.IsNullOrEmpty(recorded) ? _fingerprint : recorded;
    }

    /// <summary>The backup root this journal belongs to.</summary>
    public string BackupRoot { get { return _root; } }

    /// <summary>The live keychain name (display; renames are followed automatically).</summary>
    public string KeychainName { get { return _keychainName; } }

    /// <summary>The GUID-based generation fingerprint (resolved once the header exists), null before.</summary>
    public string Fingerprint { get { lock (_lock) return _ResolveFingerprintLocked(); } }

    /// <summary>The generation folder (root\fingerprint), null before the fingerprint is known.</summary>
    public string Folder { get { lock (_lock) return _ResolveFolderLocked(); } }

    public bool Exists
    {
      get
      {
        string folder = Folder;
        return folder != null && Directory.Exists(folder);
      }
    }

    public string JournalPath
    {
      get
      {
        string folder = Folder;
        return folder != null ? Path.Combine(folder, JOURNAL_FILE) : null;
      }
    }

    /// <summary>
    /// Resolves the generation fingerprint from the header file.
    /// Null while the header does not exist yet (first save still pending).
    /// </summary>
    string _ResolveFingerprintLocked()
    {
      // The fingerprint is cached once it is found. Only InvalidateGeneration clears it.
      if (_fingerprint != null)
        return _fingerprint;
      try
      {
        if (!File.Exists(_headerPath))
          return null;
        using (FileStream stream = File.OpenRead(_headerPath))
          _fingerprint = Keychain.GetGenerationFingerprint(stream);
      }
      catch (Exception x)
      {
        _Warn("resolve fingerprint", x);
        return null;
      }
      // The folder is set together with the fingerprint, so a non-null fingerprint always has a
      // folder.
      if (_fingerprint != null)
        _folder = Path.Combine(_root, _fingerprint);
      return _fingerprint;
    }

    string _ResolveFolderLocked()
    {
      _ResolveFingerprintLocked();
      return _folder;
    }

    /// <summary>
    /// The keychain name recorded in name.txt, null if unreadable.
    /// </summary>
    public string RecordedDisplayName
    {
      get
      {
        try
        {
          string folder = Folder;
          if (folder == null)
            return null;
          string path = Path.Combine(folder, NAME_FILE);
          return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception x)
        {
          _Warn("read name.txt", x);
          return null;
        }
      }
    }

    /// <summary>
    /// True if this journal's folder is a copy of ANOTHER keychain: a folder whose name.txt
    /// records a different, still existing keychain belongs to that keychain. Recording would
    /// mix the event streams. If the recorded keychain no longer exists, the folder is taken
    /// over and the name is updated.
    /// </summary>
    public bool IsCopyOfAnotherKeychain(Func<string, bool> keychainExists)
    {
      string recorded = RecordedDisplayName;
      // A missing name.txt, or one naming this keychain (ignoring case), means the folder belongs
      // to us.
      if (string.IsNullOrEmpty(recorded) || string.Equals(recorded, _keychainName, StringComparison.OrdinalIgnoreCase))
        return false;
      if (keychainExists != null && keychainExists(recorded))
      {
        AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, _keychainName + ": history folder belongs to '" + recorded + "' (same generation - a copy); not recording for this keychain");
        return true;
      }
      // The recorded keychain is gone, so the folder is taken over and name.txt is rewritten to
      // the live name.
      SetDisplayName(_keychainName);
      return false;
    }

    /// <summary>
    /// Updates name.txt in place - the GUID folder cannot be renamed without orphaning it.
    /// </summary>
    public bool SetDisplayName(string newName)
    {
      if (string.IsNullOrEmpty(newName))
        return false;
      try
      {
        using (_Enter())
        {
          string folder = _ResolveFolderLocked();
          if (folder == null || !Directory.Exists(folder))
            return false;
          // The trailing newline is harmless, because every reader trims the text.
          File.WriteAllText(Path.Combine(folder, NAME_FILE), newName + "\n", new UTF8Encoding(false));
          AppBase.AppBase.Singleton.Logging.Info(LOGTAG, _keychainName + ": history renamed to '" + newName + "'");
          return true;
        }
      }
      catch (Exception x)
      {
        _Warn("SetDisplayName", x);
        return false;
      }
    }

    /// <summary>
    /// Forces re-resolution of the generation fingerprint (call after a header re-save: login
    /// migration or SetPassword re-key - both change the generation).
    /// </summary>
    public void InvalidateGeneration()
    {
      lock (_lock)
      {
        // The mutex is left in place here. _GetMutexLocked notices the new folder name on the next
        // _Enter and switches to the new mutex.
        _fingerprint = null;
        _folder = null;
        _events = null;
        _latestEntryEvent = null;
        _latestAttachmentEvent = null;
        _latestHeaderEvent = null;
      }
    }

    /// <summary>
    /// Throws when no header exists yet. Callers inside Record* catch the exception and report
    /// false instead.
    /// </summary>
    void _EnsureFolderLocked()
    {
      string folder = _ResolveFolderLocked();
      if (folder == null)
        throw new InvalidOperationException("backup folder unresolved (no readable header at " + _headerPath + ")");
      if (!Directory.Exists(folder))
      {
        // name.txt is written only when the folder is first created. Later renames go through
        // SetDisplayName.
        Directory.CreateDirectory(folder);
        // Best effort: the display name of the history.
        try { File.WriteAllText(Path.Combine(folder, NAME_FILE), _keychainName + "\n", new UTF8Encoding(false)); }
        catch (Exception x) { _Warn("write name.txt", x); }
      }
    }

    #region Capture

    /// <summary>
    /// Records a saved entry file (Keychain SaveComplete / AutoSaveComplete / mirrored cloud write).
    /// Skips the version if the newest not-deleted event for the entry has the same content hash
    /// or the file is byte-identical to the newest version.
    /// </summary>
    /// <remarks>
    /// <paramref name="at"/> pins the event to a given time instead of "now" - a restore that
    /// copies a version back can keep the version's original position on the timeline.
    /// </remarks>
    public bool RecordEntrySaved(string guid, string sourcePath, BackupOrigin origin, string contentHash, long lastModified, DateTime? at = null)
    {
      try
      {
        using (_Enter())
        {
          _EnsureLoaded();
          // Hash dedupe applies only when the caller supplies a hash and the newest event is a
          // live save. After a tombstone, the same content is recorded again.
          if (contentHash != null && _latestEntryEvent.TryGetValue(guid, out BackupEvent latest) &&
              !latest.IsTombstone && latest.ContentHash == contentHash)
            return false;
          // The entry guid is both the map key and the version subfolder.
          return _CaptureFile(KIND_ENTRY_SAVED, guid, guid, sourcePath, "spe", origin, contentHash, lastModified, null, _latestEntryEvent, at) != null;
        }
      }
      catch (Exception x)
      {
        _Warn("RecordEntrySaved " + guid, x);
        return false;
      }
    }

    /// <summary>
    /// Records a deleted entry file. If the file still exists the latest state is captured
    /// first, so the tombstone follows the newest version.
    /// </summary>
    public bool RecordEntryDeleted(string guid, string sourcePathIfExists, BackupOrigin origin, DateTime? at = null)
    {
      try
      {
        using (_Enter())
        {
          _EnsureLoaded();
          if (sourcePathIfExists != null && File.Exists(sourcePathIfExists))
            _CaptureFile(KIND_ENTRY_SAVED, guid, guid, sourcePathIfExists, "spe", origin, null, 0, null, _latestEntryEvent, at);
          // A second delete of an already deleted entry adds no second tombstone. The capture just
          // above can still record a final version first.
          if (_latestEntryEvent.TryGetValue(guid, out BackupEvent latest) && latest.IsTombstone)
            return false;
          return _CaptureTombstone(KIND_ENTRY_DELETED, guid, guid, origin, _latestEntryEvent, at) != null;
        }
      }
      catch (Exception x)
      {
        _Warn("RecordEntryDeleted " + guid, x);
        return false;
      }
    }

    public bool RecordHeaderSaved(string sourcePath, BackupOrigin origin, HeaderChangeReason reason, DateTime? at = null)
    {
      try
      {
        using (_Enter())
        {
          _EnsureLoaded();
          // The header cache is a single field, so a one-element map under HEADER_FOLDER adapts it
          // to _CaptureFile. The key matches the guid-null fallback there.
          var latest = new Dictionary<string, BackupEvent>();
          if (_latestHeaderEvent != null)
            latest[HEADER_FOLDER] = _latestHeaderEvent;
          // A plain save carries no detail. Its file name then has no reason segment, for example
          // 20260701T081523.123Z.local.spm, and other reasons add one.
          BackupEvent e = _CaptureFile(KIND_HEADER_SAVED, null, HEADER_FOLDER, sourcePath, "spm", origin, null, 0, reason == HeaderChangeReason.Saved ? null : reason.ToString(), latest, at);
          // The header field is set only on a real new version. A skipped, byte-identical save
          // keeps the previous event.
          if (e != null)
            _latestHeaderEvent = e;
          return e != null;
        }
      }
      catch (Exception x)
      {
        _Warn("RecordHeaderSaved", x);
        return false;
      }
    }

    /// <summary>
    /// Records an attachment file (GenericEntryAttachment - state.guid names the whole subtree).
    /// </summary>
    public bool RecordAttachmentSaved(string guid, string sourcePath, BackupOrigin origin, DateTime? at = null)
    {
      try
      {
        using (_Enter())
        {
          _EnsureLoaded();
          return _CaptureFile(KIND_ATTACHMENT_SAVED, guid, Path.Combine(ATTACHMENTS_FOLDER, guid), sourcePath, "bin", origin, null, 0, null, _latestAttachmentEvent, at) != null;
        }
      }
      catch (Exception x)
      {
        _Warn("RecordAttachmentSaved " + guid, x);
        return false;
      }
    }

    /// <summary>
    /// Records deletion of an attachment subtree (the backup keeps it as tombstone). If the
    /// file still exists, the latest state is captured first - see RecordEntryDeleted.
    /// </summary>
    public bool RecordAttachmentDeleted(string guid, string sourcePathIfExists, BackupOrigin origin, DateTime? at = null)
    {
      try
      {
        using (_Enter())
        {
          _EnsureLoaded();
          if (sourcePathIfExists != null && File.Exists(sourcePathIfExists))
            _CaptureFile(KIND_ATTACHMENT_SAVED, guid, Path.Combine(ATTACHMENTS_FOLDER, guid), sourcePathIfExists, "bin", origin, null, 0, null, _latestAttachmentEvent, at);
          if (_latestAttachmentEvent.TryGetValue(guid, out BackupEvent latest) && latest.IsTombstone)
            return false;
          return _CaptureTombstone(KIND_ATTACHMENT_DELETED, guid, Path.Combine(ATTACHMENTS_FOLDER, guid), origin, _latestAttachmentEvent, at) != null;
        }
      }
      catch (Exception x)
      {
        _Warn("RecordAttachmentDeleted " + guid, x);
        return false;
      }
    }

    /// <summary>
    /// Records a restore as a marker file plus event, so the restore is visible in the
    /// keychain's own history.
    /// </summary>
    public void RecordRestore(bool wholeKeychain, string guid, string sourceVersionFile)
    {
      try
      {
        using (_Enter())
        {
          _EnsureLoaded();
          DateTime now = DateTime.UtcNow;
          // Whole-keychain restores go to _restores. Entry restores go to the entry's own folder,
          // beside its versions.
          string subFolder = wholeKeychain || guid == null ? RESTORES_FOLDER : guid;
          _EnsureFolderLocked();
          string dir = Path.Combine(_folder, subFolder);
          Directory.CreateDirectory(dir);
          // Only a whole-keychain marker carries the source in its name. _ParseVersionFile reads
          // it back as Detail only for the _restores layout.
          string name = _UniqueVersionName(dir, now, BackupOrigin.Restore, RESTORE_EXTENSION, wholeKeychain ? sourceVersionFile : null);
          using (File.Create(Path.Combine(dir, name))) { } // Empty marker, the event carries the data.
          var e = new BackupEvent
          {
            Time = now,
            Kind = wholeKeychain ? KIND_RESTORE_KEYCHAIN : KIND_RESTORE_ENTRY,
            Guid = guid,
            Origin = BackupOrigin.Restore,
            VersionFile = subFolder + "/" + name,
            Detail = sourceVersionFile,
            Size = 0
          };
          _Append(e);
        }
      }
      catch (Exception x)
      {
        _Warn("RecordRestore", x);
      }
    }

    /// <summary>
    /// Persisted per-source import markers (.imported-until in the journal folder): the newest
    /// event time already imported from each source root.
    /// </summary>
    public const string IMPORTED_UNTIL_FILE = ".imported-until";

    public DateTime? GetImportedUntil(string source)
    {
      try
      {
        using (_Enter())
        {
          string folder = _ResolveFolderLocked();
          var markers = folder != null ? _ReadImportedUntil(Path.Combine(folder, IMPORTED_UNTIL_FILE)) : null;
          return markers != null && markers.TryGetValue(source, out DateTime t) ? (DateTime?)t : null;
        }
      }
      catch (Exception x)
      {
        _Warn("GetImportedUntil", x);
        return null;
      }
    }

    /// <summary>Advances (never moves back) the marker for one source root.</summary>
    public void SetImportedUntil(string source, DateTime newestImported)
    {
      try
      {
        using (_Enter())
        {
          _EnsureFolderLocked();
          string path = Path.Combine(_folder, IMPORTED_UNTIL_FILE);
          var markers = _ReadImportedUntil(path);
          DateTime utc = newestImported.ToUniversalTime();
          // The marker only moves forward. An older or equal time leaves the file untouched.
          if (markers.TryGetValue(source, out DateTime current) && current >= utc)
            return;
          markers[source] = utc;
          var sb = new StringBuilder();
          foreach (var kv in markers)
            sb.Append(kv.Key).Append('=').Append(kv.Value.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
          File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
      }
      catch (Exception x)
      {
        _Warn("SetImportedUntil", x);
      }
    }

    // Line format "<source>=<iso-utc>", '=' never occurs in a folder path.
    static Dictionary<string, DateTime> _ReadImportedUntil(string path)
    {
      var markers = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
      if (!File.Exists(path))
        return markers;
      foreach (string rawLine in File.ReadAllLines(path))
      {
        int cut = rawLine.IndexOf('=');
        // The cut is taken at the first '='. A line with no key (cut 0), with no '=' or with an
        // unparsable time is ignored.
        if (cut > 0 && DateTime.TryParse(rawLine.Substring(cut + 1).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime t))
          markers[rawLine.Substring(0, cut).Trim()] = t;
      }
      return markers;
    }

    /// <summary>
    /// Imports versions found outside the journal (older backup folders). Items are merged on
    /// the event timeline. Import is append-only: byte-identical versions are never duplicated
    /// and events are neither deleted nor marked, so re-running is a no-op.
    /// </summary>
    /// <returns>Number of imported file versions.</returns>
    /// <param name="items">Older versions from other folders, any order.</param>
    public int ImportVersions(IList<BackupImportItem> items)
    {
      if (items == null || items.Count == 0)
        return 0;
      int imported = 0;
      try
      {
        using (_Enter())
        {
          _EnsureLoaded();
          _EnsureFolderLocked();

          // Imports are merged into a working copy. The cached index changes only through
          // _SetIndexLocked when something was imported.
          var all = new List<BackupEvent>(_events);
          // Items are processed oldest first, so a later item sees earlier imported items as its
          // current state.
          foreach (BackupImportItem item in items.OrderBy(i => i.Time))
          {
            DateTime utc = item.Time.ToUniversalTime();
            // Version file names carry milliseconds: compare to the same resolution, or two
            // imports of the same event would not be recognized as identical.
            utc = new DateTime(utc.Ticks - (utc.Ticks % TimeSpan.TicksPerMillisecond), DateTimeKind.Utc);

            string key = _TimelineKey(item.Kind, item.Guid);
            // A null key skips restore and keychain.deleted items, as well as entry and attachment
            // items without a guid.
            if (key == null)
              continue; // Restore markers and keychain deletions are provenance, not state.

            // State with the live semantics: the newest event at or before the event time; later
            // non-tombstone events up to the knowledge time (KnownAt, else the event time) are
            // kept as candidates for the identity check.
            BackupEvent current = null;
            var strays = new List<BackupEvent>();   // Events strictly after the item, known when it was written.
            bool equalTimeSameKind = false;
            // Items without KnownAt get a knowledge cut equal to their own time, so nothing after
            // them can count as a stray. With KnownAt, later saves up to that instant still count
            // as possible duplicates.
            DateTime knownCutUtc = item.KnownAt.HasValue ? item.KnownAt.Value.ToUniversalTime() : utc;
            foreach (BackupEvent e in all)
            {
              if (_TimelineKey(e.Kind, e.Guid) != key)
                continue;
              if (e.Time > utc)
              {
                // Strictly later - but was it known when the older event was saved? Another
                // device may pack its archive in one snapshot, so earlier events of one run may
                // carry later timestamps (the OS does not guarantee monotonic file times).
                if (e.Time <= knownCutUtc && !e.IsTombstone)
                  strays.Add(e);
                continue;
              }
              // An event for the same target with the same kind at this exact millisecond counts
              // as the item already being in the journal. A re-run then writes nothing for it.
              if (e.Time == utc && e.Kind == item.Kind)
                equalTimeSameKind = true; // The exact event is already known.
              // The ">=" makes the later list position win on equal times. This matches the order
              // in which events were appended.
              if (current == null || e.Time >= current.Time)
                current = e;
            }
            if (!equalTimeSameKind)
            {
              bool ended = item.Kind == KIND_ENTRY_DELETED || item.Kind == KIND_ATTACHMENT_DELETED;
              // The folder layout mirrors capture: _header, _attachments\guid, or the entry guid.
              string subFolder = item.Kind == KIND_HEADER_SAVED ? HEADER_FOLDER : item.Kind == KIND_ATTACHMENT_SAVED || item.Kind == KIND_ATTACHMENT_DELETED ? Path.Combine(ATTACHMENTS_FOLDER, item.Guid) : item.Guid;
              string dir = Path.Combine(_folder, subFolder);
              var imp = new BackupEvent
              {
                Time = utc,
                Kind = item.Kind,
                Guid = item.Kind == KIND_HEADER_SAVED ? null : item.Guid,
                Origin = BackupOrigin.Baseline
              };

              if (ended)
              {
                // A deletion is imported only when it ends a live version. With no earlier state,
                // or when the state is already deleted, a tombstone would end nothing.
                if (current == null || current.IsTombstone) // Nothing to end (missing base or already ended).
                  continue;
                Directory.CreateDirectory(dir);
                string name = _UniqueVersionName(dir, utc, BackupOrigin.Baseline, TOMBSTONE_EXTENSION);
                using (File.Create(Path.Combine(dir, name))) { } // Empty marker, the event carries the data.
                // Stored paths always use '/', so the journal is the same on every platform and
                // ResolveVersionPath maps the separator back.
                imp.VersionFile = subFolder.Replace(Path.DirectorySeparatorChar, '/') + "/" + name;
                imp.Size = 0;
              }
              else
              {
                // Identity: a version already holding this exact byte content is recognized by
                // FILE CONTENT (base vs. source file; size-prefiltered). ContentHash is not a
                // plaintext identity (it also covers metadata/times and differs between archives).
                if (item.SourcePath == null || !File.Exists(item.SourcePath))
                  continue;
                // The base is the state at the item's time. The item is skipped when it holds the
                // same bytes as that version, or as any stray known when it was written.
                string basePath = current != null && !current.IsTombstone ? ResolveVersionPath(current) : null;
                if ((basePath != null && _FilesIdentical(item.SourcePath, basePath)) ||
                    // Or a later version already known when the item was written.
                    strays.Any(e =>
                    {
                      string path = ResolveVersionPath(e);
                      return path != null && _FilesIdentical(item.SourcePath, path);
                    }))
                  continue;
                string extension = item.Kind == KIND_HEADER_SAVED ? "spm" : item.Kind == KIND_ATTACHMENT_SAVED ? "bin" : "spe";
                Directory.CreateDirectory(dir);
                string name = _UniqueVersionName(dir, utc, BackupOrigin.Baseline, extension);
                string dest = Path.Combine(dir, name);
                // overwrite is false here, which is fine because _UniqueVersionName has already
                // picked a free name.
                File.Copy(item.SourcePath, dest, false);
                imp.VersionFile = subFolder.Replace(Path.DirectorySeparatorChar, '/') + "/" + name;
                imp.Size = new FileInfo(dest).Length;
                if (item.Kind == KIND_HEADER_SAVED)
                  imp.Detail = HeaderChangeReason.Saved.ToString(); // Unknown reason.
              }

              all.Add(imp);
              imported++;
            }
          }

          if (imported > 0)
          {
            // Re-sorts by time after the merge. The original index breaks ties, so events with
            // equal times keep their insertion order. _SetIndexLocked then rewrites the whole
            // journal.
            _SetIndexLocked(all.Select((e, i) => new { e, i }).OrderBy(x => x.e.Time).ThenBy(x => x.i).Select(x => x.e).ToList());
            AppBase.AppBase.Singleton.Logging.Info(LOGTAG, _keychainName + ": imported " + imported + " event(s) from older backups");
          }
        }
      }
      catch (Exception x)
      {
        _Warn("ImportVersions", x);
      }
      return imported;
    }

    static string _TimelineKey(string kind, string guid)
    {
      if (kind == KIND_HEADER_SAVED)
        return "h";
      if (guid == null)
        return null;
      if (kind == KIND_ENTRY_SAVED || kind == KIND_ENTRY_DELETED)
        return "e:" + guid;
      if (kind == KIND_ATTACHMENT_SAVED || kind == KIND_ATTACHMENT_DELETED)
        return "a:" + guid;
      return null;
    }
    #endregion

    #region IFileVersionSink (mirrored writes/deletions of the local backup and cloud storages)

    public void OnManagedFileReplacing(string fileName, string localPath)
    {
      // Before a managed file is overwritten, its current bytes are captured as Baseline. The
      // content being replaced is kept even if the journal never saw it.
      _CaptureByFileName(fileName, localPath, BackupOrigin.Baseline, false);
    }

    public void OnManagedFileReplaced(string fileName, string localPath)
    {
      // The generation is invalidated before the capture, so the new header is recorded in the
      // folder of its own, new fingerprint.
      if (string.Equals(fileName, FileKeychainStorage.HeaderFileName(_keychainName), StringComparison.Ordinal))
        InvalidateGeneration(); // Re-key (SetPassword) or login migration.
      _CaptureByFileName(fileName, localPath, BackupOrigin.Cloud, false);
    }

    public void OnManagedFileDeleting(string fileName, string localPath)
    {
      // A deletion captures the file's last state, if it is still there, and then writes the
      // tombstone.
      _CaptureByFileName(fileName, localPath, BackupOrigin.Cloud, true);
    }

    void _CaptureByFileName(string fileName, string localPath, BackupOrigin origin, bool deleting)
    {
      try
      {
        string guid;
        if (FileKeychainStorage.TryParseEntryId(fileName, _keychainName, out guid))
        {
          if (deleting)
            RecordEntryDeleted(guid, localPath, origin);
          else if (File.Exists(localPath))
            RecordEntrySaved(guid, localPath, origin, null, 0);
        }
        else if (FileKeychainStorage.TryParseAttachmentId(fileName, _keychainName, out guid))
        {
          if (deleting)
            RecordAttachmentDeleted(guid, localPath, origin);
          else if (File.Exists(localPath))
            RecordAttachmentSaved(guid, localPath, origin);
        }
        else if (string.Equals(fileName, FileKeychainStorage.HeaderFileName(_keychainName), StringComparison.Ordinal) && File.Exists(localPath))
        {
          RecordHeaderSaved(localPath, origin, HeaderChangeReason.Saved);
        }
      }
      catch (Exception x)
      {
        _Warn("sink " + fileName, x);
      }
    }

    #endregion

    #region Events

    /// <summary>Number of entry samples listed in the catch-up log line.</summary>
    const int BASELINE_LOG_SAMPLES = 10;

    /// <summary>
    /// Catches up the journal with the keychain's live files: the header, every entry and every
    /// attachment file is recorded with Origin=Baseline unless it is already the newest version
    /// (byte-identical) or - for entries currently open in the keychain - the live content hash
    /// equals the journal's.
    /// </summary>
    /// <param name="keychainDirectory">The keychain's folder (live names - guids survive renames).</param>
    /// <param name="openedEntries">guid -> entry for entries currently opened in the live keychain (may be null).</param>
    /// <returns>Number of baseline versions written.</returns>
    public int EnsureBaseline(string keychainDirectory, IDictionary<string, GenericEntry> openedEntries)
    {
      int written = 0;
      bool isNewJournal = false;
      int preExistingEvents = 0;
      var tally = new Dictionary<string, int>();
      var details = new List<string>();
      try
      {
        if (!Directory.Exists(keychainDirectory))
          return 0;

        using (_Enter())
        {
          _EnsureLoaded();
          // This runs at most once per folder and process, so a journal delivered late by a sync
          // engine is rebuilt before the baseline compares against it.
          _VerifyIndexOnceLocked(); // One verify per generation and process.
          isNewJournal = _events.Count == 0;
          preExistingEvents = _events.Count;

          string header = Path.Combine(keychainDirectory, FileKeychainStorage.HeaderFileName(_keychainName));
          if (File.Exists(header))
          {
            if (RecordHeaderSaved(header, BackupOrigin.Baseline, HeaderChangeReason.Saved))
              written++;
          }

          foreach (string entryPath in Directory.GetFiles(keychainDirectory, FileKeychainStorage.EntrySearchPattern(_keychainName)))
          {
            string guid;
            if (!FileKeychainStorage.TryParseEntryId(entryPath, _keychainName, out guid))
              continue;
            string contentHash = null;
            long lastModified = 0;
            if (openedEntries != null && openedEntries.TryGetValue(guid, out GenericEntry entry) && entry != null)
            {
              contentHash = ComputeContentHash(entry);
              lastModified = entry.LastModified;
            }
            BackupEvent latest;
            bool hasLatest = _latestEntryEvent.TryGetValue(guid, out latest);
            // Same content? A new event would be skipped by RecordEntrySaved anyway - skip the
            // file copy too (catch-up also runs on every login).
            if (contentHash != null && hasLatest &&
                !latest.IsTombstone && latest.ContentHash == contentHash)
              continue;
            // No explicit time is given, so baseline versions are stamped with the current time.
            if (_CaptureFile(KIND_ENTRY_SAVED, guid, guid, entryPath, "spe", BackupOrigin.Baseline, contentHash, lastModified, null, _latestEntryEvent) != null)
            {
              written++;
              string reason = contentHash == null ? "entry not opened" : !hasLatest ? "no journal event" :
                latest.IsTombstone ? "latest is tombstone" : "hash differs";
              int count;
              tally.TryGetValue(reason, out count);
              tally[reason] = count + 1;
              if (details.Count < BASELINE_LOG_SAMPLES)
                details.Add(guid.Substring(0, 8) + (reason == "hash differs" ? " (journal " + _ShortHash(latest.ContentHash) + " vs live " + _ShortHash(contentHash) + ")" : " (" + reason + ")"));
            }
          }

          foreach (string attachmentPath in Directory.GetFiles(keychainDirectory, FileKeychainStorage.AttachmentSearchPattern(_keychainName)))
          {
            string guid;
            if (!FileKeychainStorage.TryParseAttachmentId(attachmentPath, _keychainName, out guid))
              continue;
            if (_CaptureFile(KIND_ATTACHMENT_SAVED, guid, Path.Combine(ATTACHMENTS_FOLDER, guid), attachmentPath, "bin", BackupOrigin.Baseline, null, 0, null, _latestAttachmentEvent) != null)
              written++;
          }
        }

        if (written > 0)
        {
          int repaired = tally.Values.Sum();
          string message = _keychainName + ": baseline wrote " + written + " version(s)";
          // A new journal logs an initial snapshot. Otherwise a warning is logged only when
          // entries had to be caught up.
          if (isNewJournal)
            AppBase.AppBase.Singleton.Logging.Info(LOGTAG, message + " - initial snapshot");
          else if (repaired > 0)
            AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, message + " - catch-up, " + repaired + " entr" + (repaired == 1 ? "y" : "ies") + ": "
              + string.Join(", ", tally.OrderByDescending(r => r.Value).Select(r => r.Value + " x " + r.Key))
              + "; events before=" + preExistingEvents + " loadedAt=" + _loadedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
              + "; first: " + string.Join(", ", details) + (repaired > details.Count ? ", ..." : ""));
          else
            AppBase.AppBase.Singleton.Logging.Info(LOGTAG, message + " - catch-up (header/attachments)");
        }
      }
      catch (Exception x)
      {
        _Warn("EnsureBaseline", x);
      }
      return written;
    }

    static string _ShortHash(string hash) { return hash == null ? "null" : hash.Substring(0, Math.Min(8, hash.Length)); }

    /// <summary>Parses the journal (cached; the cache follows own appends and external changes).</summary>
    public List<BackupEvent> ReadEvents()
    {
      using (_Enter())
      {
        _EnsureLoaded();
        return new List<BackupEvent>(_events);
      }
    }

    /// <summary>
    /// All version events of one entry (save and delete), oldest first - tombstones included.
    /// </summary>
    public List<BackupEvent> GetEntryVersions(string guid)
    {
      var result = new List<BackupEvent>();
      foreach (BackupEvent e in ReadEvents())
        if (e.Guid == guid && (e.Kind == KIND_ENTRY_SAVED || e.Kind == KIND_ENTRY_DELETED))
          result.Add(e);
      return result;
    }

    /// <summary>
    /// Latest version event per entry guid as of a timestamp (inclusive), deleted entries excluded -
    /// the basis of a restore snapshot.
    /// </summary>
    public Dictionary<string, BackupEvent> GetEntryStateAsOf(DateTime asOf)
    {
      var state = new Dictionary<string, BackupEvent>();
      foreach (BackupEvent e in ReadEvents())
      {
        // asOf is inclusive. Events are applied in journal order, so for the same guid a later
        // line overrides an earlier one.
        if (e.Time > asOf || e.Guid == null)
          continue;
        if (e.Kind == KIND_ENTRY_SAVED)
          state[e.Guid] = e;
        else if (e.Kind == KIND_ENTRY_DELETED)
          state.Remove(e.Guid);
      }
      return state;
    }

    /// <summary>State of one attachment subtree as of a timestamp (inclusive); Null if absent or deleted. Read-only.</summary>
    public BackupEvent GetAttachmentVersionAsOf(string guid, DateTime asOf)
    {
      BackupEvent state = null;
      foreach (BackupEvent e in ReadEvents())
      {
        if (e.Guid != guid || e.Time > asOf)
          continue;
        if (e.Kind == KIND_ATTACHMENT_SAVED)
          state = e;
        else if (e.Kind == KIND_ATTACHMENT_DELETED)
          state = null;
      }
      return state;
    }

    /// <summary>Newest header version as of a timestamp (inclusive) or Null if none. Read-only.</summary>
    public BackupEvent GetHeaderVersionAsOf(DateTime asOf)
    {
      BackupEvent state = null;
      foreach (BackupEvent e in ReadEvents())
        if (e.Kind == KIND_HEADER_SAVED && e.Time <= asOf)
          state = e;
      return state;
    }

    /// <summary>Absolute path of an event's version file (Null for markers without data).</summary>
    public string ResolveVersionPath(BackupEvent e)
    {
      if (e.VersionFile == null)
        return null;
      string folder;
      lock (_lock)
        folder = _ResolveFolderLocked();
      // Combines with the folder current at call time. After a generation change, old relative
      // paths resolve under the new folder.
      return folder != null ? Path.Combine(folder, e.VersionFile.Replace('/', Path.DirectorySeparatorChar)) : null;
    }

    /// <summary>Backup size and version count, read from the journal cache without a folder rescan.</summary>
    public void GetStats(out int versionCount, out long totalBytes)
    {
      BackupStats stats = GetJournalStats();
      versionCount = stats.VersionFiles;
      totalBytes = stats.TotalBytes;
    }

    /// <summary>Statistics of this keychain's history - from the journal cache, without a folder rescan. Read-only.</summary>
    public BackupStats GetJournalStats()
    {
      var stats = new BackupStats();
      if (!Exists)
        return stats;
      string folder = Folder;
      stats.Add(ReadEvents(), folder);
      stats.Histories = 1;
      return stats;
    }

    /// <summary>
    /// Totals over ALL keychain histories under a root - live and deleted keychains. Read-only.
    /// </summary>
    public static BackupStats GetAllStats(string root)
    {
      var all = new BackupStats();
      if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        return all;
      try
      {
        foreach (string folder in Directory.GetDirectories(root))
        {
          // Parked histories under _deleted are one level deeper. They are counted separately as
          // DeletedHistories.
          if (Path.GetFileName(folder) == DELETED_FOLDER)
          {
            // Folders moved away by MoveToDeleted: their event streams count here.
            foreach (string deletedFolder in Directory.GetDirectories(folder))
              if (_AddHistoryStats(all, deletedFolder))
                all.DeletedHistories++;
          }
          else if (_AddHistoryStats(all, folder))
            all.Histories++;
        }
      }
      catch (Exception x)
      {
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.GetAllStats", LogLevel.Warn);
      }
      return all;
    }

    /// <summary>One history folder folded into the totals. False when the folder has no journal.</summary>
    static bool _AddHistoryStats(BackupStats total, string folder)
    {
      string path = Path.Combine(folder, JOURNAL_FILE);
      if (!File.Exists(path))
        return false;
      try
      {
        var events = new List<BackupEvent>();
        // FileShare.ReadWrite lets this read run while another process has the journal open for
        // appending.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
          string line;
          while ((line = reader.ReadLine()) != null)
            if (line.Trim().Length > 0)
              try { events.Add(_ParseJournalLine(line)); } catch (Exception) { }
        }
        total.Add(events, folder);
        return true;
      }
      catch (Exception x)
      {
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.GetAllStats " + Path.GetFileName(folder), LogLevel.Warn);
        return false;
      }
    }

    /// <summary>
    /// Materializes a read-only state snapshot for inspection mode: header PLUS all entries and
    /// attachments in the state that existed at the given UTC time, in the temp folder (never in
    /// the live keychain, never in any cloud). The snapshot's header is a copy of the live one.
    /// Returns the snapshot header path.
    /// </summary>
    public string BuildSnapshot(DateTime asOf, string liveKeychainDirectory)
    {
      string liveHeader = Path.Combine(liveKeychainDirectory, FileKeychainStorage.HeaderFileName(_keychainName));
      if (!File.Exists(liveHeader))
        throw new System.IO.FileNotFoundException("BuildSnapshot: live header missing", liveHeader);
      // The fingerprint is read under _lock only. Building a snapshot reads the journal through
      // ReadEvents, which takes both locks per call.
      string fingerprint = _SnapshotFingerprint();
      if (fingerprint == null)
        throw new System.InvalidOperationException("BuildSnapshot: no generation fingerprint for " + _keychainName);

      // Reused across runs: one slot per distinct instant (a state only changes at an event
      // time). A rebuild of the same state is a cheap header recopy.
      string snapshotFolder = Path.Combine(SnapshotsRoot, _ShortFingerprint(fingerprint), SnapshotStamp(asOf));
      string snapshotHeader = Path.Combine(snapshotFolder, _keychainName, FileKeychainStorage.HeaderFileName(_keychainName));
      // A slot that already has a header is treated as complete, because publishing is a single
      // rename. Only the header is refreshed from the live copy.
      if (File.Exists(snapshotHeader))
      {
        _RefreshSnapshotHeader(liveHeader, snapshotHeader);
        AppBase.AppBase.Singleton.Logging.Info(LOGTAG, _keychainName + ": snapshot as of " + asOf.ToString("o") + " reused at " + Path.GetDirectoryName(snapshotHeader));
        return snapshotHeader;
      }

      // A fresh snapshot builds its FULL state (entries, attachments - as of asOf)
      // under a staging name and is published with one atomic rename, so an empty or
      // half-built snapshot folder is never observable.
      string stagingFolder = snapshotFolder + ".building" + System.Diagnostics.Process.GetCurrentProcess().Id;
      // The staging name includes the process id, so two processes building the same instant never
      // share a staging folder.
      if (Directory.Exists(stagingFolder))
        Directory.Delete(stagingFolder, true);
      // A slot folder without a header is incomplete, so it is cleared to let the Move below
      // succeed.
      if (Directory.Exists(snapshotFolder))
        Directory.Delete(snapshotFolder, true);
      // Header + entries + attachments as of asOf, in the keychain-name folder.
      MaterializeStateAsOf(asOf, liveKeychainDirectory, Path.Combine(stagingFolder, _keychainName), _keychainName);
      try
      {
        Directory.Move(stagingFolder, snapshotFolder);
      }
      catch (IOException) when (File.Exists(snapshotHeader))
      {
        // A concurrent caller built (and published) the same snapshot first - keep theirs.
        Directory.Delete(stagingFolder, true);
      }
      return snapshotHeader;
    }

    /// <summary>
    /// Materializes the keychain state as of a timestamp as byte copies into a directory
    /// (header + entries + attachments of the states valid at asOf), nothing live is touched.
    /// Returns the materialized header path.
    /// </summary>
    public string MaterializeStateAsOf(DateTime asOf, string liveKeychainDirectory, string targetDirectory, string targetName)
    {
      string liveHeader = Path.Combine(liveKeychainDirectory, FileKeychainStorage.HeaderFileName(_keychainName));
      if (!File.Exists(liveHeader))
        throw new System.IO.FileNotFoundException("MaterializeStateAsOf: live header missing", liveHeader);

      Directory.CreateDirectory(targetDirectory);
      string header = Path.Combine(targetDirectory, FileKeychainStorage.HeaderFileName(targetName));
      // The header is always the current live one, not the version from asOf. Entries and
      // attachments come from the journal.
      File.Copy(liveHeader, header, true);
      int entries = 0;
      int attachments = 0;
      foreach (KeyValuePair<string, BackupEvent> kv in GetEntryStateAsOf(asOf))
      {
        string src = ResolveVersionPath(kv.Value);
        if (src == null || !File.Exists(src))
          continue;
        // Versions whose file is missing are skipped, so the snapshot can hold fewer entries than
        // the state lists.
        File.Copy(src, Path.Combine(targetDirectory, FileKeychainStorage.EntryFileName(targetName, kv.Key)), true);
        entries++;
        // Attachments are copied only for entries present at asOf. The attachment and the entry
        // share the same guid.
        BackupEvent attachment = GetAttachmentVersionAsOf(kv.Key, asOf);
        string attachmentSrc = attachment != null ? ResolveVersionPath(attachment) : null;
        if (attachmentSrc != null && File.Exists(attachmentSrc))
        {
          File.Copy(attachmentSrc, Path.Combine(targetDirectory, FileKeychainStorage.AttachmentFileName(targetName, kv.Key)), true);
          attachments++;
        }
      }
      AppBase.AppBase.Singleton.Logging.Info(LOGTAG, _keychainName + ": state as of " + asOf.ToString("o") + " - " + entries + " entries, " + attachments + " attachments at " + targetDirectory);
      return header;
    }

    /// <summary>
    /// Best-effort delete of one materialized snapshot - ONLY when the header path belongs to
    /// the snapshots root (no-op for live headers).
    /// </summary>
    public static void DeleteSnapshot(string snapshotHeaderPath)
    {
      try
      {
        if (string.IsNullOrEmpty(snapshotHeaderPath))
          return;
        string keychainFolder = Path.GetDirectoryName(snapshotHeaderPath);        // keychain name folder in the state folder
        string stateFolder = keychainFolder != null ? Path.GetDirectoryName(keychainFolder) : null;
        string fingerprintFolder = stateFolder != null ? Path.GetDirectoryName(stateFolder) : null; // child of the snapshots root
        // Deletion happens only when the header sits three levels below a folder named
        // SNAPSHOTS_TEMP_FOLDER, as in root\fingerprint\stamp\keychain\header. Any other path is
        // left alone.
        if (fingerprintFolder != null && Path.GetFileName(Path.GetDirectoryName(fingerprintFolder)) == SNAPSHOTS_TEMP_FOLDER && Directory.Exists(stateFolder))
        {
          Directory.Delete(stateFolder, true);
          if (Directory.GetFileSystemEntries(fingerprintFolder).Length == 0)
            Directory.Delete(fingerprintFolder); // Parent only if now empty.
        }
      }
      catch (Exception x)
      {
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.DeleteSnapshot", LogLevel.Warn);
      }
    }

    /// <summary>Temp-folder root of all materialized timeline snapshots.</summary>
    public static string SnapshotsRoot
    {
      get { return Path.Combine(Path.GetTempPath(), SNAPSHOTS_TEMP_FOLDER); }
    }

    /// <summary>
    /// The tick-grain UTC stamp used for snapshot folder names - distinct instants never share
    /// a slot.
    /// </summary>
    public static string SnapshotStamp(DateTime asOf) { return asOf.ToUniversalTime().ToString(SNAPSHOT_STAMP_FORMAT, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Seven fractional digits give whole ticks, so two instants 100 ns apart get different slots.
    /// </summary>
    const string SNAPSHOT_STAMP_FORMAT = "yyyyMMdd'T'HHmmssfffffff"; // One tick = 100 ns (DateTime stamps carry 7 digits).

    /// <summary>
    /// Best-effort cleanup of the temp snapshots tied to this keychain (generation folder).
    /// A process crash still leaves them for the next cleanup.
    /// </summary>
    public void CleanupSnapshots()
    {
      try
      {
        string fp = _SnapshotFingerprint();
        if (fp == null)
          return;
        string folder = Path.Combine(SnapshotsRoot, _ShortFingerprint(fp));
        if (Directory.Exists(folder))
          Directory.Delete(folder, true);
      }
      catch (Exception x)
      {
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.CleanupSnapshots", LogLevel.Warn);
      }
    }

    /// <summary>
    /// Best-effort startup cleanup of orphaned snapshot folders. Only folders whose creation
    /// time is older than the given age are touched. Folders with a '-' in the name are deleted
    /// whole; fingerprint folders are cleaned per subfolder and removed once empty.
    /// </summary>
    public static void CleanupStaleSnapshots(TimeSpan maxAge)
    {
      try
      {
        string root = SnapshotsRoot;
        if (!Directory.Exists(root))
          return;
        DateTime cutoff = DateTime.UtcNow - maxAge;
        foreach (string folder in Directory.GetDirectories(root))
        {
          try
          {
            // Folders whose name contains '-' are aged and deleted as a whole, without looking
            // inside.
            if (Path.GetFileName(folder).Contains("-"))
            {
              if (Directory.GetCreationTimeUtc(folder) < cutoff)
                Directory.Delete(folder, true);
              continue;
            }
            foreach (string versionFolder in Directory.GetDirectories(folder))
              if (Directory.GetCreationTimeUtc(versionFolder) < cutoff)
                Directory.Delete(versionFolder, true);
            // A fingerprint folder goes only once every stamp folder inside it is gone.
            if (Directory.GetFileSystemEntries(folder).Length == 0)
              Directory.Delete(folder);
          }
          catch (Exception x)
          {
            AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.CleanupStaleSnapshots " + Path.GetFileName(folder), LogLevel.Warn);
          }
        }
      }
      catch (Exception x)
      {
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.CleanupStaleSnapshots", LogLevel.Warn);
      }
    }

    /// <summary>Current generation fingerprint for snapshot handling (own lock only).</summary>
    string _SnapshotFingerprint()
    {
      lock (_lock)
        return _ResolveFingerprintLocked();
    }

    static string _ShortFingerprint(string fingerprint)
    {
      // Snapshot folders use at most the first 16 characters of the fingerprint. Shorter
      // fingerprints are used whole.
      return fingerprint.Length <= 16 ? fingerprint : fingerprint.Substring(0, 16);
    }

    /// <summary>Keeps a cached snapshot's header in sync with the live one (cheap compare-then-copy).</summary>
    static void _RefreshSnapshotHeader(string liveHeader, string snapshotHeader)
    {
      try
      {
        byte[] a = File.ReadAllBytes(liveHeader);
        byte[] b = File.ReadAllBytes(snapshotHeader);
        bool same = a.Length == b.Length;
        // The loop stops at the first differing byte. Equal length with equal bytes counts as the
        // same header.
        for (int i = 0; same && i < a.Length; ++i)
          same = a[i] == b[i];
        if (!same)
          File.Copy(liveHeader, snapshotHeader, true);
      }
      catch (Exception x)
      {
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal._RefreshSnapshotHeader", LogLevel.Warn);
      }
    }
    #endregion

    #region Pruning

    /// <summary>Settings name prefix for the time of the last prune run.</summary>
    public const string PRUNE_SETTING_PREFIX = "BackupLastPrune_";

    /// <summary>Minimum time between two prune runs.</summary>
    public static readonly TimeSpan PRUNE_INTERVAL = TimeSpan.FromDays(1);

    /// <summary>
    /// Prunes this keychain's history and the deleted keychain histories under the root, each
    /// at most once per PRUNE_INTERVAL (the last run is kept in the settings).
    /// </summary>
    /// <returns>Number of removed events and histories.</returns>
    public int PruneIfDue(int retentionDays)
    {
      if (retentionDays <= 0)
        return 0;
      int removed = 0;
      try
      {
        // Before the first header there is no fingerprint, so only the deleted-histories pass
        // runs.
        string fingerprint = Fingerprint;
        if (fingerprint != null)
          removed += _RunIfDue(PRUNE_SETTING_PREFIX + fingerprint, () => Prune(retentionDays));
        // Deleted histories share one setting per machine's settings store, not one per keychain.
        removed += _RunIfDue(PRUNE_SETTING_PREFIX + DELETED_FOLDER, () => PruneDeletedHistories(_root, retentionDays));
      }
      catch (Exception x)
      {
        _Warn("PruneIfDue", x);
      }
      return removed;
    }

    static int _RunIfDue(string settingName, Func<int> prune)
    {
      SettingsStore settings = AppBase.AppBase.Singleton.Settings;
      DateTime now = DateTime.UtcNow;
      DateTime last = settings.GetDateTimeValue(settingName);
      // A stored time later than now, for example after the clock was set back, does not count as
      // "recent". A pruning run is not blocked until the clock catches up.
      if (last != DateTime.MinValue && last.Ticks <= now.Ticks && now.Ticks - last.Ticks < PRUNE_INTERVAL.Ticks)
        return 0;
      int removed = prune();
      // The run time is stored even when nothing was removed. An empty run still uses up the
      // interval.
      settings.SetDateTimeValue(settingName, now);
      return removed;
    }

    /// <summary>
    /// Age-based retention: events older than the given number of days are removed UNLESS they are
    /// the newest such event of their target (entry, attachment subtree or header) and not a
    /// deletion marker. Events whose version file cannot be deleted are kept.
    /// </summary>
    /// <param name="retentionDays">0 or less disables pruning.</param>
    /// <returns>Number of removed events.</returns>
    public int Prune(int retentionDays)
    {
      if (retentionDays <= 0)
        return 0;
      DateTime now = DateTime.UtcNow;
      DateTime cutoff = now.AddDays(-retentionDays);
      try
      {
        using (_Enter())
        {
          // No generation or no folder yet means there is nothing to prune.
          if (_ResolveFolderLocked() == null || !Directory.Exists(_folder))
            return 0;
          _EnsureLoaded();

          // Protected = newest version of each target. Restore markers and keychain.deleted
          // have no target - they are provenance, not version history.
          var latest = new Dictionary<string, BackupEvent>(StringComparer.Ordinal);
          foreach (BackupEvent e in _events)
          {
            string target = _RetentionTarget(e);
            if (target == null || e.Time > cutoff)
              continue;
            // Only events at or before the cutoff take part. The newest of those per target is the
            // state that was valid at the cutoff. Example with 30 days and versions 40, 35 and 10
            // days old: the 35-day version is protected, the 40-day version is removed, and the
            // 10-day version is newer than the cutoff.
            if (!latest.TryGetValue(target, out BackupEvent prev) || e.Time >= prev.Time)
              latest[target] = e;
          }

          var keep = new List<BackupEvent>(_events.Count);
          int removed = 0;
          foreach (BackupEvent e in _events)
          {
            string target = _RetentionTarget(e);
            bool protectedEvent = target != null && latest.TryGetValue(target, out BackupEvent prev) && ReferenceEquals(prev, e)
              && !e.IsTombstone; // A deletion marker is history, not a version.
            // Short-circuit order matters here. The version file is deleted only for an event
            // already found removable, and an event whose file resists deletion stays indexed.
            if (e.Time > cutoff || protectedEvent || !_TryDeleteVersionFile(e))
            {
              keep.Add(e);
              continue;
            }
            ++removed;
          }
          // With nothing removed, the journal file is not rewritten.
          if (removed == 0)
            return 0;

          // Empty entry folders left by pruning are removed before the index is rewritten.
          // _SetIndexLocked recreates only the generation folder itself.
          _DeleteEmptyFolders(_folder);
          _SetIndexLocked(keep);
          AppBase.AppBase.Singleton.Logging.Info(LOGTAG, _keychainName + ": pruned " + removed + " event(s) older than " + retentionDays + " days, " + keep.Count + " kept");
          return removed;
        }
      }
      catch (Exception x)
      {
        _Warn("Prune", x);
        return 0;
      }
    }

    /// <summary>
    /// Deletes the parked histories of deleted keychains (_deleted\{fingerprint}@{timestamp})
    /// whose deletion time is older than the given number of days.
    /// </summary>
    /// <returns>Number of removed histories.</returns>
    public static int PruneDeletedHistories(string root, int retentionDays)
    {
      if (retentionDays <= 0 || string.IsNullOrEmpty(root))
        return 0;
      int removed = 0;
      try
      {
        string parent = Path.Combine(root, DELETED_FOLDER);
        if (!Directory.Exists(parent))
          return 0;
        DateTime cutoff = DateTime.UtcNow.AddDays(-retentionDays);
        foreach (string folder in Directory.GetDirectories(parent))
        {
          string name = Path.GetFileName(folder);
          int at = name.LastIndexOf('@');
          DateTime deletedAt;
          // The deletion time is taken after the last '@'. Names without one, or with an
          // unparsable stamp, are never pruned.
          if (at < 0 || !DateTime.TryParseExact(name.Substring(at + 1), TIMESTAMP_FORMAT, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out deletedAt) || deletedAt > cutoff)
            continue;
          try
          {
            Directory.Delete(folder, true);
            removed++;
          }
          catch (Exception x)
          {
            AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.PruneDeletedHistories " + name, LogLevel.Warn);
          }
        }
        if (removed > 0)
          AppBase.AppBase.Singleton.Logging.Info(LOGTAG, "pruned " + removed + " deleted keychain histories older than " + retentionDays + " days");
      }
      catch (Exception x)
      {
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.PruneDeletedHistories", LogLevel.Warn);
      }
      return removed;
    }

    static string _RetentionTarget(BackupEvent e)
    {
      switch (e.Kind)
      {
        case KIND_ENTRY_SAVED:
        case KIND_ENTRY_DELETED:
          return e.Guid != null ? "e:" + e.Guid : null;
        case KIND_ATTACHMENT_SAVED:
        case KIND_ATTACHMENT_DELETED:
          return e.Guid != null ? "a:" + e.Guid : null;
        case KIND_HEADER_SAVED:
          return "h";
        default:
          return null; // restore.* and keychain.deleted are provenance, not state.
      }
    }

    bool _TryDeleteVersionFile(BackupEvent e)
    {
      string path = ResolveVersionPath(e);
      // An event with no version file can always be dropped.
      if (path == null)
        return true; // No file (markers).
      try
      {
        if (File.Exists(path))
          File.Delete(path);
        return true;
      }
      catch (Exception x)
      {
        _Warn("prune " + e.VersionFile, x);
        return false;
      }
    }

    static void _DeleteEmptyFolders(string root)
    {
      var folders = new List<string>(Directory.GetDirectories(root, "*", SearchOption.AllDirectories));
      // Longer paths sort first, so a child folder is emptied and deleted before its parent is
      // checked.
      folders.Sort((a, b) => b.Length.CompareTo(a.Length)); // Deepest first.
      foreach (string folder in folders)
      {
        try
        {
          if (Directory.GetFileSystemEntries(folder).Length == 0)
            Directory.Delete(folder);
        }
        catch (Exception) { }
      }
    }
    #endregion

    #region Header version purge

    /// <summary>
    /// Deletes old header versions. With live headers given, each of them is recorded first
    /// (untracked ones become versions) and every version byte-identical to a live header is
    /// kept; if no version matches, nothing is purged. Without live headers only the newest
    /// version is kept.
    /// </summary>
    public int PurgeOldHeaderVersions(IList<string> liveHeaderPaths)
    {
      try
      {
        using (_Enter())
        {
          // No folder means nothing to purge.
          if (_ResolveFolderLocked() == null || !Directory.Exists(_folder))
            return 0;
          _EnsureLoaded();

          var live = new List<string>();
          if (liveHeaderPaths != null)
            foreach (string path in liveHeaderPaths)
              if (!string.IsNullOrEmpty(path) && File.Exists(path))
              {
                // Recording the live header here goes through RecordHeaderSaved inside this
                // _Enter. _lock and the Windows mutex both allow the same thread to enter again.
                live.Add(path);
                // Best effort: a live header untracked by the journal becomes a tracked version
                // before other versions could be dropped on its behalf.
                RecordHeaderSaved(path, BackupOrigin.Baseline, HeaderChangeReason.Saved);
              }

          var headers = new List<BackupEvent>();
          foreach (BackupEvent e in _events)
            if (e.Kind == KIND_HEADER_SAVED)
              headers.Add(e);
          // No header versions means nothing to purge.
          if (headers.Count == 0)
            return 0;

          var protectedHeaders = new HashSet<BackupEvent>();
          // With live headers given, only versions byte-identical to one of them are kept. All
          // other header versions are candidates for deletion.
          if (live.Count > 0)
          {
            // Matched by content - version files are byte-identical copies.
            foreach (BackupEvent e in headers)
            {
              string versionPath = ResolveVersionPath(e);
              foreach (string path in live)
                if (versionPath != null && _FilesIdentical(versionPath, path))
                {
                  protectedHeaders.Add(e);
                  break;
                }
            }
            // Nothing matched even after recording, so the purge stops rather than delete every
            // version.
            if (protectedHeaders.Count == 0)
            {
              AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, _keychainName + ": purge of old header versions skipped - no version matches the live header");
              return 0;
            }
          }
          else
          {
            BackupEvent newest = null;
            foreach (BackupEvent e in headers)
              if (newest == null || e.Time >= newest.Time)
                newest = e;
            protectedHeaders.Add(newest);
          }

          int removed = 0;
          var keep = new List<BackupEvent>(_events.Count);
          foreach (BackupEvent e in _events)
            if (e.Kind != KIND_HEADER_SAVED || protectedHeaders.Contains(e) || !_TryDeleteVersionFile(e))
              keep.Add(e);
            else
              ++removed;
          // With nothing removed, the journal file is not rewritten.
          if (removed == 0)
            return 0;

          _SetIndexLocked(keep);
          AppBase.AppBase.Singleton.Logging.Info(LOGTAG, _keychainName + ": deleted " + removed + " old header version(s), " + protectedHeaders.Count + " kept");
          return removed;
        }
      }
      catch (Exception x)
      {
        _Warn("PurgeOldHeaderVersions", x);
        return 0;
      }
    }

    /// <summary>
    /// Purge of old header versions across all keychain histories under a root: the live headers
    /// are grouped per generation fingerprint (folder name); folders without a live header and
    /// deleted-keychains folders keep only their newest version. Returns the total number of
    /// removed versions.
    /// </summary>
    public static int PurgeAllOldHeaderVersions(string root, IEnumerable<string> liveHeaderPaths)
    {
      int removed = 0;
      if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        return 0;
      try
      {
        // All live headers per generation fingerprint.
        var livePaths = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (liveHeaderPaths != null)
          foreach (string path in liveHeaderPaths)
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
              string fp;
              using (FileStream stream = File.OpenRead(path))
                fp = Keychain.GetGenerationFingerprint(stream);
              // A live header is matched to a history folder by its fingerprint, because the
              // generation folder is named after it.
              if (fp != null)
              {
                List<string> list;
                if (!livePaths.TryGetValue(fp, out list))
                  livePaths[fp] = list = new List<string>();
                list.Add(path);
              }
            }

        foreach (string folder in Directory.GetDirectories(root))
        {
          string name = Path.GetFileName(folder);
          if (name == DELETED_FOLDER)
          {
            foreach (string deletedFolder in Directory.GetDirectories(folder))
              if (File.Exists(Path.Combine(deletedFolder, JOURNAL_FILE)))
              {
                var deletedJournal = new KeychainBackupJournal(deletedFolder);
                removed += deletedJournal.PurgeOldHeaderVersions(null);
                // The temporary instance's mutex is released at once, not at finalization.
                deletedJournal._mutex?.Dispose();
              }
            continue;
          }
          if (!File.Exists(Path.Combine(folder, JOURNAL_FILE)))
            continue;
          List<string> generationHeaders;
          // Without a live header for this generation the list is null, and only the newest
          // version is kept.
          livePaths.TryGetValue(name, out generationHeaders);
          var journal = new KeychainBackupJournal(folder);
          removed += journal.PurgeOldHeaderVersions(generationHeaders);
          journal._mutex?.Dispose();
        }
      }
      catch (Exception x)
      {
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.PurgeAllOldHeaderVersions", LogLevel.Warn);
      }
      return removed;
    }
    #endregion

    #region Delete keychain

    /// <summary>
    /// Records keychain.deleted and moves the whole history folder into the root's _deleted
    /// folder - nothing removed. Call BEFORE the live keychain folder is deleted.
    /// </summary>
    /// <returns>Path of the parked history (_deleted\{fingerprint}@{timestamp}), Null without history.</returns>
    public string MoveToDeleted()
    {
      using (_Enter())
      {
        if (!Exists)
          return null;
        _EnsureLoaded();
        // The deletion event is appended before the move, so it travels with the parked folder.
        _Append(new BackupEvent { Time = DateTime.UtcNow, Kind = KIND_KEYCHAIN_DELETED, Origin = BackupOrigin.Local, Size = 0 });
        string parent = Path.Combine(_root, DELETED_FOLDER);
        Directory.CreateDirectory(parent);
        // The folder name pairs the fingerprint with the UTC deletion time. PruneDeletedHistories
        // parses that time back after '@'.
        string target = Path.Combine(parent, _fingerprint + "@" + DateTime.UtcNow.ToString(TIMESTAMP_FORMAT, CultureInfo.InvariantCulture));
        Directory.Move(_folder, target);
        // Only the event list is cleared. Fingerprint and folder stay cached, so the next capture
        // recreates the same generation folder.
        _events = null; // Folder gone - the next use creates a fresh journal.
        return target;
      }
    }

    /// <summary>
    /// Deletes the history folder outright, together with this keychain's temp snapshots.
    /// </summary>
    public void DeleteHistory()
    {
      using (_Enter())
      {
        // CleanupSnapshots takes _lock again on this thread, which Monitor allows.
        CleanupSnapshots(); // Temp materializations are part of this keychain's history.
        if (Exists)
          Directory.Delete(_folder, true);
        _events = null;
      }
    }

    /// <summary>
    /// Deletes all history folders in a root (and its _deleted folder) whose name.txt matches.
    /// </summary>
    public static void DeleteHistoriesNamed(string root, string keychainName)
    {
      try
      {
        _DeleteNamedIn(root, keychainName);
        _DeleteNamedIn(Path.Combine(root, DELETED_FOLDER), keychainName);
      }
      catch (Exception x)
      {
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal.DeleteHistoriesNamed", LogLevel.Warn);
      }
    }

    static void _DeleteNamedIn(string parent, string keychainName)
    {
      if (!Directory.Exists(parent))
        return;
      foreach (string folder in Directory.GetDirectories(parent))
      {
        string name = Path.Combine(folder, NAME_FILE);
        // The compare is case-sensitive, unlike IsCopyOfAnotherKeychain, so a history whose name
        // differs only in case survives.
        if (File.Exists(name) && string.Equals(File.ReadAllText(name).Trim(), keychainName, StringComparison.Ordinal))
          Directory.Delete(folder, true);
      }
    }
    #endregion

    #region Helpers

    /// <summary>
    /// Canonical content hash - title, type, data (without the pinned flag) and user data sorted
    /// by key. Used for the save deduplication (a manual save of unchanged content adds no version).
    /// </summary>
    public static string ComputeContentHash(GenericEntry entry)
    {
      var sb = new StringBuilder();
      sb.Append(entry.Title ?? "").Append('\n');
      sb.Append(entry.Type).Append('\n');
      // The pinned flag is left out, so pinning or unpinning an entry does not produce a new
      // version.
      _AppendSorted(sb, entry.GetData(), "pinned");
      sb.Append("--userdata--\n");
      _AppendSorted(sb, entry.GetUserData(), null);
      using (SHA256 sha = SHA256.Create())
      {
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
        var hex = new StringBuilder(hash.Length * 2);
        for (int i = 0; i < hash.Length; ++i)
          hex.Append(hash[i].ToString("x2"));
        return hex.ToString();
      }
    }

    static void _AppendSorted(StringBuilder sb, Dictionary<string, string> dict, string excludeKey)
    {
      if (dict == null)
        return;
      var keys = new List<string>(dict.Keys);
      // Ordinal sorting gives the same key order, and so the same hash, on every machine and
      // culture.
      keys.Sort(StringComparer.Ordinal);
      foreach (string key in keys)
      {
        if (excludeKey != null && key == excludeKey)
          continue;
        // A null value hashes like an empty string.
        sb.Append(key).Append('=').Append(dict[key] ?? "").Append('\n');
      }
    }

    /// <summary>Copies a source file into the journal folder (dedupe by content) and records the event.</summary>
    BackupEvent _CaptureFile(string kind, string guid, string subFolder, string sourcePath, string extension, BackupOrigin origin, string contentHash, long lastModified, string detail, Dictionary<string, BackupEvent> latestMap, DateTime? at = null)
    {
      if (sourcePath == null || !File.Exists(sourcePath))
        return null;
      // The header passes no guid, so its key is the subfolder "_header", matching the map built
      // in RecordHeaderSaved.
      string key = guid ?? subFolder; // header has no guid
      BackupEvent latest;
      // When the newest event is a tombstone, no dedupe happens. A file identical to the last
      // version before deletion is recorded again as a revival.
      if (latestMap.TryGetValue(key, out latest) && !latest.IsTombstone)
      {
        string basePath = ResolveVersionPath(latest);
        if (basePath != null && _FilesIdentical(sourcePath, basePath))
          return null;
      }

      // An explicit time is converted to UTC. A time of unspecified kind is treated as local by
      // ToUniversalTime.
      DateTime utc = at.HasValue ? at.Value.ToUniversalTime() : DateTime.UtcNow;
      _EnsureFolderLocked();
      string dir = Path.Combine(_folder, subFolder);
      Directory.CreateDirectory(dir);
      string name = _UniqueVersionName(dir, utc, origin, extension, detail);
      string dest = Path.Combine(dir, name);
      File.Copy(sourcePath, dest, false);

      var e = new BackupEvent
      {
        Time = utc,
        Kind = kind,
        Guid = guid,
        Origin = origin,
        VersionFile = subFolder.Replace(Path.DirectorySeparatorChar, '/') + "/" + name,
        LastModified = lastModified,
        ContentHash = contentHash,
        Detail = detail,
        Size = new FileInfo(dest).Length
      };
      _Append(e);
      // The caller's map is updated so the next capture in the same scope compares against this
      // version.
      latestMap[key] = e;
      return e;
    }

    BackupEvent _CaptureTombstone(string kind, string guid, string subFolder, BackupOrigin origin, Dictionary<string, BackupEvent> latestMap, DateTime? at = null)
    {
      DateTime utc = at.HasValue ? at.Value.ToUniversalTime() : DateTime.UtcNow;
      _EnsureFolderLocked();
      string dir = Path.Combine(_folder, subFolder);
      Directory.CreateDirectory(dir);
      string name = _UniqueVersionName(dir, utc, origin, TOMBSTONE_EXTENSION);
      using (File.Create(Path.Combine(dir, name))) { } // Empty marker, the event carries the data.

      var e = new BackupEvent
      {
        Time = utc,
        Kind = kind,
        Guid = guid,
        Origin = origin,
        VersionFile = subFolder.Replace(Path.DirectorySeparatorChar, '/') + "/" + name,
        Size = 0
      };
      _Append(e);
      // The key is the guid, even for attachments, matching the lookup in RecordAttachmentDeleted.
      latestMap[guid] = e;
      return e;
    }

    /// <summary>
    /// Version file name: 20260701T081523.123Z.cloud.spe (+ detail segment, -1 on the rare
    /// collision). Timestamp first - lexicographic order equals time order.
    /// </summary>
    static string _UniqueVersionName(string dir, DateTime utc, BackupOrigin origin, string extension, string detail = null)
    {
      // Example: 20260701T081523.123Z.cloud, then an optional reason segment, then the extension.
      // Sorting the names as strings orders them by time.
      string baseName = utc.ToString(TIMESTAMP_FORMAT, CultureInfo.InvariantCulture) + "." + origin.ToString().ToLowerInvariant();
      if (!string.IsNullOrEmpty(detail))
        baseName += "." + _SafeSegment(detail);
      string name = baseName + "." + extension;
      // On a clash a counter is appended, giving 20260701T081523.123Z.cloud-1.spe.
      // _ParseVersionFile strips it again.
      for (int i = 1; File.Exists(Path.Combine(dir, name)); ++i)
        name = baseName + "-" + i + "." + extension;
      return name;
    }

    static string _SafeSegment(string detail)
    {
      var sb = new StringBuilder(detail.Length);
      foreach (char c in detail)
        sb.Append(char.IsLetterOrDigit(c) || c == '@' || c == '_' || c == '-' ? c : '_');
      return sb.ToString();
    }

    /// <summary>
    /// Byte-for-byte equality of two files - the identity used by capture dedupe, catch-up
    /// import and header purge. Sizes differ -> different content; equal sizes need a byte compare.
    /// </summary>
    static bool _FilesIdentical(string a, string b)
    {
      var fa = new FileInfo(a);
      var fb = new FileInfo(b);
      // A missing file never matches, so dedupe then falls back to writing a new version.
      if (!fa.Exists || !fb.Exists || fa.Length != fb.Length)
        return false;
      var bufA = new byte[64 * 1024];
      var bufB = new byte[64 * 1024];
      using (FileStream sa = fa.OpenRead())
      using (FileStream sb = fb.OpenRead())
        for (;;)
        {
          int ra = sa.Read(bufA, 0, bufA.Length);
          int rb = sb.Read(bufB, 0, bufB.Length);
          if (ra != rb)
            return false;
          if (ra == 0)
            return true;
          for (int i = 0; i < ra; ++i)
            if (bufA[i] != bufB[i])
              return false;
        }
    }

    /// <summary>Appends one event line and keeps the cache current. Call under _lock.</summary>
    void _Append(BackupEvent e)
    {
      _EnsureFolderLocked();
      // The line is appended before the cache is updated. If the write throws, the cache stays
      // consistent with the file.
      File.AppendAllText(JournalPath, _ToJson(e) + "\n", new UTF8Encoding(false));
      _events.Add(e);
      // Our own append is recorded, so the next _EnsureLoaded does not re-read it as an external
      // change.
      _RememberJournalState();
    }

    static string _ToJson(BackupEvent e)
    {
      var jo = new JObject();
      jo["t"] = e.Time.ToString("o", CultureInfo.InvariantCulture);
      jo["k"] = e.Kind;
      if (e.Guid != null)
        jo["g"] = e.Guid;
      jo["o"] = e.Origin.ToString().ToLowerInvariant();
      if (e.VersionFile != null)
        jo["f"] = e.VersionFile;
      if (e.LastModified != 0)
        jo["lm"] = e.LastModified;
      if (e.ContentHash != null)
        jo["h"] = e.ContentHash;
      if (e.Detail != null)
        jo["d"] = e.Detail;
      // Size -1 means unknown and is not written. _ParseJournalLine reads a missing field back as
      // -1.
      if (e.Size >= 0)
        jo["s"] = e.Size; // Omitted while unknown.
      return jo.ToString(Formatting.None);
    }

    /// <summary>Folders already verified in this process.</summary>
    static readonly HashSet<string> s_verifiedFolders = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// On first use per folder and process: makes sure the journal index matches the folder's
    /// version files. Clouds like OneDrive Personal sync file by file, so a sync engine may
    /// create the keychain folder BEFORE it delivers the journal. On a mismatch the index is
    /// rebuilt from the files.
    /// </summary>
    public bool VerifyIndexOnce()
    {
      using (_Enter())
        return _VerifyIndexOnceLocked();
    }

    bool _VerifyIndexOnceLocked()
    {
      if (_ResolveFolderLocked() == null)
        return false;
      // A folder that does not exist yet is not marked, so it is verified once it has arrived.
      if (!Exists)
        return false;
      lock (s_verifiedFolders)
      {
        // Add returns false once the folder was seen, so a repeated call returns false without
        // verifying.
        if (!s_verifiedFolders.Add(_folder))
          return false;
      }
      try
      {
        _EnsureLoaded();
        var files = _ScanVersionFiles();
        // Any unparsable journal line forces a rebuild, even when the file sets would otherwise
        // match.
        bool mismatch = _loadErrors > 0;
        if (!mismatch)
        {
          var known = new HashSet<string>(StringComparer.Ordinal);
          foreach (BackupEvent e in _events)
            if (e.VersionFile != null)
              known.Add(e.VersionFile);
          // Marker files count too, because tombstones and restore markers all carry a
          // VersionFile.
          mismatch = !known.SetEquals(files);
        }
        if (!mismatch)
        {
          _BackfillSizesLocked();
          return false;
        }
        _RebuildLocked(files);
        return true;
      }
      catch (Exception x)
      {
        _Warn("VerifyIndexOnce", x);
        return false;
      }
    }

    /// <summary>
    /// Index lines without the size field are measured once and the index is rewritten.
    /// </summary>
    void _BackfillSizesLocked()
    {
      int filled = 0;
      foreach (BackupEvent e in _events)
        if (e.Size < 0)
        {
          string path = e.VersionFile != null ? Path.Combine(_folder, e.VersionFile.Replace('/', Path.DirectorySeparatorChar)) : null;
          // A missing file or a marker without a file gets size 0, so it is not measured again.
          e.Size = path != null ? _FileSize(path) : 0;
          ++filled;
        }
      if (filled == 0)
        return;
      _SetIndexLocked(_events);
      AppBase.AppBase.Singleton.Logging.Info(LOGTAG, _keychainName + ": backfilled the size of " + filled + " journal event(s)");
    }

    /// <summary>
    /// Rebuilds the journal index from a scan of the version files.
    /// </summary>
    /// <remarks>Content hashes are not restored (deduplication by hash is then inactive for those entries).</remarks>
    public void Rebuild()
    {
      using (_Enter())
      {
        _EnsureLoaded();
        _RebuildLocked(_ScanVersionFiles());
      }
    }

    static long _FileSize(string path)
    {
      var info = new FileInfo(path);
      return info.Exists ? info.Length : 0;
    }

    /// <summary>Version files as journal-relative paths (the journal itself, name.txt and hidden files are skipped).</summary>
    HashSet<string> _ScanVersionFiles()
    {
      var files = new HashSet<string>(StringComparer.Ordinal);
      if (_ResolveFolderLocked() == null || !Directory.Exists(_folder))
        return files;
      // The +1 skips the separator after the folder path, leaving a path relative to it.
      int prefix = _folder.Length + 1;
      foreach (string path in Directory.EnumerateFiles(_folder, "*", SearchOption.AllDirectories))
      {
        string fileName = Path.GetFileName(path);
        // Dot files such as .imported-until are not versions and must not count against the index.
        if (fileName == JOURNAL_FILE || fileName == NAME_FILE || fileName.StartsWith(".", StringComparison.Ordinal))
          continue;
        files.Add(path.Substring(prefix).Replace(Path.DirectorySeparatorChar, '/'));
      }
      return files;
    }

    void _RebuildLocked(HashSet<string> files)
    {
      int oldCount = _events != null ? _events.Count : 0;
      int oldErrors = _loadErrors;
      var events = new List<BackupEvent>();
      int unknown = 0;
      foreach (string rel in files)
      {
        BackupEvent e = _ParseVersionFile(rel);
        if (e == null)
        {
          ++unknown;
          continue;
        }
        // Sizes come from the files. Content hashes, last-modified values and other detail not
        // encoded in the name are lost.
        e.Size = _FileSize(Path.Combine(_folder, rel.Replace('/', Path.DirectorySeparatorChar)));
        events.Add(e);
      }
      events.Sort((a, b) =>
      {
        int c = a.Time.CompareTo(b.Time);
        // Equal times fall back to the file name, so a "-1" collision sorts after its base name.
        return c != 0 ? c : string.CompareOrdinal(a.VersionFile, b.VersionFile);
      });
      _SetIndexLocked(events);
      AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, _keychainName + ": backup index rebuilt from files - " + events.Count + " events from " + files.Count + " files (index had " + oldCount + " events, " + oldErrors + " unreadable lines, " + unknown + " unknown files). Content hashes are recomputed lazily.");
    }

    /// <summary>Persists the event list and the derived caches (shared by rebuild, import and prune).</summary>
    void _SetIndexLocked(List<BackupEvent> events)
    {
      var sb = new StringBuilder();
      foreach (BackupEvent e in events)
        sb.Append(_ToJson(e)).Append('\n');
      _EnsureFolderLocked();
      // The whole journal is rewritten, unlike _Append. The recorded state follows right after, so
      // the rewrite is not mistaken for an external change.
      File.WriteAllText(JournalPath, sb.ToString(), new UTF8Encoding(false));
      _RememberJournalState();
      _events = events;
      _loadErrors = 0;
      _latestEntryEvent = new Dictionary<string, BackupEvent>();
      _latestAttachmentEvent = new Dictionary<string, BackupEvent>();
      _latestHeaderEvent = null;
      foreach (BackupEvent e in events)
      {
        if (e.Guid != null)
        {
          if (e.Kind == KIND_ENTRY_SAVED || e.Kind == KIND_ENTRY_DELETED)
            _latestEntryEvent[e.Guid] = e;
          else if (e.Kind == KIND_ATTACHMENT_SAVED || e.Kind == KIND_ATTACHMENT_DELETED)
            _latestAttachmentEvent[e.Guid] = e;
        }
        else if (e.Kind == KIND_HEADER_SAVED)
          _latestHeaderEvent = e;
      }
    }

    /// <summary>Version file (journal-relative path, '/' separators) -> event; Null for unrecognized files.</summary>
    BackupEvent _ParseVersionFile(string rel)
    {
      string[] segs = rel.Split('/');
      string name = segs[segs.Length - 1];
      int dot = name.LastIndexOf('.');
      // A dot at position 0 or no dot at all is not a version name.
      if (dot <= 0)
        return null;
      string extension = name.Substring(dot + 1);
      var parts = new List<string>(name.Substring(0, dot).Split('.'));
      if (parts.Count < 3)
        return null;

      // Optional collision suffix "-<n>" on the last segment.
      string last = parts[parts.Count - 1];
      int dash = last.LastIndexOf('-');
      int numeric;
      // The suffix is stripped only when it is numeric and the dash is not the first character.
      // For example, "cloud-1" becomes "cloud".
      if (dash > 0 && int.TryParse(last.Substring(dash + 1), out numeric))
        parts[parts.Count - 1] = last.Substring(0, dash);

      DateTime time;
      // The timestamp itself contains a dot (…23.123Z), so it spans the first two parts and is
      // joined again.
      if (!DateTime.TryParseExact(parts[0] + "." + parts[1], TIMESTAMP_FORMAT, CultureInfo.InvariantCulture,
        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
        return null;
      BackupOrigin origin;
      if (!Enum.TryParse(parts[2], true, out origin))
        origin = BackupOrigin.Local;
      string detail = parts.Count > 3 ? parts[3] : null;

      var e = new BackupEvent { Time = time, Origin = origin, VersionFile = rel };
      // Only the direct layout _header\file.spm is a header version. Deeper paths fall through.
      if (segs.Length == 2 && segs[0] == HEADER_FOLDER && extension == "spm")
      {
        e.Kind = KIND_HEADER_SAVED;
        HeaderChangeReason reason;
        e.Detail = detail != null && Enum.TryParse(detail, true, out reason) ? reason.ToString() : HeaderChangeReason.Saved.ToString();
        return e;
      }
      if (segs.Length == 3 && segs[0] == ATTACHMENTS_FOLDER)
      {
        e.Guid = segs[1];
        if (extension == "bin") { e.Kind = KIND_ATTACHMENT_SAVED; return e; }
        if (extension == TOMBSTONE_EXTENSION) { e.Kind = KIND_ATTACHMENT_DELETED; return e; }
        // Any other extension under an attachment folder makes the file unknown.
        return null;
      }
      if (segs.Length == 2 && segs[0] == RESTORES_FOLDER && extension == RESTORE_EXTENSION)
      {
        e.Kind = KIND_RESTORE_KEYCHAIN;
        e.Detail = detail; // Source version file path.
        return e;
      }
      // Folders starting with '_' are reserved. Any other top-level folder is taken as an entry
      // guid.
      if (segs.Length == 2 && !segs[0].StartsWith("_", StringComparison.Ordinal))
      {
        e.Guid = segs[0];
        if (extension == "spe")
        {
          e.Kind = KIND_ENTRY_SAVED;
          return e;
        }
        if (extension == TOMBSTONE_EXTENSION)
        {
          e.Kind = KIND_ENTRY_DELETED;
          return e;
        }
        if (extension == RESTORE_EXTENSION)
        {
          e.Kind = KIND_RESTORE_ENTRY;
          return e;
        }
      }
      return null;
    }

    /// <summary>Loads the journal index once and reloads it when the file changed on disk (another process wrote it).</summary>
    void _EnsureLoaded()
    {
      // The cache is dropped and rebuilt whenever the journal's length or write time differs from
      // what this process last saw. Both an external append and a rewrite trigger a full re-read.
      if (_events != null && !_JournalChangedOnDisk())
        return;
      _loadedAtUtc = DateTime.UtcNow;
      _loadErrors = 0;
      _events = new List<BackupEvent>();
      _latestEntryEvent = new Dictionary<string, BackupEvent>();
      _latestAttachmentEvent = new Dictionary<string, BackupEvent>();
      _latestHeaderEvent = null;
      string path = JournalPath;
      // The on-disk state is recorded before reading. Lines another process appends during the
      // read change the length or write time, which forces a reload on the next call.
      _RememberJournalState();
      if (!File.Exists(path))
        return;
      foreach (string line in File.ReadAllLines(path))
      {
        if (line.Trim().Length == 0)
          continue;
        BackupEvent e;
        try { e = _ParseJournalLine(line); }
        catch (Exception x)
        {
          // The error count makes the next verify rebuild from files rather than trust this index.
          _loadErrors++; // Every skipped line is logged - a lost event is never silent.
          _Warn("journal line skipped", x);
          continue;
        }
        _events.Add(e);
        if (e.Guid != null)
        {
          if (e.Kind == KIND_ENTRY_SAVED || e.Kind == KIND_ENTRY_DELETED)
            _latestEntryEvent[e.Guid] = e;
          else if (e.Kind == KIND_ATTACHMENT_SAVED || e.Kind == KIND_ATTACHMENT_DELETED)
            _latestAttachmentEvent[e.Guid] = e;
        }
        else if (e.Kind == KIND_HEADER_SAVED)
          _latestHeaderEvent = e;
      }
    }

    static BackupEvent _ParseJournalLine(string line)
    {
      JObject jo = JsonConvert.DeserializeObject<JObject>(line, s_journalJsonSettings);
      BackupOrigin origin;
      return new BackupEvent
      {
        Time = DateTime.Parse((string)jo["t"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
        Kind = (string)jo["k"],
        Guid = (string)jo["g"],
        VersionFile = (string)jo["f"],
        LastModified = jo["lm"] != null ? (long)jo["lm"] : 0,
        ContentHash = (string)jo["h"],
        Detail = (string)jo["d"],
        Size = jo["s"] != null ? (long)jo["s"] : -1,
        Origin = Enum.TryParse((string)jo["o"], true, out origin) ? origin : BackupOrigin.Local
      };
    }

    /// <summary>Every incident leaves a trace in the debug log - the user has to be able to tell that a version or an event is missing.</summary>
    void _Warn(string context, Exception x)
    {
      try
      {
        // Logging failures are swallowed, so a warning can never throw from inside a catch block.
        AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, x, "KeychainBackupJournal." + context + " (" + _keychainName + ")", LogLevel.Warn);
      }
      catch (Exception) { }
    }

    sealed class JournalScope : IDisposable
    {
      readonly KeychainBackupJournal _owner;
      readonly Mutex _held;

      public JournalScope(KeychainBackupJournal owner, Mutex held)
      {
        _owner = owner;
        _held = held;
      }

      public void Dispose()
      {
        try
        {
          if (_held != null)
            _held.ReleaseMutex();
        }
        catch (Exception) { } // Not owned - the in-process lock must still be released.
        // The monitor is always exited, even if releasing the mutex failed.
        Monitor.Exit(_owner._lock);
      }
    }
    #endregion
  }
}
