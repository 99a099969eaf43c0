/*
 * Builds and holds the merged, name-keyed list of keychains by combining two keychain file
 * managers with entries registered in Windows registry profiles. One manager covers the documents
 * folder and the other AppData. InitAsync prepares both managers. RefreshAsync refreshes them and
 * merges their results with the registry entries by a fixed precedence. It then drops names that
 * have deletion markers, reuses the selected instance where it matches, and rebuilds both the
 * lookup dictionary and the sorted list. The cancellation token is shared by both managers, and
 * Dispose releases and clears them.
 */
using Quatetec.AppBase;
using Quatetec.Cloud;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Quatetec.Encryption;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Quatetec
{
    public class KeychainListWindows
    {
        public delegate void InvokeAction(Action fnAction);

        private const string LOGTAG = "KeychainList";
        private Quatetec.PasswordManager.KeychainFileManager _keychainManager;
        private Quatetec.PasswordManager.KeychainFileManagerAppData _keychainManagerAppData;
        private KeychainInfoEx _selectedKeychainInfo;
        /// <summary>
        /// Replaced with a new dictionary on every RefreshAsync; _keychainsList holds the same
        /// entries sorted by name.
        /// </summary>
        private Dictionary<string, KeychainInfo> _keychains = new Dictionary<string, KeychainInfo>();
        private List<KeychainInfo> _keychainsList = new List<KeychainInfo>();
        private List<string> _deletedKeychainNames = new List<string>();
        private bool _isRefreshListInProgress;

        /// <summary>
        /// Returns the live list object; RefreshAsync clears and refills it in place, so a held
        /// reference sees each refresh.
        /// </summary>
        public List<KeychainInfo> KeychainsList { get { return _keychainsList; } }
        /// <summary>
        /// Only the documents manager's warning is consulted; the result is null once that manager
        /// has been disposed.
        /// </summary>
        public string CheckWarning(bool clearWarning = true) { return _keychainManager?.CheckWarning(clearWarning); }

        // Profile generation that is always read
        private const int LEGACY_PROFILES_GENERATION = 22;

        public KeychainListWindows()
        {
            _keychainManager = new Quatetec.PasswordManager.KeychainFileManager();
            _keychainManagerAppData = new Quatetec.PasswordManager.KeychainFileManagerAppData();
        }

        public void Dispose()
        {
            if (_keychainManager != null)
            {
                _keychainManager.Dispose();
                _keychainManager = null;
            }
            if (_keychainManagerAppData != null)
            {
                _keychainManagerAppData.Dispose();
                _keychainManagerAppData = null;
            }
        }

        /// <summary>
        /// Unknown names give null rather than throwing; the content reflects the last completed
        /// RefreshAsync.
        /// </summary>
        public KeychainInfo GetKeychain(string name)
        {
            if (_keychains.ContainsKey(name))
            {
                return _keychains[name];
            }
            else
                return null;
        }

        /// <summary>
        /// Legacy entries get a fixed placeholder string instead of a URL. Any other entry that is
        /// not KeychainInfoEx is answered by the AppData manager without passing the entry, while a
        /// KeychainInfoEx goes to the documents manager.
        /// </summary>
        public string GetWebURL(KeychainInfo info)
        {
            if (info is KeychainInfoLegacy)
                return "not_supported_for_legacy_keychains";

            if (!(info is KeychainInfoEx))
                return _keychainManagerAppData.GetWebURL();

            return _keychainManager.GetWebURL(info as KeychainInfoEx);
        }

        public KeychainInfoEx SelectedKeychainInfo
        {
            get { return _selectedKeychainInfo; }
            set
            {
                if (value == null)
                {
                    _selectedKeychainInfo = null;
                    return;
                }

                if (_selectedKeychainInfo != value)
                {
                    _selectedKeychainInfo = value;
                }
            }
        }

        /// <summary>
        /// The getter reads the documents manager only; the setter pushes the same token to both
        /// managers so a cancel reaches either refresh.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get
            {
                return _keychainManager.CancellationToken;
            }
            set
            {
                _keychainManager.CancellationToken = value;
                _keychainManagerAppData.CancellationToken = value;
            }
        }


        public bool IsRefreshListInProgress
        {
            get { return _isRefreshListInProgress; }
        }

        /// <summary>
        /// Initialises the documents manager before the AppData one; RefreshAsync calls this on
        /// every run.
        /// </summary>
        public async Task InitAsync(bool force = false)
        {
            await _keychainManager.InitAsync();
            await _keychainManagerAppData.InitAsync();
        }

        public async Task RefreshAsync(bool doCloudRefresh = false, bool fAfterFindAllFiles = false)
        {
            // Cleared in the finally block, so the flag also drops back to false when any step
            // throws.
            _isRefreshListInProgress = true;

            try
            {
                await InitAsync();

                await _keychainManager.RefreshListAsync(doCloudRefresh);
                await _keychainManagerAppData.RefreshListAsync(doCloudRefresh);

                // Merge deleted markers from both managers (MyDocuments + AppData)
                _deletedKeychainNames = _keychainManager.DeletedKeychainNames;
                var appDataDeleted = _keychainManagerAppData.DeletedKeychainNames;
                // Union builds a new list without duplicates, so the documents manager's own list
                // is not modified.
                _deletedKeychainNames = _deletedKeychainNames.Union(appDataDeleted).ToList();

                // Precedence, lowest to highest: documents scan, then AppData scan for names not
                // yet present, then registry legacy entries for names still missing, and finally
                // registry new-format entries, which override or update whatever is there.
                var onlyDirectKeychainsList = new Dictionary<string, KeychainInfo>();

                foreach (var oneKeychainInfo in _keychainManager.Keychains)
                    onlyDirectKeychainsList[oneKeychainInfo.Key] = oneKeychainInfo.Value;

                // add missing AppData keychains (only if name not already present)
                foreach (var oneKeychainInfo in _keychainManagerAppData.Keychains)
                {
                    if (!onlyDirectKeychainsList.ContainsKey(oneKeychainInfo.Key))
                        onlyDirectKeychainsList[oneKeychainInfo.Key] = oneKeychainInfo.Value;
                }

                // Registry entries get their cloud items resolved before merging, so whichever of
                // them win carry those items into the list.
                Dictionary<string, KeychainInfo> keychains = _GetKeychainsFromProfile();
                _SetCloudInfoToRegistryKeychains(keychains);

                //First take the legacy format entries from registry
                //Only if not already present from manager scan
                foreach (var oneKeychainInfo in keychains)
                {
                    if(oneKeychainInfo.Value.UseNewEncryptionFormat == false 
                        && onlyDirectKeychainsList.ContainsKey(oneKeychainInfo.Key) == false)
                        onlyDirectKeychainsList[oneKeychainInfo.Key] = oneKeychainInfo.Value;
                }

                foreach (var oneKeychainInfo in keychains)
                {
                    //Now replace with entries of new encryption type (has priority on normal scan)
                    if (oneKeychainInfo.Value.UseNewEncryptionFormat)
                    {
                        if (onlyDirectKeychainsList.ContainsKey(oneKeychainInfo.Key))
                        {
                            if(onlyDirectKeychainsList[oneKeychainInfo.Key] is KeychainInfoEx)
                            {
                                //Both KeychainInfoEx: we keep the keychain from the manager scan but take over the file path
                                onlyDirectKeychainsList[oneKeychainInfo.Key].FilePath = oneKeychainInfo.Value.FilePath;
                            }
                            else
                            {
                                //Manager scan found a legacy keychain file: registry entry wins
                                onlyDirectKeychainsList[oneKeychainInfo.Key] = oneKeychainInfo.Value;
                            }
                        }
                        else
                        {
                            onlyDirectKeychainsList[oneKeychainInfo.Key] = oneKeychainInfo.Value;
                        }
                    }
                }

                _keychains = new Dictionary<string, KeychainInfo>();
                _keychainsList.Clear();

                foreach (KeyValuePair<string, KeychainInfo> oneKeyValuePair in onlyDirectKeychainsList)
                {
                    // Skip deleted keychains
                    if (_deletedKeychainNames.Contains(oneKeyValuePair.Key))
                    {
                        continue;
                    }

                    // If there is currently selected KeychainInfo instance, use that
                    bool bUseSelectedKeychainInfo = false;

                    // The selected instance is reused only when its FilePath equals the entry's
                    // path. That check runs only if its Name matches the key or its
                    // UseNewEncryptionFormat equals the entry's. Reuse keeps the object held as
                    // SelectedKeychainInfo, and when both are KeychainInfoEx it takes over the
                    // scanned cloud item.
                    if (_selectedKeychainInfo != null)
                    {
                        if(_selectedKeychainInfo.Name == oneKeyValuePair.Key || _selectedKeychainInfo.UseNewEncryptionFormat == oneKeyValuePair.Value.UseNewEncryptionFormat)
                        {
                            bUseSelectedKeychainInfo = _selectedKeychainInfo.FilePath == oneKeyValuePair.Value.FilePath;
                        }
                    }

                    if (bUseSelectedKeychainInfo)
                    {
                        KeychainInfoEx exInfo = oneKeyValuePair.Value as KeychainInfoEx;
                        KeychainInfoEx selectedInfo = _selectedKeychainInfo;

                        if(exInfo != null && selectedInfo != null)
                        {
                            selectedInfo.CloudItem = exInfo.CloudItem;
                        }

                        // Stored under the selected instance's own Name rather than the dictionary
                        // key, so when the two differ the entry appears under that Name.
                        _keychains[_selectedKeychainInfo.Name] = _selectedKeychainInfo;
                        _keychainsList.Add(_selectedKeychainInfo);
                    }
                    else
                    {
                        _keychains[oneKeyValuePair.Key] = oneKeyValuePair.Value;
                        _keychainsList.Add(oneKeyValuePair.Value);
                    }
                }

                // Null entries sort first; names are compared with string.CompareTo, which uses
                // the current culture.
                _keychainsList.Sort((x, y) => {
                    if (x == null && y == null) return 0;
                    if (x == null) return -1;
                    if (y == null) return 1;
                    return x.Name.CompareTo(y.Name);
                });
            }
            finally
            {
                _isRefreshListInProgress = false;
            }
        }

        /// <summary>
        /// Does nothing unless the documents manager is cloud-authorized. It then flags every
        /// registry entry as having had its initial cloud refresh, which lets a legacy entry's
        /// BasicSyncState leave Pending. Only entries that already carry a cloud item get it
        /// re-resolved: Documents keychains by Name among the base folder's subfolders, all others
        /// by Name among the AppData manager's cloud files. Without a match, the existing item is
        /// kept.
        /// </summary>
        private void _SetCloudInfoToRegistryKeychains(Dictionary<string, KeychainInfo> fromProfile)
        {
            if (_keychainManager.IsCloudAuthorized)
            {
                foreach (KeychainInfo info in fromProfile.Values)
                {
                    info.IsInitialCloudRefreshDone = true;

                    if (info.CloudItem != null)
                    {
                        CloudItem cloudItem = null;

                        if (info.Location == KeychainLocation.Documents)
                        {
                            // DOCUMENTS keychain stored in cloud root: we can look up directly in _keychainManager.Folders for the folder
                            if (_keychainManager.BaseFolder.Folders.ContainsKey(info.Name))
                            {
                                ManagedFolder mFolder = _keychainManager.BaseFolder.Folders[info.Name];
                                if (mFolder.CloudFolder != null)
                                {
                                    cloudItem = mFolder.CloudFolder;
                                }
                            }
                        }
                        else
                        {
                            // APPDATA keychain in cloud: we can look up direcly in _keychainManagerAppData.CloudFiles for the file
                            if (_keychainManagerAppData.AllCloudFiles.ContainsKey(info.Name))
                            {
                                cloudItem = _keychainManagerAppData.AllCloudFiles[info.Name];
                            }
                        }

                        if(cloudItem != null)
                        {
                            info.CloudItem = cloudItem;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the selection first when it is this same instance, so RefreshAsync cannot reuse
        /// the detached object as the selected entry.
        /// </summary>
        public bool DetachLocalKeychain(KeychainInfoEx info, string newName, out string error)
        {
            if (_selectedKeychainInfo == info)
                _selectedKeychainInfo = null;

            return _keychainManager.DetachLocalKeychain(info, newName, out error);
        }

        public async Task<bool> DeleteKeychainAsync(KeychainInfoEx info, bool deleteOnlyLocalCopy)
        {
            return await _keychainManager.DeleteKeychainAsync(info, deleteOnlyLocalCopy);
        }

        /// <summary>
        /// The documents folder (SpecialFolder.Personal) joined with a fixed subfolder name.
        /// </summary>
        protected string _GetLocalDefaultPathNew()
        {
            string sDocuments = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Path.Combine(sDocuments, "Quatetec Password Manager");
        }

        /// <summary>
        /// The roaming ApplicationData folder, then the publisher name from the app manifest, then
        /// "Keychains"; _DetermineLocation and the marker helpers classify and write against this
        /// same path.
        /// </summary>
        public static string GetAppDataKeychainsPath()
        {
            string sAppData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            return Path.Combine(sAppData, AppBase.AppBase.Singleton.Manifest.AppBasePublisher, "Keychains");
        }

        /// <summary>
        /// Searches all subdirectories for files matching the storage's header pattern; a missing
        /// folder gives an empty array.
        /// </summary>
        protected string[] _GetKeychainsFromLocalDefaultNew()
        {
            List<string> items = new List<string>();

            string sPath = GetAppDataKeychainsPath();
            if (!System.IO.Directory.Exists(sPath))
                return items.ToArray();

            string[] each = System.IO.Directory.GetFiles(sPath, FileKeychainStorage.HeaderSearchPattern(), SearchOption.AllDirectories);
            if (each == null)
                return items.ToArray();

            return each;
        }

        /// <summary>
        /// Same search as above but limited to the top folder, so keychains kept in subfolders are
        /// not returned.
        /// </summary>
        protected string[] _GetKeychainsFromLocalDefault()
        {
            string sPath = GetAppDataKeychainsPath();

            if (!System.IO.Directory.Exists(sPath))
                return (new string[0]);

            string[] each = System.IO.Directory.GetFiles(sPath, FileKeychainStorage.HeaderSearchPattern(), SearchOption.TopDirectoryOnly);
            if (each == null)
            {
                List<string> items = new List<string>();
                return items.ToArray();
            }

            return each;
        }

        /// <summary>
        /// Lazily yields the legacy-generation path first, and the current generation's path only
        /// when it is higher. For example, current generation 25 yields the paths for 22 and 25,
        /// while 22 or lower yields only 22. The product-base id "SPM" selects one product segment
        /// in the path, and any other id selects the other.
        /// </summary>
        public IEnumerable<string> ProfilesRegPaths
        {
            get
            {
                string sProdBaseId = AppBase.AppBase.Singleton.GetProdBaseId();
                string sName = sProdBaseId == "SPM" ? "PasswordManager" : "PrivacySuite";

                string GetRegPath(int iGen)
                {
                    return "Software\\Quatetec\\" + sName + "\\" + iGen.ToString() + "\\Profiles\\";
                }

                yield return GetRegPath(LEGACY_PROFILES_GENERATION);

                int iGeneration = AppBase.AppBase.Singleton.GetGenerationByProdId();
                if (iGeneration > LEGACY_PROFILES_GENERATION)
                    yield return GetRegPath(iGeneration);
            }
        }

        /// <summary>
        /// Paths are read in ProfilesRegPaths order into one dictionary, so a name present in both
        /// generations ends up with the newer generation's entry.
        /// </summary>
        private Dictionary<string, KeychainInfo> _GetKeychainsFromProfile()
        {
            Dictionary<string, KeychainInfo> items = new Dictionary<string, KeychainInfo>();

            foreach (var sRegPath in ProfilesRegPaths)
                _ReadKeychainsFromProfilePath(sRegPath, items);

            return items;
        }

        /// <summary>
        /// Reads keychain entries from one profile tree and adds them to the dictionary
        /// </summary>
        private void _ReadKeychainsFromProfilePath(string sRegPath, Dictionary<string, KeychainInfo> items)
        {
            bool writable = false;
            RegistryKey profilAppRegKey = null;

            try
            {
                AppBase.AppBase.Singleton.Logging.Log("Reading from Profile: " + sRegPath);
                profilAppRegKey = Registry.CurrentUser.OpenSubKey(sRegPath, writable);

                if (profilAppRegKey == null)
                {
                    AppBase.AppBase.Singleton.Logging.Warn(LOGTAG, "GetKeychainsFromProfile. Invalid key: " + sRegPath);
                    return;
                }

                // Each value name is the keychain name and its data the file path; values whose
                // file does not exist or whose extension is not exactly ".spm" are skipped.
                foreach (string name in profilAppRegKey.GetValueNames())
                {
                    string path = profilAppRegKey.GetValue(name).ToString();

                    if (!File.Exists(path) || Path.GetExtension(path) != ".spm")
                        continue;

                    // The file's own encryption type decides between KeychainInfoEx and
                    // KeychainInfoLegacy; a repeated name overwrites the earlier entry.
                    if (KeychainInfo.GetEncryptionType(path) == KeychainInfo.NEW_ENCRYPTION)
                    {
                        items[name] = new KeychainInfoEx(path);
                    }
                    else
                    {
                        items[name] = new KeychainInfoLegacy(path);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception ends reading of this path but keeps the entries already added, and
                // the caller still goes on to the next profile path.
                AppBase.AppBase.Singleton.Logging.Exception(LOGTAG, ex, "Reading profiles");
            }
            finally
            {
                // Closes the key on every exit, including the early return for a missing key.
                if (profilAppRegKey != null)
                    profilAppRegKey.Close();
            }
        }
    }
}
