using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Quatetec.AppBase;
using Quatetec.Cloud;
using Quatetec.Encryption;
using Quatetec.Util;

namespace Quatetec.PasswordManager
{
  /// <summary>
  /// Wraps a CloudFileManager over the documents folder and keeps the keychain list keyed by
  /// keychain name; one keychain per subfolder.
  /// </summary>
  public class KeychainFileManager : IDisposable
  {
    public const string LOGTAG = "KeychainManager";
    /// <summary>
    /// Both prefixes start with a dot and differ after "detach", so CleanupDetachLeftovers can
    /// match either with an ordinal StartsWith.
    /// </summary>
    public const string DETACH_STAGING_PREFIX = ".spm-detach-";
    public const string DETACH_TRASH_PREFIX = ".spm-detached-";
    private CloudFileManager _cloudFileManager = null;
    private ManagedFolder _base = null;
    public CloudFileManager CloudFileManager
    {
      get
      {
        return _cloudFileManager;
      }
    }

    /// <summary>
    /// The base <see cref="ManagedFolder"/> of the underlying CloudFileManager.
    /// </summary>
    public ManagedFolder BaseFolder
    {
      get
      {
        return _cloudFileManager.Base;
      }
    }

    /// <summary>
    /// Raised when the underlying <see cref="CloudFileManager"/> reports a loss of authorization.
    /// </summary>
    public event EventHandler AuthLost;



    public string DefaultKeychainName
    {
      get
      {
        // Returns null when no default has been stored; callers treat null and empty alike.
        return AppBase.AppBase.Singleton.SecureSettings.GetValue("DefaultKeychainName", null);
      }
      set
      {
        AppBase.AppBase.Singleton.SecureSettings.SetValue("DefaultKeychainName", value);
      }
    }

    public KeychainInfoEx DefaultKeychainInfo
    {
      get
      {
        string name = DefaultKeychainName;
        if (string.IsNullOrEmpty(name))
        {
          return null;
        }

        // The lookup is case-sensitive, unlike ContainsKeychainName, so a default stored with
        // different casing yields null.
        if (!_keychains.ContainsKey(name))
        {
          return null;
        }

        return _keychains[name];
      }
    }

    private bool _isInitialCloudRefreshDone = false;

    public bool IsInitialCloudRefreshDone
    {
      get { return _isInitialCloudRefreshDone; }
    }

    private Dictionary<string, KeychainInfoEx> _keychains = null;
    public Dictionary<string, KeychainInfoEx> Keychains
    {
      get
      {
        return _keychains;
      }
    }

    /// <summary>
    /// Case-insensitive match: "Work" and "work" count as the same name. Throws on a null name.
    /// </summary>
    public bool ContainsKeychainName(string name)
    {
      string nameLower = name.ToLower();
      foreach (string keychainName in _keychains.Keys)
      {
        if (keychainName.ToLower() == nameLower)
        {
          return true;
        }
      }
      return false;
    }

    public KeychainInfoEx CreateNewKeychain(string name, string password)
    {
      // A name clash returns null instead of throwing, so callers must check the result.
      if (ContainsKeychainName(name))
      {
        return null;
      }

      var keychain = new Keychain();
      string path = System.IO.Path.Combine(_cloudFileManager.LocalBasePath, name);
      keychain.CreateNew(path, name, password);

      // The new keychain is not added to Keychains; it only appears after the next
      // RefreshListAsync.
      var info = new KeychainInfoEx(keychain);

      return info;
    }

    public Dictionary<string, KeychainInfo> GetLocalKeychains()
    {
      Dictionary<string, KeychainInfo> localKeychains = new Dictionary<string, KeychainInfo>();
      foreach (var kvp in _keychains)
      {
        if (kvp.Value.IsAvailable)
        {
          localKeychains[kvp.Key] = kvp.Value;
        }
      }
      return localKeychains;
    }

    private CancellationTokenSource _cancellationTokenSource = null;

