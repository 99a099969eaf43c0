/*
 * Keeps a local base folder in step with a folder in cloud storage. It holds one AsyncCloudAccess
 * and finds the cloud base folder, first from an ID cached on disk and otherwise by resolving the
 * path. It then passes refresh and sync down to the base ManagedFolder, which registers folders
 * and files here through AddFile and AddFolder. Most cloud failures are caught and stored as one
 * ranked warning string, which callers clear before cloud work and read afterwards with
 * CheckWarning; a failed cloud refresh falls back to a local-only refresh. Progress is published
 * through StateChanged, always dispatched through the invoker delegate given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

using Quatetec.AppBase;
using Quatetec.Util;

using Newtonsoft.Json;
using System.Net;

namespace Quatetec.Cloud
{
    /// <summary>
    /// Owns its AsyncCloudAccess, whether created here or wrapped around a given service, and
    /// releases it in Dispose.
    /// </summary>
    public class CloudFileManager : IDisposable
    {
        public const string LOGTAG = "SYNC";

        // Warning states returned via CheckWarning() → state.Split('.')[0]
        public const string WARNING_OFFLINE = "offline";
        /// <summary>
        /// Base state for all cloud-side failures; the more specific reasons below start with this
        /// text and a dot.
        /// </summary>
        public const string WARNING_CLOUD_UNREACHABLE = "cloud_unreachable";

        // Specific warning states — all share the "cloud_unreachable" prefix, so callers
        // splitting on '.' still see the base state while others can match the specific reason.
        public const string WARNING_CLOUD_READONLY  = "cloud_unreachable.cloud_readonly";   // tenant serviceReadOnly
        public const string WARNING_CLOUD_NOT_FOUND = "cloud_unreachable.not_found";        // 404
        /// <summary>
        /// Base state for a lost session; _OnAccessAuthLost may set the client_retired sub-state
        /// instead.
        /// </summary>
        public const string WARNING_REFRESH_TOKEN_FAILED = "refresh_token_failed";
        public const string WARNING_REFRESH_TOKEN_CLIENT_RETIRED = "refresh_token_failed.client_retired";
        public const string WARNING_LOCAL_FILE_INVALID = "local_file_invalid";             // local pak unreadable
        public const string WARNING_GENERATION_CONFLICT = "generation_conflict";            // cloud pak newer than local

        /// <summary>
        /// Set once in the private constructor and set to null in Dispose, after which Cloud is
        /// null and IsCloudAuthorized is false.
        /// </summary>
        private AsyncCloudAccess _access;

        private string _localBasePath;
        private string _cloudCompanyBase;
        private string _cloudAppBase;

        // Remembers the most severe operational warning of the current sync cycle so the
        // caller can route the user into the right repair flow.
        // Cleared by CheckWarning(clearWarning: true).
        private string _lastWarning;

        /// <summary>
        /// A new warning replaces the stored one unless it ranks lower; equal ranks replace, so the
        /// last writer wins. Example: with refresh_token_failed stored (rank 3), a later
        /// cloud_unreachable.not_found (rank 1) is ignored, but generation_conflict (rank 4)
        /// replaces it.
        /// </summary>
        public void SetWarning(string warning)
        {
            // Don't let a less severe warning overwrite a more severe one
            if (_lastWarning != null && _WarningPriority(warning) < _WarningPriority(_lastWarning))
            {
                Log("SetWarning: keeping '" + _lastWarning + "', ignoring '" + warning + "'");
                return;
            }
            _lastWarning = warning;
        }

        /// <summary>
        /// Ranks are generation_conflict 4, refresh_token_failed and its sub-states 3,
        /// local_file_invalid 2, and every other string, including offline and all
        /// cloud_unreachable states, 1. The argument must not be null.
        /// </summary>
        private static int _WarningPriority(string warning)
        {
            // Sub-states are ranked by their base state
            int dot = warning.IndexOf('.');
            // Example: "cloud_unreachable.not_found" is ranked as "cloud_unreachable". A dot in
            // the first position is not treated as a separator.
            if (dot > 0) warning = warning.Substring(0, dot);
            if (warning == WARNING_GENERATION_CONFLICT) return 4;
            if (warning == WARNING_REFRESH_TOKEN_FAILED) return 3;
            if (warning == WARNING_LOCAL_FILE_INVALID) return 2;
            return 1;
        }

        /// <summary>
        /// Classifies from the last recorded HTTP status alone, with no exception to inspect.
        /// </summary>
        public static string ClassifyCloudUnreachable()
        {
            return ClassifyCloudUnreachable(null);
        }

        /// <summary>
        /// The checks run in order: not found (the exception type or a 404 status) wins over
        /// read-only (a 403 whose error body names serviceReadOnly), and anything else is the
        /// generic state. The status and body are static values on OAuth2ServiceBase, so they
        /// reflect the most recent recorded response rather than one tied to x.
        /// </summary>
        public static string ClassifyCloudUnreachable(Exception x)
        {
            if (x is CloudItemNotFoundException || OAuth2ServiceBase.LastHttpStatusCode == HttpStatusCode.NotFound)
                return WARNING_CLOUD_NOT_FOUND;

            if (OAuth2ServiceBase.LastHttpStatusCode == HttpStatusCode.Forbidden
                && OAuth2ServiceBase.LastHttpErrorBody != null
                && OAuth2ServiceBase.LastHttpErrorBody.Contains("serviceReadOnly"))
                return WARNING_CLOUD_READONLY;

            // Generic fallback — could be network outage, 4xx auth, 5xx backend etc.
            return WARNING_CLOUD_UNREACHABLE;
        }

        /// <summary>
        /// Returns null when nothing was recorded. By default it also resets the warning so the
        /// next cycle starts empty; pass false to read it without clearing.
        /// </summary>
        public string CheckWarning(bool clearWarning = true)
        {
            var last = _lastWarning;
            if (clearWarning)
                _lastWarning = null;
            return last;
        }

        // Must be called at the START of any sync operation that will hit cloud.
        // Without it, a warning left over by a previous operation would mask new errors.
        public void ClearWarningBeforeWebOperation()
        {
            _lastWarning = null;
        }

        /// <summary>
        /// On not found, the cached cloud folder ID no longer points anywhere. Detaching the base
        /// folder and deleting the ID cache makes EnsureCloudBaseFolderAsync resolve the path again
        /// on the next run.
        /// </summary>
        private void _WarnCloudUnreachable(Exception x)
        {
            var warning = ClassifyCloudUnreachable(x);
            SetWarning(warning);
            if (warning == WARNING_CLOUD_NOT_FOUND)
            {
                Log("cloud item not found — dropping the cached cloud base folder, it is re-resolved on the next sync");
                _base.SetCloudFolder(null);
                if (UseCloudFolderCache)
                    CloudFolderCache.DeleteCache(_localBasePath);
            }
        }
        
        public ManagedFolder Base => _base;

        /// <summary>
        /// The setter normalizes the path with FixPath and, while the local base folder is forced,
        /// creates the directory immediately.
        /// </summary>
        public string LocalBasePath
        {
            get => _localBasePath;
            set
            {
                _localBasePath = FixPath(value);
                if (_forceLocalBaseFolder)
                {
                    Directory.CreateDirectory(_localBasePath);
                }
            }
        }

        public AsyncCloudAccess Access => _access;

        public bool IsCloudAuthorized => (_access != null && _access.IsAuthorized);
        public ICloudServiceAsync Cloud => _access?.Cloud;

        public string CloudCompanyBase => _cloudCompanyBase;
        public string CloudAppBase => _cloudAppBase;

        /// <summary>
        /// With a dedicated app folder, the app base alone is the path; otherwise it is company
        /// base plus "/" plus app base, e.g. "Company" and "App" give "Company/App". Returns null
        /// when not authorized.
        /// </summary>
        public string CloudBasePath =>
            IsCloudAuthorized
                ? (_access.Cloud.HasDedicatedAppFolder ? _cloudAppBase : _cloudCompanyBase + "/" + _cloudAppBase)
                : null;

        /// <summary>
        /// Forwards to the access object; with no access object the getter gives
        /// CancellationToken.None and the setter has no effect.
        /// </summary>
        public CancellationToken CancellationToken
        {
            get => _access?.CancellationToken ?? CancellationToken.None;
            set { if (_access != null) _access.CancellationToken = value; }
        }

        public event EventHandler<StateChangedEventArgs> StateChanged;

        /// <summary>
        /// One instance is created per refresh or sync run and mutated for every progress event, so
        /// a handler that keeps the values must copy them.
        /// </summary>
        public class StateChangedEventArgs : EventArgs
        {
            public string State { get; set; }
            public string SubState { get; set; }
            public int? SubStateItemCount { get; set; }
            public int CurrentSubStateItemNumber { get; set; }

            public StateChangedEventArgs(string state)
            {
                State = state;
                SubState = "";
                SubStateItemCount = null;
                CurrentSubStateItemNumber = 0;
            }

            /// <summary>
            /// Starting a new sub-state resets the item number to 0.
            /// </summary>
            public void Update(string subState, int? itemCount = null)
            {
                SubState = subState;
                SubStateItemCount = itemCount;
                CurrentSubStateItemNumber = 0;
            }

            public void Update(int currentItemNumber)
            {
                CurrentSubStateItemNumber = currentItemNumber;
            }

            /// <summary>
            /// Examples: "Sync All"; with sub-state "Upload" it becomes "Sync All - Upload"; with a
            /// count of 5 and item 2 it becomes "Sync All - Upload (2 / 5)".
            /// </summary>
            public override string ToString()
            {
                string state = State;

                if (string.IsNullOrEmpty(SubState))
                    return state;

                state += " - " + SubState;

                if (!SubStateItemCount.HasValue)
                    return state;

                state += " (" + CurrentSubStateItemNumber.ToString() + " / " + SubStateItemCount.ToString() + ")";

                return state;
            }
        }

        /// <summary>
        /// Runs the given action in whatever context the host chooses; the constructor substitutes
        /// direct invocation when null is passed.
        /// </summary>
        public delegate void InvokeAction(Action fnAction);

        public CloudFileManager(ICloudManagerSettings settings, ICloudFileManagerContainerSettings containerSettings, InvokeAction fnInvoker)
            : this(settings, containerSettings, fnInvoker, new AsyncCloudAccess()) 
        { 
        }

        public CloudFileManager(ICloudManagerSettings settings, ICloudFileManagerContainerSettings containerSettings, InvokeAction fnInvoker, ICloudServiceAsync cloud)
            : this(settings, containerSettings, fnInvoker, new AsyncCloudAccess(cloud)) 
        { 
        }

        /// <summary>
        /// When true, the cloud base folder ID is read from and written to CloudFolderCache in the
        /// local base folder.
        /// </summary>
        public bool UseCloudFolderCache { get; set; } = true;

        // IDs & Pathes
        Dictionary<string, ManagedFolder> _folders = new Dictionary<string, ManagedFolder>();
        /// <summary>
        /// Both maps are keyed by path ID, and the base folder sits under the empty key.
        /// </summary>
        Dictionary<string, ManagedFile> _files = new Dictionary<string, ManagedFile>();

        /// <summary>
        /// Maps a cloud folder ID to its managed folder; AddFolder and RemoveFolder keep it in step
        /// with _folders.
        /// </summary>
        Dictionary<string, ManagedFolder> _cloudfolders = new Dictionary<string, ManagedFolder>();

        // Not synced
        private List<string> _internalFileNamesNotSynced = new List<string> { FileModifiedStorage.FILENAME, CloudFolderCache.FILENAME, FileModifiedStorage.LEGACY_FILENAME, CloudFolderCache.LEGACY_FILENAME, DeletedItems.LEGACY_FILENAME };

        /// <summary>
        /// Taken from ICloudManagerLocalFolderSettings when the settings implement it, otherwise
        /// true.
        /// </summary>
        private bool _forceLocalBaseFolder = true;

        private CloudFileManager(ICloudManagerSettings settings, ICloudFileManagerContainerSettings containerSettings, InvokeAction fnInvoker, AsyncCloudAccess access)
        {
            // Must be set before LocalBasePath, whose setter reads it to decide whether to create
            // the directory.
            _forceLocalBaseFolder = (settings as ICloudManagerLocalFolderSettings)?.ForceLocalBaseFolder ?? true;
            LocalBasePath = settings.LocalBaseFolder;

            _cloudCompanyBase = FixPath(settings.CloudCompanyBase);
            _cloudAppBase = FixPath(settings.CloudAppBase);

            _settings = settings;
            _containerSettings = containerSettings;

            _access = access;
            _access.AuthLost += _OnAccessAuthLost;

            // The base folder is created last, once paths, settings and access are in place, and
            // is registered under the empty path ID.
            _base = ManagedFolder.CreateBase(this);
            _folders[""] = _base;
            // A null invoker becomes inline invocation, so OnStateChanged can always call
            // _fnInvoker.
            _fnInvoker = fnInvoker ?? ((action) => { action(); });
        }

        public event EventHandler AuthLost;

        /// <summary>
        /// Runs when the access object reports lost authorization. The warning has rank 3, so only
        /// a stored generation_conflict survives it; the event is then forwarded to this manager's
        /// own subscribers.
        /// </summary>
        private void _OnAccessAuthLost(object sender, EventArgs e)
        {
            // Mark the warning so the app-level state machine shows the refresh-token-failed UX
            // at the next sync instead of silently retrying.
            // Sub-classification (client_retired vs revoked) drives the UI hint.
            string warning;
            if (_access.LastActionError is RefreshTokenFailedException rtf && rtf.IsClientRetired)
                warning = WARNING_REFRESH_TOKEN_CLIENT_RETIRED;
            else
                warning = WARNING_REFRESH_TOKEN_FAILED;
            Log("AuthLost — setting warning " + warning);
            SetWarning(warning);
            AuthLost?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Unsubscribes before disposing so the access object holds no reference back to this
        /// manager. A second call finds _access null and does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_access != null)
            {
                _access.AuthLost -= _OnAccessAuthLost;
                _access.Dispose();
            }
            _access = null;
        }

        internal int CurrentDepth
        {
            get => _currentDepth;
            set => _currentDepth = value;
        }

        public void Log(string msg)
        {
            AppBase.AppBase.Singleton.Logging.Log(LOGTAG, msg);
        }

        /// <summary>
        /// If the service is not Ready, records offline or cloud_unreachable and refreshes local
        /// content only. Refresh-token, transient and raw network failures also fall back to a
        /// local refresh and return normally; any other exception refreshes locally and is then
        /// rethrown.
        /// </summary>
        public async Task RefreshAsync(int depth = -1, bool doCloudRefresh = true)
        {
            Log("RefreshAsync Start");

            if (doCloudRefresh)
            {
                var onlineState = _GetOnlineState();
                if (onlineState != OnlineState.Ready)
                {
                    Log("RefreshAsync: " + onlineState + ", skipping cloud refresh");
                    SetWarning(onlineState == OnlineState.Offline ? WARNING_OFFLINE : WARNING_CLOUD_UNREACHABLE);
                    doCloudRefresh = false;
                }
            }

            // Created first so that a local-only refresh always has a folder to read.
            if (_forceLocalBaseFolder)
            {
                Directory.CreateDirectory(_localBasePath);
            }
            _currentDepth = 0;
            // A fresh args object per run; OnStateChanged does nothing until one exists.
            _stateChangedArgs = new StateChangedEventArgs("Refresh All");
            OnStateChanged("Ensure Base Folder");

            try
            {
                GetListCloudActionResult foldersmap = null;
                if (doCloudRefresh)
                {
                    // Passing false means a refresh only looks up the base folder and never
                    // creates it; the listing it returns may be null and is passed to the base
                    // refresh.
                    foldersmap = await EnsureCloudBaseFolderAsync(false);
                }

                OnStateChanged("Refresh [" + _currentDepth.ToString() + "]");
                if (doCloudRefresh)
                {
                    await _base.RefreshAsync(depth, foldersmap);
                }
                else
                {
                    _base.RefreshLocalContent(depth);
                }
            }
            catch (RefreshTokenFailedException)
            {
                // This handler sets no warning of its own.
                Log("RefreshAsync: aborting cloud refresh due to RefreshTokenFailedException");
                _base.RefreshLocalContent(depth);
            }
            catch (CloudUnavailableException x)
            {
                // Transient cloud unreachability — continue with the local content.
                Log("RefreshAsync: cloud unreachable (transient): " + x.Message);
                SetWarning(WARNING_CLOUD_UNREACHABLE);
                // Clears the access object's last error so later checks of LastActionError, such
                // as the cache verification in EnsureCloudBaseFolderAsync, do not see this one.
                _access.ClearLastActionError();
                _base.RefreshLocalContent(depth);
            }
            catch (Exception x) when (x is System.Net.Http.HttpRequestException || x is System.IO.IOException)
            {
                // Belt & suspenders: a raw network exception slipped past classification.
                Log("RefreshAsync: unclassified cloud error — continuing locally: " + x.ToString());
                _WarnCloudUnreachable(x);
                _access.ClearLastActionError();
                _base.RefreshLocalContent(depth);
            }
            catch (Exception x)
            {
                // Unexpected cloud-side exception: refresh locally, then propagate.
                Log("RefreshAsync: unhandled cloud error — refreshing locally before rethrow: " + x.Message);
                _base.RefreshLocalContent(depth);
                // A bare throw keeps the original stack trace.
                throw;
            }

            Log("RefreshAsync Done");
            OnStateChanged("Refresh Done");
        }

        /// <summary>
        /// Does nothing and returns null unless an app base is set, the base folder has no cloud
        /// folder yet and the service is Ready. It first tries the cached folder ID and verifies it
        /// with a listing; only that verified path returns a listing. Otherwise it resolves the
        /// path with ForceCloudFolderAsync, sets the base folder's cloud folder, saves the cache
        /// and returns null.
        /// </summary>
        public async Task<GetListCloudActionResult> EnsureCloudBaseFolderAsync(bool doCreate)
        {
            if (!string.IsNullOrEmpty(_cloudAppBase) && !_base.IsCloudAvailable
                && _GetOnlineState() == OnlineState.Ready)
            {
                // A read-only service never creates folders, even when the caller asks for it.
                doCreate &= CanWriteRemote;
                var cloudBasePath = CloudBasePath;

                // Try loading cloud folder ID from cache
                if (UseCloudFolderCache && _access.Cloud != null)
                {
                    var cached = CloudFolderCache.TryLoadCache(_localBasePath, _access.Cloud.Name, cloudBasePath);
                    if (cached != null)
                    {
                        GetListCloudActionResult verifyResult = null;
                        try
                        {
                            Log("EnsureCloudBaseFolderAsync: using cached ID");
                            verifyResult = await _access.GetListAsync(cached.ID);
                        }
                        catch (Exception x)
                        {
                            Log("EnsureCloudBaseFolderAsync: cache verify threw: " + x.Message);
                            // verifyResult stays null → handled below
                        }

                        // The cache is accepted only when the listing came back and the access
                        // object recorded no error.
                        if (verifyResult != null && _access.LastActionError == null)
                        {
                            _base.SetCloudFolder(cached);
                            Log("EnsureCloudBaseFolderAsync: cache valid");
                            return verifyResult;
                        }
                        else
                        {
                            // IMPORTANT: RefreshTokenFailedException is a SESSION problem, not
                            // a property of the cloud folder. Deleting the cache here would
                            // wipe the last known-good folder ID. Preserve the cache
                            // and let the next authorized session verify it normally.
                            var lastError = _access.LastActionError;
                            // Whether the cache is kept or deleted, execution falls through to
                            // resolving the folder by path below.
                            if (lastError is RefreshTokenFailedException
                                || lastError is CloudUnavailableException)
                                Log("EnsureCloudBaseFolderAsync: auth lost / transient error during cache verify — keeping cache");
                            else if (lastError == null)
                                // Cache verify was skipped entirely (not authorized). Keep — a
                                // subsequent authorized session will verify or re-resolve it.
                                Log("EnsureCloudBaseFolderAsync: cloud op skipped (not authorized) — keeping cache");
                            else
                            {
                                Log("EnsureCloudBaseFolderAsync: cache stale, deleting");
                                CloudFolderCache.DeleteCache(_localBasePath);
                            }
                        }
                    }
                }

                Log("EnsureCloudBaseFolderAsync: forcing cloud base folder (doCreate=" + doCreate + ")");
                try
                {
                    var foldersStack = await _access.ForceCloudFolderAsync(cloudBasePath, doCreate);
                    if (foldersStack != null)
                    {
                        // The top of the returned stack is used as the cloud base folder, and its
                        // ID is what gets cached.
                        var cloudBaseFolder = foldersStack.Peek();
                        _base.SetCloudFolder(cloudBaseFolder);

                        // Save cache on success
                        if (UseCloudFolderCache && _access.Cloud != null)
                            CloudFolderCache.SaveCache(_localBasePath, _access.Cloud.Name, cloudBasePath, cloudBaseFolder);
                    }
                    else if (doCreate && IsCloudAuthorized)
                    {
                        // The service was considered online but the base folder could not be
                        // ensured. Surface it so callers can route to the right repair flow.
                        Log("EnsureCloudBaseFolderAsync: could not ensure cloud base folder");
                        // Raised only when creation was requested and the session is authorized,
                        // yet no folder stack came back.
                        SetWarning(WARNING_CLOUD_UNREACHABLE);
                    }
                }
                catch (CloudUnavailableException x)
                {
                    // Transient cloud unreachability — classify instead of throwing.
                    Log("EnsureCloudBaseFolderAsync: cloud unreachable (transient): " + x.Message);
                    SetWarning(WARNING_CLOUD_UNREACHABLE);
                    _access.ClearLastActionError();
                    return null;
                }
                catch (Exception x) when (x is System.Net.Http.HttpRequestException || x is System.IO.IOException)
                {
                    Log("EnsureCloudBaseFolderAsync: unclassified cloud error — continuing without cloud: " + x.ToString());
                    _WarnCloudUnreachable(x);
                    _access.ClearLastActionError();
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false without syncing when not authorized (no warning is set) or when the
        /// service is not Ready (a warning is set). Unlike RefreshAsync, it does no local fallback,
        /// and unlisted exceptions propagate.
        /// </summary>
        public async Task<bool> SyncAsync(int depth)
        {
            Log("SyncAsync");
            if (!IsCloudAuthorized)
            {
                return false;
            }

            var onlineState = _GetOnlineState();
            if (onlineState != OnlineState.Ready)
            {
                Log("SyncAsync: " + onlineState + ", skipping");
                SetWarning(onlineState == OnlineState.Offline ? WARNING_OFFLINE : WARNING_CLOUD_UNREACHABLE);
                return false;
            }

            _stateChangedArgs = new StateChangedEventArgs("Sync All");

            // Created here regardless of the forced-folder setting, which RefreshAsync does
            // honour.
            Directory.CreateDirectory(_localBasePath);

            try
            {
                // The result is discarded; the sync depends on the cloud folder this call sets on
                // the base folder.
                await EnsureCloudBaseFolderAsync(true);
                return await _base.SyncAsync(depth);
            }
            catch (RefreshTokenFailedException)
            {
                Log("SyncAsync: aborting due to RefreshTokenFailedException");
                return false;
            }
            catch (CloudUnavailableException x)
            {
                // Transient cloud unreachability.
                Log("SyncAsync: cloud unreachable (transient): " + x.Message);
                SetWarning(WARNING_CLOUD_UNREACHABLE);
                _access.ClearLastActionError();
                return false;
            }
            catch (Exception x) when (x is System.Net.Http.HttpRequestException || x is System.IO.IOException)
            {
                Log("SyncAsync: unclassified cloud error — skipping sync: " + x.ToString());
                _WarnCloudUnreachable(x);
                _access.ClearLastActionError();
                return false;
            }
        }

        /// <summary>
        /// Null or empty input gives "". Backslashes become slashes, one trailing slash is dropped,
        /// and then the prefix is removed, ignoring case. Example: ("C:\\Data\\App\\", "C:\\Data")
        /// becomes "C:/Data/App/", then "C:/Data/App", then "/App", keeping the leading slash.
        /// </summary>
        public static string FixPath(string path, string removedStart = null)
        {
            if (string.IsNullOrEmpty(path))
                return path ?? "";

            path = path.Replace('\\', '/');
            if (path[path.Length - 1] == '/')
                path = path.Substring(0, path.Length - 1);

            if (removedStart != null)
            {
                removedStart = removedStart.Replace('\\', '/');
                if (path.StartsWith(removedStart, StringComparison.OrdinalIgnoreCase))
                    path = path.Substring(removedStart.Length);
            }
            return path;
        }

        /// <summary>
        /// True when no settings are present.
        /// </summary>
        public bool TrackDeletedItems => (_settings == null || _settings.TrackDeletedItems);
        
        // Is File Managed
        public bool IsFileManaged(string pathID)
        {
            // Only the last name segment of the path ID is checked, in this order: the tombstone
            // file follows TrackDeletedItems, the container file is always managed, internal
            // bookkeeping files never are, and anything else goes to the settings, with everything
            // managed when there are none.
            var name = ManagedItem.GetNameFromPathID(pathID);

            // Tombstone file is not synced unless tracking is enabled
            if (name == DeletedItems.FILENAME)
                return TrackDeletedItems;

            // File container
            if (name == FileContainer.FILENAME)
                return true;

            // internal files
            if (_internalFileNamesNotSynced.Contains(name))
                return false;

            return _settings == null || _settings.IsFileManaged(pathID);
        }

        // File / Folder access
        public void AddFile(ManagedFile file)
        {
            // Replaces any file already registered under the same path ID.
            _files[file.PathID] = file;
        }

        public void RemoveFile(string pathID)
        {
            _files.Remove(pathID);
        }

        public void AddFolder(ManagedFolder folder)
        {
            // A folder is indexed by cloud ID only if it already has a cloud folder when AddFolder
            // runs.
            _folders[folder.PathID] = folder;

            if (folder.CloudFolder != null)
                _cloudfolders[folder.CloudFolder.ID] = folder;
        }

        public void RemoveFolder(string pathID)
        {
            // Uses the folder's current cloud ID to clear the reverse index; an unknown path ID is
            // ignored.
            if (_folders.TryGetValue(pathID, out var folder))
            {
                if (folder.CloudFolder != null)
                    _cloudfolders.Remove(folder.CloudFolder.ID);

                _folders.Remove(pathID);
            }
        }

        // private
        ManagedFolder _base;

        ICloudManagerSettings _settings;
        ICloudFileManagerContainerSettings _containerSettings;

        public ICloudManagerSettings Settings { get => _settings; set => _settings = value; }
        public ICloudFileManagerContainerSettings ContainerSettings { get => _containerSettings; set => _containerSettings = value; }

        StateChangedEventArgs _stateChangedArgs;
        int _currentDepth;

        protected InvokeAction _fnInvoker;

        /// <summary>
        /// Writable unless the service reports read-only; a missing access object or service counts
        /// as writable.
        /// </summary>
        internal bool CanWriteRemote => !(_access?.Cloud?.IsReadOnly ?? false);

        private OnlineState _GetOnlineState()
        {
            var cloud = _access?.Cloud;
            // Without a service, the state comes from OnlineStatus queried with an empty name and
            // false.
            if (cloud == null)
                return OnlineStatus.GetOnlineState("", false);
            return cloud.Availability;
        }

        /// <summary>
        /// Creates the state only when no run is active; it never replaces existing args.
        /// </summary>
        internal void FixState(string state)
        {
            if (_stateChangedArgs == null)
                _stateChangedArgs = new StateChangedEventArgs(state);
        }
        
        /// <summary>
        /// The update and the event both run through the invoker, so a deferring invoker applies
        /// them later. With no subscribers, the state text is logged under CLOUDSTATE instead.
        /// </summary>
        internal void OnStateChanged(string subState, int? itemCount = null)
        {
            if (_stateChangedArgs == null)
                return;

            _fnInvoker(() =>
            {
                _stateChangedArgs.Update(subState, itemCount);
                if (StateChanged == null)
                    AppBase.AppBase.Singleton.Logging.Log("CLOUDSTATE", _stateChangedArgs.ToString());
                StateChanged?.Invoke(this, _stateChangedArgs);
            });
        }
        /// <summary>
        /// Only advances the item number, and does not log when there are no subscribers.
        /// </summary>
        internal void OnStateChanged(int currentItemNumber)
        {
            if (_stateChangedArgs == null)
                return;

            _fnInvoker(() =>
            {
                _stateChangedArgs.Update(currentItemNumber);
                StateChanged?.Invoke(this, _stateChangedArgs);
            });
        }
    }
}
