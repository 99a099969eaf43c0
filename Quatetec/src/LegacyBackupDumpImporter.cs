using Quatetec.Encryption;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quatetec
{
  /// <summary>
  /// Result of an import of legacy backup dumps.
  /// </summary>
  public sealed class LegacyDumpImportResult
  {
    /// <summary> Dump folders found on disk. </summary>
    public int DumpsFound;

    /// <summary> Dump folders whose version events were actually generated. </summary>
    public int DumpsUsed;

    /// <summary> True, when everything was already covered by the journal. </summary>
    public bool AlreadyImported;

    /// <summary> Journal events generated. </summary>
    public int EventsWritten;

    /// <summary> Files with broken headers or payloads - skipped. </summary>
    public int InvalidFiles;

    /// <summary> Dump folders that were skipped entirely, and why. </summary>
    public List<KeyValuePair<string, string>> Skipped = new List<KeyValuePair<string, string>>();
  }

  /// <summary>
  /// Import of the legacy file backups into the journal.
  /// A legacy dump folder holds the dump of ONE save, file by file - the header and every entry that was
  /// written during that save. Folders are named *_yyyyMMdd-HHmmss.
  ///
  /// Dump folders are processed oldest first. Every dump whose header verifies against the generation
  /// fingerprint yields version events - entry versions AND deletions - bounded by the dump times.
  /// Everything up to the import boundary of the journal is not written again.
  /// </summary>
  public static class LegacyBackupDumpImporter
  {
    private const string LOGTAG = "Backup";

    /// <summary> Dump folder name: keychain file name and time stamp. </summary>
    private static readonly Regex DumpFolderName = new Regex(@"^(?<name>.+)_(?<ts>\d{8}-\d{6})$", RegexOptions.CultureInvariant);
    public const string BACKUP_FOLDER = "Backup";
    private const string TIMESTAMP_FORMAT = "yyyyMMdd-HHmmss";


    public const string IMPORT_SOURCE = "win32-dumps";

    private sealed class Dump
    {
      public string Folder;
      public string Source;
      public string FileName;
      public DateTime Time;
    }

    /// <summary> Default dump folder of a keychain file name. </summary>
    public static string DefaultDumpFolder(string keychainsRoot, string keychainName)
    {
      return Path.Combine(keychainsRoot, BACKUP_FOLDER, keychainName);
    }

    /// <summary> Import all dumps that are not yet covered by the journal. Throws when the journal has no
    /// generation fingerprint. </summary>
    public static LegacyDumpImportResult Import(KeychainBackupJournal journal, string liveKeychainDirectory, string dumpFolder)
    {
      LegacyDumpImportResult result = new LegacyDumpImportResult();

      string fingerprint = journal.Fingerprint;
      if (fingerprint == null)
        throw new InvalidOperationException("no generation fingerprint for the live keychain");

      if (!Directory.Exists(dumpFolder))
        return result;

      List<Dump> dumps = new List<Dump>();
      foreach (string folder in Directory.GetDirectories(dumpFolder))
      {
        Match match = DumpFolderName.Match(Path.GetFileName(folder));
        // Folder names that do not match *_yyyyMMdd-HHmmss or carry an impossible date are ignored
        // silently, and they do not count in DumpsFound.
        if (!match.Success || !DateTime.TryParseExact(match.Groups["ts"].Value, TIMESTAMP_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime time))
          continue;

        // Folder stamps are read as local time and then stored as UTC, so ordering and the import
        // boundary stay comparable with journal times. Example: 20230102-030405 at UTC+1 becomes
        // 02:04:05 UTC.
        dumps.Add(new Dump { Folder = folder, Source = Path.GetFileName(folder), FileName = match.Groups["name"].Value, Time = time.ToUniversalTime() });
      }

      result.DumpsFound = dumps.Count;

      DateTime? importedUntil = journal.GetImportedUntil(IMPORT_SOURCE);
      List<Dump> ordered = dumps.OrderBy(x => x.Time).ToList();
      if (ordered.Count == 0)
        return result;

      // If even the newest dump is at or before the boundary, nothing new can come out of it.
      // Returning here also skips reading every header.
      if (importedUntil.HasValue && ordered[ordered.Count - 1].Time <= importedUntil.Value)
      {
        result.AlreadyImported = true;
        return result;
      }

      // the newest usable dump up to the import boundary serves as baseline - its own events fall into
      // the period imported already and are discarded
      List<Dump> selected = new List<Dump>();
      // The baseline is only needed so the first new dump gets diffed against real prior content.
      // Without it, every entry of that dump would show up as changed, and entries missing from it
      // would never be seen as deleted.
      if (importedUntil.HasValue)
        foreach (Dump candidate in ordered.Where(x => x.Time <= importedUntil.Value).Reverse())
          if (_CheckHeader(Path.Combine(candidate.Folder, FileKeychainStorage.HeaderFileName(candidate.FileName)), fingerprint) == null)
          {
            selected.Add(candidate);
            break;
          }

      foreach (Dump dump in ordered.Where(x => !importedUntil.HasValue || x.Time > importedUntil.Value))
      {
        string reason = _CheckHeader(Path.Combine(dump.Folder, FileKeychainStorage.HeaderFileName(dump.FileName)), fingerprint);
        if (reason != null)
          result.Skipped.Add(new KeyValuePair<string, string>(dump.Source, reason));
        else
          selected.Add(dump);
      }

      // The baseline's events are discarded, so it does not count as used.
      result.DumpsUsed = selected.Count(d => !importedUntil.HasValue || d.Time > importedUntil.Value);

      // The baseline alone yields no events. The boundary stays where it is, so the skipped dumps
      // are checked again on the next run.
      if (!selected.Any(d => !importedUntil.HasValue || d.Time > importedUntil.Value))
      {
        // no usable dump newer than the import boundary
        return result;
      }

      List<BackupImportItem> items = new List<BackupImportItem>();
      // Guid keys are compared case-insensitively, so the same entry written with different casing
      // across dumps is not reported as deleted and re-added.
      Dictionary<string, string> last = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      Dictionary<string, string> lastAttachments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      string lastHeader = null;
      DateTime? previousDump = null;
      foreach (Dump dump in selected)
      {
        // events of a dump inside the period imported already are discarded
        List<BackupImportItem> target = !importedUntil.HasValue || dump.Time > importedUntil.Value ? items : new List<BackupImportItem>();

        string headerFile = Path.Combine(dump.Folder, FileKeychainStorage.HeaderFileName(dump.FileName));
        if (lastHeader == null || !_SameBytes(headerFile, lastHeader))
          target.Add(new BackupImportItem
          {
            Kind = KeychainBackupJournal.KIND_HEADER_SAVED,
            SourcePath = headerFile,
            Time = _VersionTime(headerFile, previousDump, dump.Time),
            KnownAt = dump.Time
          });

        Dictionary<string, string> current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> currentAttachments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.GetFiles(dump.Folder))
        {
          string name = Path.GetFileName(file);
          if (FileKeychainStorage.TryParseEntryId(name, dump.FileName, out string guid))
          {
            // A broken entry file is left out of current. If it was present in the previous dump,
            // that entry is reported as deleted in this one.
            if (!_IsEc04(file))
            {
              result.InvalidFiles++;
              AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, "dump import: skipping invalid file " + dump.Source + "/" + name);
              continue;
            }

            current[guid] = file;
          }
          else if (FileKeychainStorage.TryParseAttachmentId(name, dump.FileName, out guid))
          {
            if (!_IsEc04(file))
            {
              result.InvalidFiles++;
              AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, "dump import: skipping invalid file " + dump.Source + "/" + name);
              continue;
            }

            currentAttachments[guid] = file;
          }
        }

        // NEW OR CHANGED ENTRIES
        foreach (KeyValuePair<string, string> entry in current)
        {
          // The byte comparison makes sure an entry that the save rewrote without changes does not
          // produce a new version.
          if (!last.TryGetValue(entry.Key, out string prior) || !_SameBytes(entry.Value, prior))
          {
            target.Add(new BackupImportItem
            {
              Kind = KeychainBackupJournal.KIND_ENTRY_SAVED,
              Guid = entry.Key,
              SourcePath = entry.Value,
              Time = _VersionTime(entry.Value, previousDump, dump.Time),
              KnownAt = dump.Time
            });
          }
        }

        // NEW OR CHANGED ATTACHMENTS
        foreach (KeyValuePair<string, string> entry in currentAttachments)
        {
          if (!lastAttachments.TryGetValue(entry.Key, out string prior) || !_SameBytes(entry.Value, prior))
          {
            target.Add(new BackupImportItem
            {
              Kind = KeychainBackupJournal.KIND_ATTACHMENT_SAVED,
              Guid = entry.Key,
              SourcePath = entry.Value,
              Time = _VersionTime(entry.Value, previousDump, dump.Time),
              KnownAt = dump.Time
            });
          }
        }

        // deletions are detected by comparing two consecutive dumps
        foreach (string guid in last.Keys.Where(g => !current.ContainsKey(g)))
          target.Add(new BackupImportItem { Kind = KeychainBackupJournal.KIND_ENTRY_DELETED, Guid = guid, Time = dump.Time });

        // AN ATTACHMENT THAT DISAPPEARED BUT NOT ITS ENTRY WAS DELETED ON PURPOSE
        foreach (string guid in lastAttachments.Keys.Where(g => !currentAttachments.ContainsKey(g) && current.ContainsKey(g)))
          target.Add(new BackupImportItem { Kind = KeychainBackupJournal.KIND_ATTACHMENT_DELETED, Guid = guid, Time = dump.Time });

        last = current;
        lastAttachments = currentAttachments;
        lastHeader = headerFile;
        previousDump = dump.Time;
      }

      // Always set here, because the earlier check guarantees at least one dump is selected.
      DateTime lastDump = previousDump.Value;

      // entries of the last dump that are neither live nor journaled after it were deleted since then
      List<BackupEvent> events = journal.ReadEvents();

      // deletion time: the first journal event after the last dump, else now
      DateTime importTime = events.Where(e => e.Time > lastDump).Select(e => new DateTime?(e.Time)).Min() ?? DateTime.UtcNow;

      // The trailing deletion check runs only when the newest selected dump lies past the
      // boundary. Otherwise its deletions were already imported.
      foreach (string guid in !importedUntil.HasValue || selected.Last().Time > importedUntil.Value ? last.Keys.ToList() : new List<string>())
      {
        // An entry counts as live when any *_<guid>.spe file exists, whatever its keychain-name
        // prefix. If the live directory is null or missing, every entry is treated as not live.
        bool live = liveKeychainDirectory != null && Directory.Exists(liveKeychainDirectory) && Directory.GetFiles(liveKeychainDirectory, "*_" + guid + ".spe").Length > 0;

        // JOURNALED AFTER THE LAST DUMP
        bool afterDump = events.Any(e => e.Guid != null && string.Equals(e.Guid, guid, StringComparison.OrdinalIgnoreCase)
          && e.Time > lastDump && (e.Kind == KeychainBackupJournal.KIND_ENTRY_SAVED || e.Kind == KeychainBackupJournal.KIND_ENTRY_DELETED));

        if (!live && !afterDump)
          items.Add(new BackupImportItem { Kind = KeychainBackupJournal.KIND_ENTRY_DELETED, Guid = guid, Time = importTime });
      }

      result.EventsWritten = journal.ImportVersions(items);

      // The boundary becomes the newest usable dump, not the newest dump found. Newer dumps that
      // were skipped stay after the boundary and are checked again on the next import.
      journal.SetImportedUntil(IMPORT_SOURCE, selected[selected.Count - 1].Time);

      AppBase.AppBase.Singleton.Logging.Info(LOGTAG, "dump import from " + dumpFolder + ": " + result.DumpsUsed + " of " + result.DumpsFound + " dumps used, " + result.EventsWritten + " events written, " + result.Skipped.Count + " dumps and " + result.InvalidFiles + " files skipped");
      return result;
    }

    /// <summary> Checks one dump header against the generation fingerprint, null = usable, else the reason. </summary>
    private static string _CheckHeader(string header, string fingerprint)
    {
      if (!File.Exists(header))
        return "no_header";

      ContainerSanityResult sanityResult = ContainerSanityCheck.CheckFile(header);
      // A null Magic means the type could not be read, so the check falls through to IsValid and
      // is reported as invalid_header instead of not_ec04.
      if (sanityResult.Magic != null && sanityResult.Magic != "EC04")
        return "not_ec04";

      if (!sanityResult.IsValid)
        return "invalid_header";

      string actual;
      using (FileStream stream = File.OpenRead(header))
        actual = Keychain.GetGenerationFingerprint(stream);

      // A header from another keychain generation would attach foreign versions to this journal.
      // Such dumps are reported and left out.
      if (!string.Equals(actual, fingerprint, StringComparison.OrdinalIgnoreCase))
        return "other_generation";

      return null;
    }

    private static bool _IsEc04(string file)
    {
      ContainerSanityResult sanityResult = ContainerSanityCheck.CheckFile(file);
      return sanityResult.IsValid && sanityResult.Magic == "EC04";
    }

    /// <summary> A dumped version's time: the file's own modification time - but the dump time when the file
    /// was modified after its dump or not after the previous dump. </summary>
    private static DateTime _VersionTime(string file, DateTime? previousDump, DateTime dump)
    {
      DateTime modified = File.GetLastWriteTimeUtc(file);
      // Example: previous dump 10:00, dump 12:00. A file modified at 11:15 keeps 11:15. One
      // modified at 09:00 or at 13:00 gets 12:00.
      if (modified > dump)
        return dump;
      if (previousDump.HasValue && modified <= previousDump.Value)
        return dump;
      return modified;
    }

    private static bool _SameBytes(string a, string b)
    {
      FileInfo fileInfoA = new FileInfo(a);
      FileInfo fileInfoB = new FileInfo(b);
      // Comparing lengths first avoids reading both files in full when the sizes already differ.
      if (fileInfoA.Length != fileInfoB.Length)
        return false;

      return File.ReadAllBytes(a).SequenceEqual(File.ReadAllBytes(b));
    }
  }
}