    /// <summary>
    /// Exposes the CancellationToken of the underlying CloudFileManager. 
    /// Used to cancel ongoing operations like refresh or download. The given token is linked
    /// to a source of this manager, so Cancel stops them too.
    /// </summary>
    public CancellationToken CancellationToken
    {
      get { return _cloudFileManager.CancellationToken; }
      set
      {
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(value);
        _cloudFileManager.CancellationToken = _cancellationTokenSource.Token;
      }
    }

    private List<string> _deletedKeychainNames = new List<string>();

    private KeychainInfoEx _selectedKeychain = null;

    public KeychainFileManager()
    {
      _keychains = new Dictionary<string, KeychainInfoEx>();
      // The dispatcher delegate runs each action at once on the calling thread.
      _cloudFileManager = new CloudFileManager(new KeychainManagerCloudManagerSettings(), new KeychainManagerCloudManagerContainerSettings(), delegate (System.Action aAction)
      {
        aAction.Invoke();
      }
      );

      // Forwards with this manager as sender, so subscribers never see the CloudFileManager
      // itself.
      _cloudFileManager.AuthLost += (s, e) =>
      {
        AppBase.AppBase.Singleton.Logging.Info(LOGTAG, "AuthLost from CloudFileManager — forwarding (subscribers: " + (AuthLost == null ? "0" : AuthLost.GetInvocationList().Length.ToString()) + ")");
        AuthLost?.Invoke(this, EventArgs.Empty);
      };

      string cloudAuthMsg = "Not connected";
      if (IsCloudAuthorized)
      {
        cloudAuthMsg = "Connected to " + _cloudFileManager.Access.Cloud.DisplayName;
        OAuth2ServiceBase oAuth2Service = _cloudFileManager.Access.Cloud as OAuth2ServiceBase;
        if (oAuth2Service != null)
        {
          cloudAuthMsg += " (Access Token expires: " + oAuth2Service.AccessTokenExpires.ToString() + ")";
        }
      }
      AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "Cloud: " + cloudAuthMsg);

      // Before the first refresh the list holds at most the default keychain, and only if its
      // header file exists on disk.
      if (!string.IsNullOrEmpty(DefaultKeychainName))
      {
        string defaultKeychainPath = Path.Combine(_cloudFileManager.LocalBasePath, DefaultKeychainName, FileKeychainStorage.HeaderFileName(DefaultKeychainName));
        if (File.Exists(defaultKeychainPath))
        {
          _keychains[DefaultKeychainName] = new KeychainInfoEx(defaultKeychainPath);
        }
      }
    }

    public void Dispose()
    {
      if (_cloudFileManager != null)
      {
        _cloudFileManager.Dispose();
        _cloudFileManager = null;
      }
    }

    public string CheckWarning(bool clearWarning = true)
    {
      return _cloudFileManager.CheckWarning(clearWarning);
    }

    public async Task InitAsync()
    {
      // _base is set only here, so DeletedItems, AllCloudFiles and refreshes need InitAsync to
      // have run first.
      bool firstInit = (_base == null);
      _base = _cloudFileManager.Base;
      if (firstInit)
      {
        // first init only: clean up leftovers of an interrupted detach
        CleanupDetachLeftovers(_cloudFileManager.LocalBasePath);
      }

      // On the first init with an authorized cloud, make sure the cloud base folder exists
      if (firstInit && _cloudFileManager.Access.IsAuthorized)
      {
        await _cloudFileManager.EnsureCloudBaseFolderAsync(false);
      }
    }

    /// <summary>
    /// Cancels the operation that runs with the token last set; nothing when none was set.
    /// </summary>
    public void Cancel()
    {
      _cancellationTokenSource?.Cancel();
    }

    public List<string> DeletedKeychainNames
    {
      get { return _deletedKeychainNames; }
    }

    public Dictionary<string, CloudFile> AllCloudFiles
    {
      get
      {
        Dictionary<string, CloudFile> cloudFilesDict = new Dictionary<string, CloudFile>();
        // Files with the same name overwrite each other; the last one enumerated wins.
        foreach (CloudFile cloudFile in _base.AllCloudFiles)
        {
          cloudFilesDict[cloudFile.FileName] = cloudFile;
        }
        return cloudFilesDict;
      }
    }

