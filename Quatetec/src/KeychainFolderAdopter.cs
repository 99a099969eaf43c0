using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Quatetec.AppBase;
using Quatetec.Cloud;
using Quatetec.Encryption;

namespace Quatetec
{
  /// <summary>
  /// Uebernimmt einen bestehenden Keychain-Ordner in den lokalen KeychainStore: Sync in einen
  /// Staging-Ordner, danach Austausch gegen den vorhandenen Ordner oder Zusammenfuehrung mit ihm.
  /// </summary>
  public static class KeychainFolderAdopter
  {
    private const string _LOGTAG = "Adopt";
    /// <summary>Sync-Staging-Ordner direkt im Store-Root.</summary>
    private const string _STAGING_PREFIX = ".spm-adopt-";
    private const string _REPLACED_PREFIX = ".spm-replaced-";
    /// <summary>Adoptions running in this process.</summary>
    private static int _runningAdoptions = 0;

    /// <summary>
    /// Uebernimmt den fremden Ordner <paramref name="sourceDir"/> als lokalen Keychain
    /// <paramref name="name"/> (Sync + Swap-In) ODER fuehrt ihn bei
    /// <see cref="AdoptMode.Merge"/> in den bestehenden lokalen Ordner.
    /// </summary>
    /// <param name="name">Keychain-Name (ohne Endung).</param>
    /// <param name="sourceDir">Der fremde Keychain-Ordner (HASH_&lt;name&gt; sitzt direkt darin).</param>
    /// <param name="targetRoot">Der lokale KeychainStore-Root.</param>
    /// <param name="mode">Uebernahme neu anlegen oder in den vorhandenen lokalen Ordner mergen.</param>
    /// <param name="journal">Optionales Ziel fuer Dateiversionen beim Zusammenfuehren.</param>
    /// <returns>Der lokale Keychain-Ordner.</returns>
    public static async Task<string> AdoptAsync(string name, string sourceDir, string targetRoot, AdoptMode mode, IFileVersionSink journal = null)
    {
      if (string.IsNullOrEmpty(name))
        throw new ArgumentNullException("name");
      Directory.CreateDirectory(targetRoot);
      // Clears staging and parked folders left by aborted runs before a new staging folder is
      // created, but only while no other adoption runs in this process, whose live folders they
      // may be. Both prefixes start with a dot, so they cannot equal a keychain name that lacks
      // that prefix.
      if (System.Threading.Interlocked.Increment(ref _runningAdoptions) == 1)
        _RemoveLeftovers(targetRoot);

      // The staging folder sits inside the store root, so the later Directory.Move into place
      // stays on the same volume. A new Guid per run keeps concurrent or abandoned runs apart.
      string staging = Path.Combine(targetRoot, _STAGING_PREFIX + Guid.NewGuid().ToString("N"));
      try
      {
        // The sync into staging passes no version sink. The staging folder is new, so there is
        // nothing to journal.
        await _SyncAsync(name, sourceDir, staging, null).ConfigureAwait(false);
        // A source without the header is rejected before anything local is touched.
        if (!File.Exists(Path.Combine(staging, FileKeychainStorage.HeaderFileName(name))))
          throw new InvalidDataException("Keychain header missing after the transfer");
        // Container-Datei des Quellordners nicht uebernehmen.
        string pak = Path.Combine(staging, "_FileContainer.pak");
        if (File.Exists(pak)) File.Delete(pak);

        string existingMerge = _FindExisting(targetRoot, name);
        // Ein anderer Keychain unter demselben Namen wird nicht gemischt.
        if (existingMerge != null && mode == AdoptMode.Merge)
        {
          string incomingHeader = Path.Combine(staging, FileKeychainStorage.HeaderFileName(name));
          // The header name comes from the folder's actual name, not from name. _FindExisting
          // matches case-insensitively and after NFC normalization, so the two can differ in
          // spelling, for example "work" against "Work".
          string existingHeader = Path.Combine(existingMerge, FileKeychainStorage.HeaderFileName(Path.GetFileName(existingMerge)));
          // This is false when either fingerprint cannot be read, so an unreadable header does not
          // block the merge.
          if (KeychainGeneration.HeadersDiffer(incomingHeader, existingHeader))
            throw new KeychainGenerationConflictException(name, "Keychain '" + name + "' to import and the existing one are different keychains under the same name - not merged.");

          // Takes a snapshot of the existing folder's own deletion markers before the merge. The
          // sync from staging rewrites that record, and own markers would be lost without this
          // copy.
          var ownTombstones = new DeletedItems(existingMerge, existingMerge);

          await _SyncAsync(name, staging, existingMerge, journal).ConfigureAwait(false);

          // Eigene Loeschmarker von vor dem Sync im Ziel wiederherstellen.
          var own = new DeletedItems(existingMerge, existingMerge);
          // Markers from before the sync overwrite any entry the sync wrote for the same key.
          foreach (var key in ownTombstones.GetFilenames())
            own[key] = ownTombstones[key];
          own.Save(true);
          AppBase.AppBase.Singleton.Logging.Info(_LOGTAG, "adopted '" + name + "' (merged into the existing folder)");
          return existingMerge;
        }

        // This is reached in replace mode, or when no local folder of that name exists. In that
        // case existingMerge is null and the folder is only moved in.
        return _SwapIn(targetRoot, staging, name, existingMerge);
      }
      finally
      {
        // This always runs. After a successful swap the staging folder has been moved, so the
        // delete finds nothing.
        _TryDelete(staging);
        System.Threading.Interlocked.Decrement(ref _runningAdoptions);
      }
    }

