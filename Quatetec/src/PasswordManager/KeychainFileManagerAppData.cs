using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Quatetec.AppBase;
using Quatetec.Cloud;

namespace Quatetec.PasswordManager
{
  /// <summary>
  /// Lists older-format keychains, stored as &lt;name&gt;.spm files in the app data folder,
  /// together with their &lt;name&gt;.deleted markers.
  /// </summary>
  public class KeychainFileManagerAppData : System.IDisposable
  {
    private CloudFileManager _cloudFileManager = null;
    private Dictionary<string, KeychainInfo> _keychains = null;
    private KeychainInfo _selectedKeychain = null;
    private ManagedFolder _base = null;

    public Dictionary<string, KeychainInfo> Keychains
    {
      get
      {
        return _keychains;
      }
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

    private System.Threading.CancellationTokenSource _cancellationTokenSource = null;

    /// <summary>
    /// Exposes the CancellationToken of the underlying CloudFileManager. 
    /// Used to cancel ongoing operations like refresh or download. The given token is linked
    /// to a source of this manager, so Cancel stops them too.
    /// </summary>
    public System.Threading.CancellationToken CancellationToken
    {
      get { return _cloudFileManager.CancellationToken; }
      set
      {
        _cancellationTokenSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(value);
        _cloudFileManager.CancellationToken = _cancellationTokenSource.Token;
      }
    }

    public string GetWebURL()
    {
      if (_cloudFileManager.Cloud == null)
      {
        return "";
      }
      // Needs InitAsync to have run; Base.CloudFolder being null throws here.
      return _cloudFileManager.Cloud.GetWebFolderURL(_cloudFileManager.Base.CloudFolder.ID);
    }

    private List<string> _deletedKeychainNames = new List<string>();

    public KeychainFileManagerAppData()
    {
      _keychains = new Dictionary<string, KeychainInfo>();
      _cloudFileManager = new CloudFileManager(new KeychainManagerCloudManagerAppDataSettings(), new KeychainManagerCloudManagerContainerSettings(), delegate (System.Action aAction)
      {
        aAction.Invoke();
      }
      );
    }

    public void Dispose()
    {
      if (_cloudFileManager != null)
      {
        _cloudFileManager.Dispose();
        _cloudFileManager = null;
      }
    }

    public async Task InitAsync()
    {
      // The cloud base folder must exist before Base is read, so _base is set only after the
      // await.
      if (_base == null)
      {
        await _cloudFileManager.EnsureCloudBaseFolderAsync(false);
        _base = _cloudFileManager.Base;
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
        // Returns null instead of an empty dictionary when the base has no cloud file list.
        if (_base.AllCloudFiles == null)
        {
          return null;
        }

        Dictionary<string, CloudFile> cloudFilesDict = new Dictionary<string, CloudFile>();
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
      await _cloudFileManager.RefreshAsync(0, doCloudRefresh);

      // Mark that cloud has been queried once (even if it returned empty results)
      if (doCloudRefresh && _cloudFileManager.IsCloudAuthorized)
      {
        _isInitialCloudRefreshDone = true;
      }

      // The list is rebuilt from scratch on each refresh, unlike KeychainFileManager, which
      // updates entries in place.
      _deletedKeychainNames.Clear();
      _keychains.Clear();

      foreach (var kvp in _base.Files)
      {
        string fileName = kvp.Key;
        // For example "Work.spm" gives the name "Work" and the extension "spm"; the extension
        // check is case-sensitive.
        string keychainName = System.IO.Path.GetFileNameWithoutExtension(fileName);
        string ext = System.IO.Path.GetExtension(fileName).TrimStart('.');

        if (ext == KeychainInfoLegacy.DELETEDMARKER_EXTENSION)
        {
          _deletedKeychainNames.Add(keychainName);
        }
        else if (ext == "spm")
        {
          // A .deleted marker with the same name hides the keychain, and the trailing slash in the
          // key marks it as a deleted item.
          if (_base.Files.ContainsKey(keychainName + "." + KeychainInfoLegacy.DELETEDMARKER_EXTENSION))
          {
            // deleted by other machine
            _base.DeletedItems[keychainName + "/"] = DateTime.MinValue;
          }
          else
          {
            var info = new KeychainInfoLegacy(kvp.Value);
            info.IsInitialCloudRefreshDone = _isInitialCloudRefreshDone;
            _keychains[keychainName] = info;
          }
        }
      }
    }

    private bool _isInitialCloudRefreshDone = false;

    public bool IsInitialCloudRefreshDone
    {
      get { return _isInitialCloudRefreshDone; }
    }

    /// <summary>
    /// Only stores the selection.
    /// </summary>
    public void SelectKeychain(KeychainInfo info)
    {
      _selectedKeychain = info;
    }
  }
}