    // This function is called when the Keychain List Window is opened (Delete a list of Keychains) or when locally updating the list.
    public async Task RefreshListAsync(bool doCloudRefresh = true)
    {
      // Must run before reading _base.Folders, which this refresh fills.
      await _cloudFileManager.RefreshAsync(0, doCloudRefresh);

      // Mark that cloud has been queried once (even if it returned empty results)
      if (doCloudRefresh && _cloudFileManager.IsCloudAuthorized)
      {
        _isInitialCloudRefreshDone = true;
      }

      // TrackDeletedItems is false in KeychainManagerCloudManagerSettings, so with those settings
      // this is always an empty list.
      _deletedKeychainNames = _cloudFileManager.TrackDeletedItems
        ? _base.DeletedItems.GetFilenames()
        : new List<string>();

      // Persist per-subfolder cache of direct children so the next app run can show the
      // keychain list from cache without hitting the cloud.
      if (_cloudFileManager.UseCloudFolderCache
        && _cloudFileManager.Cloud != null
        && _cloudFileManager.CloudBasePath != null)
      {
        List<CloudFolder> subfolders = new List<CloudFolder>();
        foreach (var kv in _base.Folders)
        {
          if (kv.Value.CloudFolder != null)
          {
            subfolders.Add(kv.Value.CloudFolder);
          }
        }
        CloudFolderCache.SaveSubfolderCaches(
          _cloudFileManager.LocalBasePath,
          _cloudFileManager.Cloud.Name,
          _cloudFileManager.CloudBasePath,
          subfolders);
      }

      HashSet<string> desiredNames = new HashSet<string>();

      // Update local keychains: add/update existing ones from _base.Folders
      // A keychain is available if it has a local version OR a cloud version
      foreach (var kvp in _base.Folders)
      {
        string keychainName = kvp.Value.Name;
        // The keychain's own header file lives INSIDE the keychain folder: <docs>/<name>/<header>
        string headerFileName = FileKeychainStorage.HeaderFileName(keychainName);
        string docsDir = AppBase.AppBase.Singleton.MyDocumentsPath;
        // The path is built from MyDocumentsPath, not LocalBasePath; both point to the same folder
        // only through KeychainManagerCloudManagerSettings.
        string keychainFilePath = System.IO.Path.Combine(docsDir, keychainName, headerFileName);

        bool hasCloudFolder = kvp.Value.CloudFolder != null;
        bool hasLocalFile = File.Exists(keychainFilePath);

        // A folder with neither a cloud copy nor a local header is left out and gets removed
        // below.
        if (hasCloudFolder || hasLocalFile)
        {
          desiredNames.Add(keychainName);

          if (_keychains.TryGetValue(keychainName, out KeychainInfoEx existingInfo))
          {
            // Update existing — always refresh CloudFolder
            if (existingInfo.FilePath != keychainFilePath)
            {
              existingInfo.FilePath = keychainFilePath;
            }
            // Set even when null, so a keychain that has left the cloud loses its cloud link.
            existingInfo.CloudFolder = kvp.Value.CloudFolder;
            existingInfo.IsInitialCloudRefreshDone = _isInitialCloudRefreshDone;
          }
          else
          {
            var newInfo = new KeychainInfoEx(keychainFilePath, kvp.Value.CloudFolder);
            newInfo.IsInitialCloudRefreshDone = _isInitialCloudRefreshDone;
            _keychains[keychainName] = newInfo;
          }
        }
      }

      // Remove keychains that are neither local (no header file) nor in the cloud anymore
      List<string> toRemove = _keychains.Keys.Where(k => !desiredNames.Contains(k)).ToList();
      foreach (string key in toRemove)
      {
        _keychains.Remove(key);
      }
    }