    /// <summary>Sync-Einstellungen fuer den Quellordner: nur die Dateien des einen Keychains,
    /// keine Unterordner, mit Tombstone-Tracking.</summary>
    private sealed class AdoptSettings : ICloudManagerSettings
    {
      private readonly string _nfcName;
      private readonly IFileVersionSink _sink;

      public AdoptSettings(string name, string localFolder, string sourceFolderName, IFileVersionSink sink)
      {
        // The name is normalized to NFC so that composed and decomposed spellings of the same name
        // match the file names.
        _nfcName = name.Normalize(NormalizationForm.FormC);
        LocalBaseFolder = localFolder;
        // The service is rooted at the source's parent folder, and the source folder's own name
        // acts as the cloud app base.
        CloudAppBase = sourceFolderName;
        _sink = sink;
      }

      public string LocalBaseFolder { get; }
      public string CloudCompanyBase { get { return ""; } }
      public string CloudAppBase { get; }
      /// <summary>
      /// A depth of 0 with no managed folders limits the sync to files directly inside the source
      /// folder.
      /// </summary>
      public int Depth { get { return 0; } }

      public bool IsFileManaged(string pathID)
      {
        string fileName = Quatetec.Cloud.ManagedItem.GetNameFromPathID(pathID).Normalize(NormalizationForm.FormC);
        if (!KeychainInfoEx.KeychainCloudManagerSettings.IsKeychainFile(fileName)) return false;
        // The header must match exactly, and other files must start with "name_". For example,
        // "Work" accepts "Work_…" but not "Workshop_…".
        return string.Equals(fileName, FileKeychainStorage.HeaderFileName(_nfcName), StringComparison.OrdinalIgnoreCase)
            || fileName.StartsWith(_nfcName + "_", StringComparison.OrdinalIgnoreCase);
      }
      public bool IsFolderManaged(string pathID) { return false; }
      public bool ShouldFileBeSynced(ManagedFile file) { return true; }
      public bool ShouldFolderBeSynced(ManagedFolder folder) { return false; }

      public string ValidateFileContent(string fileName, string filePath)
      {
        return KeychainInfoEx.KeychainCloudManagerSettings.ValidateKeychainFileContent(fileName, filePath);
      }

      public bool TrackDeletedItems { get { return true; } }
      public IFileVersionSink FileVersionSink { get { return _sink; } }
    }

    /// <summary>Keine Container: keine Datei wird aufgenommen, Schwelle -1.</summary>
    private sealed class NoContainerSettings : ICloudFileManagerContainerSettings
    {
      public bool IsFileIncluded(ManagedFile file) { return false; }
      /// <summary>
      /// Together with IsFileIncluded returning false, no container is ever built.
      /// </summary>
      public int CreationThreshold { get { return -1; } }
    }