    /// <summary>
    /// Detaches the local keychain into a new folder named newName (locally in place):
    /// copies it under the new name into a staging folder, moves the copy into place
    /// and retires the original folder. Leftovers of an interrupted detach are removed
    /// by <see cref="CleanupDetachLeftovers"/>.
    /// </summary>
    public bool DetachLocalKeychain(KeychainInfoEx info, string newName, out string error)
    {
      error = null;
      AppLogging log = AppBase.AppBase.Singleton?.Logging;
      if (info == null) { error = "no keychain"; return false; }
      if (string.IsNullOrEmpty(info.FilePath)) { error = "keychain has no local file"; return false; }
      FileNameValidation validation = Keychain.ValidateKeychainName(newName);
      if (!validation.IsValid) { error = validation.Message; return false; }
      if (ContainsKeychainName(newName)) { error = "a keychain named '" + newName + "' already exists"; return false; }

      string oldName = info.Name;
      // The keychain folder is the parent of the header file; baseDir is one level above that.
      string dirPath = Path.GetDirectoryName(info.FilePath);
      if (string.IsNullOrEmpty(dirPath) || !Directory.Exists(dirPath))
      {
        error = "local keychain folder not found";
        return false;
      }
      string baseDir = Path.GetDirectoryName(dirPath) ?? "";
      string newPath = Path.Combine(baseDir, newName);
      // ContainsKeychainName only checks known names; this also catches a plain folder of that
      // name on disk.
      if (Directory.Exists(newPath)) { error = "folder '" + newName + "' already exists"; return false; }

      // Leftovers are swept first so an earlier failed run cannot hold the staging or trash name.
      CleanupDetachLeftovers(baseDir);
      // Eight hex characters from a new GUID, shared by the staging and trash folders of this one
      // run.
      string stamp = Guid.NewGuid().ToString("N").Substring(0, 8);
      string staging = Path.Combine(baseDir, DETACH_STAGING_PREFIX + stamp);
      string oldPath = Path.Combine(baseDir, DETACH_TRASH_PREFIX + stamp);
      log?.ForceInfo("[DetachKeychain] '" + oldName + "' -> '" + newName + "' dir='" + dirPath + "' staging='" + staging + "'");

      // Phase 1: COPY the source into the staging folder under the new names.
      // On any failure remove the staging, original untouched.
      try
      {
        Directory.CreateDirectory(staging);
        _CopyKeychainFolderRenamed(dirPath, oldName, staging, newName);
        // Validation: the new header must exist in the copy.
        if (!File.Exists(Path.Combine(staging, FileKeychainStorage.HeaderFileName(newName))))
        {
          throw new IOException("header file missing in the copy");
        }
      }
      catch (Exception ex)
      {
        log?.ForceInfo("[DetachKeychain] copy failed, original untouched: " + ex.Message);
        _TryDeleteDirectory(staging);
        error = ex.Message;
        return false;
      }

      // Phase 2: publish the copy under its final name (dir rename).
      try
      {
        // The copy appears under its final name only after it is complete, so an interruption
        // leaves just a .spm-detach- folder.
        Directory.Move(staging, newPath);
      }
      catch (Exception ex)
      {
        log?.ForceInfo("[DetachKeychain] moving the copy into place failed, original untouched: " + ex.Message);
        _TryDeleteDirectory(staging);
        error = ex.Message;
        return false;
      }

      // Phase 3: retire the old folder. On failure undo the copy.
      try
      {
        // Moving the original out fails while its files are open. That is what this step checks
        // before the detach counts as done.
        Directory.Move(dirPath, oldPath);
      }
      catch (Exception ex)
      {
        log?.ForceInfo("[DetachKeychain] original folder is in use, undoing the copy: " + ex.Message);
        try
        {
          // The copy is moved back to the staging name so that a failed delete still leaves a
          // folder the cleanup sweep removes.
          Directory.Move(newPath, staging);
          _TryDeleteDirectory(staging);
        }
        catch (Exception exUndo)
        {
          log?.ForceInfo("[DetachKeychain] could not undo the copy, '" + newName + "' stays: " + exUndo.Message);
        }
        error = "the keychain folder is in use: " + ex.Message;
        return false;
      }
      // The original keychain is already gone from its old name at this point; a failed delete
      // only leaves a .spm-detached- folder.
      _TryDeleteDirectory(oldPath);  // remove now if possible, a leftover gets swept later
      log?.ForceInfo("[DetachKeychain] done -> '" + newPath + "'");
      return true;
    }

    // Names of the files the copy step skips.
    private static readonly HashSet<string> s_detachSkippedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "_Quatetec_LocalModifiedTimes.filesync", "_LocalModifiedTimes.json",
      "_Quatetec_CloudCache.filesync", "_cloudcache.json",
      "_Quatetec_DeletedItems.filesync", "_DeletedItems.json",
      "_FileContainer.pak",
    };

    // Copy + rename-during-copy of a keychain folder: header, info cache, entry and
    // attachment files get the new name, everything else is copied unchanged.
    // Subfolders are copied unchanged.
    private static void _CopyKeychainFolderRenamed(string sourceDir, string oldName, string targetDir, string newName)
    {
      foreach (string src in Directory.GetFiles(sourceDir))
      {
        string fileName = Path.GetFileName(src);
        // Partial downloads are skipped as well.
        if (s_detachSkippedFiles.Contains(fileName) || fileName.EndsWith(".downloading", StringComparison.OrdinalIgnoreCase))
        {
          continue;
        }
        string targetName;
        string key;
        if (string.Equals(fileName, FileKeychainStorage.HeaderFileName(oldName), StringComparison.Ordinal))
        {
          targetName = FileKeychainStorage.HeaderFileName(newName);
        }
        else if (string.Equals(fileName, FileKeychainStorage.InfoCacheFileName(oldName), StringComparison.Ordinal))
        {
          // Name-keyed info cache -> carry over under the new name.
          targetName = FileKeychainStorage.InfoCacheFileName(newName);
        }
        else if (FileKeychainStorage.TryParseEntryId(src, oldName, out key))
        {
          targetName = FileKeychainStorage.EntryFileName(newName, key);
        }
        else if (FileKeychainStorage.TryParseAttachmentId(src, oldName, out key))
        {
          targetName = FileKeychainStorage.AttachmentFileName(newName, key);
        }
        else
        {
          targetName = fileName;  // foreign file: unchanged
        }

        string dst = Path.Combine(targetDir, targetName);
        // Overwrite is false, so two source files that map to the same target name make the copy
        // throw.
        File.Copy(src, dst, false);
        // Keep the original modification time.
        File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
        // Only the size is compared, as a check for a truncated copy.
        if (new FileInfo(dst).Length != new FileInfo(src).Length)
        {
          throw new IOException("incomplete copy of " + fileName);
        }
      }
      foreach (string srcDir in Directory.GetDirectories(sourceDir))
      {
        string dstDir = Path.Combine(targetDir, Path.GetFileName(srcDir));
        Directory.CreateDirectory(dstDir);
        // Subfolders are copied with their original names and no time or size checks.
        _CopyDirectory(srcDir, dstDir);
      }
    }

    private static void _CopyDirectory(string sourceDir, string targetDir)
    {
      foreach (string src in Directory.GetFiles(sourceDir))
      {
        File.Copy(src, Path.Combine(targetDir, Path.GetFileName(src)), false);
      }
      foreach (string srcDir in Directory.GetDirectories(sourceDir))
      {
        string dstDir = Path.Combine(targetDir, Path.GetFileName(srcDir));
        Directory.CreateDirectory(dstDir);
        _CopyDirectory(srcDir, dstDir);
      }
    }

    /// <summary>
    /// Never throws; a failure is only logged and the folder stays for a later sweep.
    /// </summary>
    private static void _TryDeleteDirectory(string dir)
    {
      try
      {
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
      }
      catch (Exception ex)
      {
        AppBase.AppBase.Singleton?.Logging?.Warn(LOGTAG, "DetachLocalKeychain: could not delete " + dir + ": " + ex.Message);
      }
    }

    /// <summary>
    /// Removes the leftovers of an interrupted detach: staging
    /// folders (.spm-detach-*) and old folders (.spm-detached-*).
    /// </summary>
    public static void CleanupDetachLeftovers(string keychainBaseDir)
    {
      // Any error is only logged, so callers such as InitAsync never fail because of cleanup.
      try
      {
        if (string.IsNullOrEmpty(keychainBaseDir) || !Directory.Exists(keychainBaseDir)) return;
        foreach (string entryDir in Directory.GetDirectories(keychainBaseDir))
        {
          string name = Path.GetFileName(entryDir);
          if (name.StartsWith(DETACH_STAGING_PREFIX, StringComparison.Ordinal) || name.StartsWith(DETACH_TRASH_PREFIX, StringComparison.Ordinal))
          {
            AppBase.AppBase.Singleton?.Logging?.Info(LOGTAG, "DetachLocalKeychain: removing leftover " + name);
            _TryDeleteDirectory(entryDir);
          }
        }
      }
      catch (Exception ex)
      {
        AppBase.AppBase.Singleton?.Logging?.Warn(LOGTAG, "CleanupDetachLeftovers: " + ex.Message);
      }
    }

    public async Task<bool> DeleteKeychainAsync(KeychainInfoEx info, bool deleteOnlyLocalCopy)
    {
      AppLogging log = AppBase.AppBase.Singleton?.Logging;
      log?.ForceInfo("[DeleteKeychain] enter info=" + (info == null ? "<null>" : "'" + info.Name + "' file='" + info.FilePath + "'") + " localOnly=" + deleteOnlyLocalCopy + " baseNull=" + (_base == null));
      if (info == null)
      {
        log?.ForceInfo("[DeleteKeychain] info is null -> abort");
        return false;
      }
      ManagedFolder folder = _base?.GetFolder(info.Name);
      log?.ForceInfo("[DeleteKeychain] folder=" + (folder == null ? "<null>" : "found") + " localInfo=" + (folder?.LocalInfo == null ? "<null>" : folder.LocalInfo.FullName));
      // Only a diagnostic check; execution continues when folder is null and the local path falls
      // back to the file's folder.
      Diag.Check(folder != null, "DeleteKeychain: no tracked ManagedFolder for '" + info.Name + "'");

      if (deleteOnlyLocalCopy)
      {
        // Delete the local folder; fall back to the folder of the keychain file.
        DirectoryInfo localDir = folder?.LocalInfo;
        if (localDir == null && !string.IsNullOrEmpty(info.FilePath))
        {
          string dir = Path.GetDirectoryName(info.FilePath);
          if (!string.IsNullOrEmpty(dir)) localDir = new DirectoryInfo(dir);
        }
        log?.ForceInfo("[DeleteKeychain] localDir=" + (localDir == null ? "<null>" : "'" + localDir.FullName + "' exists=" + localDir.Exists));
        // Deletes the whole folder recursively; a folder that is already gone still counts as
        // success.
        if (localDir != null && localDir.Exists) localDir.Delete(true);
        log?.ForceInfo("[DeleteKeychain] local delete done");
        return true;
      }
      else
      {
        if (folder == null)
        {
          log?.ForceInfo("[DeleteKeychain] no folder for cloud delete -> abort");
          return false;
        }

        // The cloud branch does not touch the local folder.
        bool deleted = await _base.DeleteSubFolderDirectAsync(folder);
        log?.ForceInfo("[DeleteKeychain] direct cloud delete done, success=" + deleted);
        return deleted;
      }
    }

    public bool IsCloudAuthorized
    {
      get { return _cloudFileManager.IsCloudAuthorized; }
    }

    public string CloudName
    {
      get
      {
        if (_cloudFileManager.Cloud == null)
        {
          return "";
        }

        return _cloudFileManager.Cloud.Name;
      }
    }

    public string CloudDisplayName
    {
      get
      {
        if (_cloudFileManager.Cloud == null)
        {
          return "None";
        }

        return _cloudFileManager.Cloud.DisplayName;
      }
    }



    public KeychainInfoEx SelectedKeychain
    {
      get
      {
        return _selectedKeychain;
      }
      set
      {
        _selectedKeychain = value;
      }
    }

    public void SelectKeychain(KeychainInfoEx info)
    {
      _selectedKeychain = info;
    }

    public string GetWebURL(KeychainInfoEx info)
    {
      // If local-only keychain (no cloud folder), return empty
      if (info.CloudFolder == null)
      {
        return "";
      }
      // Throws when a CloudFolder is set but Cloud is null.
      return _cloudFileManager.Cloud.GetWebFolderURL(info.CloudFolder.ID);
    }
  }

}