    // =============================  Helfer  ==============================

    private static string _FindExisting(string root, string name)
    {
      // The first directory whose name matches case- and normalization-insensitively is returned.
      foreach (string dir in Directory.GetDirectories(root))
        if (_NamesEqual(Path.GetFileName(dir), name))
          return dir;
      return null;
    }

    /// <summary>Frischen lokalen Keychain in den Store-Root verschieben; der
    /// vorhandene Ordner wird erst danach geloescht.</summary>
    private static string _SwapIn(string root, string staging, string name, string existing)
    {
      string target = Path.Combine(root, name);
      string parked = null;
      if (existing != null)
      {
        parked = Path.Combine(root, _REPLACED_PREFIX + Guid.NewGuid().ToString("N"));
        // The old folder is parked first so the target name is free. If the move-in fails, the
        // catch moves it back.
        Directory.Move(existing, parked);
      }
      try
      {
        Directory.Move(staging, target);
      }
      catch
      {
        if (parked != null) Directory.Move(parked, existing);
        throw;
      }
      // The parked copy is deleted only after the new folder is in place. If the delete fails, it
      // is only logged, and the next run's _RemoveLeftovers removes the folder.
      if (parked != null) _TryDelete(parked);
      AppBase.AppBase.Singleton.Logging.Info(_LOGTAG, "adopted '" + name + "'" + (existing != null ? " (replaced the existing folder)" : ""));
      return target;
    }

    /// <summary>Zurueckgelassene Staging-/Replaced-Ordner aus abgebrochenen Laeufen entfernen.</summary>
    private static void _RemoveLeftovers(string storeRoot)
    {
      foreach (string dir in Directory.GetDirectories(storeRoot))
      {
        string fn = Path.GetFileName(dir);
        if (fn.StartsWith(_STAGING_PREFIX, StringComparison.Ordinal)
         || fn.StartsWith(_REPLACED_PREFIX, StringComparison.Ordinal))
          _TryDelete(dir);
      }
    }

    private static void _TryDelete(string dir)
    {
      try
      {
        if (dir != null && Directory.Exists(dir))
          Directory.Delete(dir, true);
      }
      catch (Exception ex)
      {
        AppBase.AppBase.Singleton.Logging.Exception(_LOGTAG, ex, "KeychainFolderAdopter._TryDelete", Util.LogLevel.Warn);
      }
    }

    private static bool _NamesEqual(string a, string b)
    {
      return string.Equals(a.Normalize(NormalizationForm.FormC),
                           b.Normalize(NormalizationForm.FormC),
                           StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Sync des Quellordners in den lokalen Ordner, mit Tombstone-Tracking.
    /// </summary>
    private static async Task _SyncAsync(string name, string sourceDir, string localDir, IFileVersionSink sink)
    {
      // Trailing separators are trimmed so that GetDirectoryName returns the parent folder. A
      // drive root has no parent and is rejected below.
      sourceDir = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      string sourceRoot = Path.GetDirectoryName(sourceDir);
      if (string.IsNullOrEmpty(sourceRoot) || !Directory.Exists(sourceDir))
        throw new DirectoryNotFoundException("Source folder not usable: " + sourceDir);

      // Eigener Sync-State je Lauf.
      var settings = new AdoptSettings(name, localDir, Path.GetFileName(sourceDir), sink);
      var service = new ServiceLocalFolder(sourceRoot, true, true);
      using (var manager = new CloudFileManager(settings, new NoContainerSettings(), null, service))
      {
        // The folder cache is disabled so that each run reads the source fresh rather than reusing
        // earlier sync state.
        manager.UseCloudFolderCache = false;
        await manager.RefreshAsync(0, true).ConfigureAwait(false);
        await manager.SyncAsync(0).ConfigureAwait(false);
        // Warnings are only logged and do not fail the adoption.
        string warning = manager.CheckWarning(false);
        if (warning != null)
          AppBase.AppBase.Singleton.Logging.Info(_LOGTAG, "sync '" + name + "' " + sourceDir + " -> " + localDir + ": warning " + warning);
      }
    }
  }
}
