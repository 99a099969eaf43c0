/*
 * Wraps one cloud storage service behind a single dispatcher. Each public file or folder method
 * builds a CloudAction and passes it to ExecuteActionAsync. That method checks authorization, maps
 * the action to the matching service call, records cancellation or error in LastActionCancelled
 * and LastActionError, and raises the static ActionCompleted event with the elapsed milliseconds.
 * The active service comes from saved settings, from the constructor, or from a successful
 * connect, and _SetCloud writes the chosen name back to settings. Callers set CancellationToken
 * before calls and use CheckLastAccessResult afterwards to turn the recorded state into an
 * exception.
 */
using Quatetec.AppBase;
using Quatetec.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Quatetec.Cloud
{
    public class AsyncCloudAccess : IDisposable
    {
        const string LOGTAG = "AsyncCloudAccess";

        /// <summary>
        /// ExecuteActionAsync clears both at the start of each authorized call, so they describe
        /// only the most recent dispatched action; the connect methods set them without clearing
        /// them first.
        /// </summary>
        public bool LastActionCancelled { get; protected set; }
        public Exception LastActionError { get; protected set; }

        public event Action<string> LogEvent;
        /// <summary>
        /// Static, so it fires for actions of every instance. It is raised on success and on both
        /// failure paths, but not when a call is skipped for lack of authorization.
        /// </summary>
        public static event Action<CloudAction, long> ActionCompleted;

        const string SETTINGS_KEY_SELECTEDCLOUDSERVICE = "SelectedCloudService";

        /// <summary>
        /// Null means no service is selected, so IsAuthorized is false and ExecuteActionAsync skips
        /// every action.
        /// </summary>
        ICloudServiceAsync _cloud = null;
        public ICloudServiceAsync Cloud { get { return _cloud; } }
        public bool IsAuthorized { get { return _cloud != null && _cloud.IsAuthorized; } }

        /// <summary>
        /// This is the default token until a caller assigns one through the CancellationToken
        /// property, and the same token is passed to every service call and connect.
        /// </summary>
        private CancellationToken _cancellationToken;
        /// <summary>
        /// Set only while ConnectCloudWithCallbackAsync awaits ConnectAsync, so
        /// ProcessAuthCallbackURL can route a callback URL to that service.
        /// </summary>
        private ICloudServiceAsync _pendingAuthCloud = null;

        private List<string> _log = new List<string>();
        private bool _logToAppLogger = true; // should be false for unit tests

        /// <summary>
        /// The explicit accessors keep the backing field private so that only _HandleException
        /// raises it, which happens when a RefreshTokenFailedException is seen.
        /// </summary>
        private event EventHandler _authLost;
        public event EventHandler AuthLost
        {
            add { _authLost += value; }
            remove { _authLost -= value; }
        }

        /// <summary>
        /// Writes to three sinks in order: the in-memory list, the app logger when _logToAppLogger
        /// is set, then LogEvent subscribers.
        /// </summary>
        public void Log(string msg)
        {
            _log.Add(msg);
            if (_logToAppLogger)
            {
                AppBase.AppBase.Singleton.Logging.Log(LOGTAG, msg);
            }
            LogEvent?.Invoke(msg);
        }

        /// <summary>
        /// Restores the service saved under SelectedCloudService in app settings, so
        /// AppBase.Singleton must be set up before construction.
        /// </summary>
        public AsyncCloudAccess()
        {
            _InitCloud();
        }

        /// <summary>
        /// Uses the given service as is and neither reads nor writes settings; a null cloud leaves
        /// the instance unauthorized.
        /// </summary>
        public AsyncCloudAccess(ICloudServiceAsync cloud)
        {
            Log("InitCloud (injected " + (cloud?.Name ?? "null") + ")");
            _cloud = cloud;
        }

        private void _InitCloud()
        {
            Log("InitCloud");
            // A missing key yields SERVICENAME_NONE, so no service is created; a name for which
            // the factory returns null is logged as no cloud available.
            string cloudservicename = AppBase.AppBase.Singleton.Settings.GetValue(SETTINGS_KEY_SELECTEDCLOUDSERVICE, ServiceFactory.SERVICENAME_NONE); //From user settings
            if (cloudservicename != ServiceFactory.SERVICENAME_NONE)
            {
                _cloud = ServiceFactory.Create(cloudservicename);
            }
            if (_cloud != null)
            {
                AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "Create for " + cloudservicename);
            }
            else
            {
                AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "No Cloud available");
            }
        }

        /// <summary>
        /// Only drops the reference: unlike DisconnectCloud it calls no Disconnect and leaves the
        /// saved setting unchanged.
        /// </summary>
        public void Dispose()
        {
            Log("Dispose");
            _cloud = null;
        }

        public CancellationToken CancellationToken { get { return _cancellationToken; } set { _cancellationToken = value; } }

        /// <summary>
        /// Returns null when not authorized, when the service throws, or when the service reports
        /// LastAsyncError; otherwise it stores the service result on the action via SetResult and
        /// returns it. An action type matched by no branch leaves result null and still takes the
        /// success path.
        /// </summary>
        public async Task<CloudActionResult> ExecuteActionAsync(CloudAction action)
        {
            Log(action.ToString());

            // A skipped call returns before the reset, so LastActionError and LastActionCancelled
            // keep the previous action's values.
            if (_SkipBecauseNotAuthorized())
                return null;

            var sw = Stopwatch.StartNew();
            // Without this reset, a stale error from an earlier action would make this one look
            // failed to CheckLastAccessResult.
            _ResetLastAction();

            CloudActionResult result = null;
            try
            {
                // Rename and move share MoveFileAsync or MoveFolderAsync, and rename passes a null
                // new parent; CreateFolder substitutes the service's RootFolderAlias when ParentID
                // is null.
                if (action is GetListCloudAction gl)
                    result = await _cloud.GetListAsync(gl.ParentID, _cancellationToken);
                else if (action is CreateFileCloudAction cf)
                    result = await _cloud.CreateFileAsync(cf.LocalFilePath, cf.Name, cf.ParentID, cf.Modified, _cancellationToken);
                else if (action is UpdateFileCloudAction uf)
                    result = await _cloud.UpdateFileAsync(uf.LocalFilePath, uf.ID, uf.Modified, _cancellationToken);
                else if (action is DownloadFileCloudAction df)
                    result = await _cloud.DownloadFileAsync(df.ID, df.LocalFilePath, _cancellationToken);
                else if (action is DeleteFileCloudAction xf)
                    result = await _cloud.DeleteFileAsync(xf.ID, _cancellationToken);
                else if (action is RenameFileCloudAction rf)
                    result = await _cloud.MoveFileAsync(rf.ID, rf.NewName, null, _cancellationToken);
                else if (action is MoveFileCloudAction mf)
                    result = await _cloud.MoveFileAsync(mf.ID, mf.NewName, mf.NewParentID, _cancellationToken);
                else if (action is CreateFolderCloudAction cfo)
                    result = await _cloud.CreateFolderAsync(cfo.Name, cfo.ParentID ?? _cloud.RootFolderAlias, _cancellationToken);
                else if (action is RenameFolderCloudAction rfo)
                    result = await _cloud.MoveFolderAsync(rfo.ID, rfo.NewName, null, _cancellationToken);
                else if (action is MoveFolderCloudAction mfo)
                    result = await _cloud.MoveFolderAsync(mfo.ID, mfo.NewName, mfo.NewParentID, _cancellationToken);
                else if (action is DeleteFolderCloudAction dfo)
                    result = await _cloud.DeleteFolderAsync(dfo.ID, _cancellationToken);
            }
            catch (Exception ex)
            {
                // OperationCanceledException becomes LastActionCancelled and anything else becomes
                // LastActionError; the action gets copies of both before ActionCompleted fires.
                _HandleException(ex);
                action.Error = LastActionError;
                action.Cancelled = LastActionCancelled;
                ActionCompleted?.Invoke(action, sw.ElapsedMilliseconds);
                return null;
            }

            // Check cloud-level error set on service
            if (_cloud.LastAsyncError != null)
            {
                // A service can report failure through LastAsyncError instead of throwing, and
                // that error is handled exactly like a thrown one, including a
                // TaskCanceledException counting as cancellation.
                _HandleException(_cloud.LastAsyncError);
                action.Error = LastActionError;
                action.Cancelled = LastActionCancelled;
                ActionCompleted?.Invoke(action, sw.ElapsedMilliseconds);
                return null;
            }

            // The result is stored on the action before ActionCompleted fires, so handlers can
            // read it.
            action.SetResult(result);
            Log(action.Type + " done (" + sw.ElapsedMilliseconds + " ms)");
            ActionCompleted?.Invoke(action, sw.ElapsedMilliseconds);

            return result;
        }

        // --- List ---
        public async Task<GetListCloudActionResult> GetListAsync(string parentID)
        {
            // Each wrapper casts the base result to its specific type, and a null from a skipped
            // or failed action casts to null. Callers therefore check LastActionError and
            // LastActionCancelled, or call CheckLastAccessResult, to tell failure apart.
            return (GetListCloudActionResult)await ExecuteActionAsync(new GetListCloudAction(parentID));
        }

        // --- File ---
        public async Task<FileCloudActionResult> CreateFileAsync(string sLocalFilePath, string sName, string sParentID, DateTime tModified)
        {
            return (FileCloudActionResult)await ExecuteActionAsync(new CreateFileCloudAction(sLocalFilePath, sName, sParentID, tModified));
        }

        public async Task<FileCloudActionResult> UpdateFileAsync(string sLocalFilePath, string sID, DateTime tModified)
        {
            return (FileCloudActionResult)await ExecuteActionAsync(new UpdateFileCloudAction(sLocalFilePath, sID, tModified));
        }

        public async Task<DownloadFileCloudActionResult> DownloadFileAsync(string sID, string sLocalFilePath)
        {
            return (DownloadFileCloudActionResult)await ExecuteActionAsync(new DownloadFileCloudAction(sID, sLocalFilePath));
        }

        public async Task<CloudActionResult> DeleteFileAsync(string sID)
        {
            return await ExecuteActionAsync(new DeleteFileCloudAction(sID));
        }

        public async Task<FileCloudActionResult> RenameFileAsync(string sID, string sNewName)
        {
            return (FileCloudActionResult)await ExecuteActionAsync(new RenameFileCloudAction(sID, sNewName));
        }

        public async Task<FileCloudActionResult> MoveFileAsync(string sID, string sNewName, string sNewParentID)
        {
            return (FileCloudActionResult)await ExecuteActionAsync(new MoveFileCloudAction(sID, sNewName, sNewParentID));
        }

        // --- Directory ---
        public async Task<FolderCloudActionResult> CreateFolderAsync(string sFolderName, string sParentID)
        {
            return (FolderCloudActionResult)await ExecuteActionAsync(new CreateFolderCloudAction(sFolderName, sParentID));
        }

        public async Task<FolderCloudActionResult> RenameFolderAsync(string sID, string sNewName)
        {
            return (FolderCloudActionResult)await ExecuteActionAsync(new RenameFolderCloudAction(sID, sNewName));
        }

        public async Task<FolderCloudActionResult> MoveFolderAsync(string sID, string sNewName, string sNewParentID)
        {
            return (FolderCloudActionResult)await ExecuteActionAsync(new MoveFolderCloudAction(sID, sNewName, sNewParentID));
        }

        public async Task<CloudActionResult> DeleteFolderAsync(string sFolderID)
        {
            return await ExecuteActionAsync(new DeleteFolderCloudAction(sFolderID));
        }

        // =====================================================================
        // Auth
        // =====================================================================

        /// <summary>Connect by service name.</summary>
        public async Task<bool> ConnectCloudAsync(string serviceName, ICloudServiceAuthUI authUI)
        {
            // For an unknown service name, an ArgumentException is stored in LastActionError and
            // false is returned, and the current service stays unchanged.
            var cloud = ServiceFactory.Create(serviceName);
            if (cloud == null)
            {
                LastActionError = new ArgumentException("Invalid sericeName " + serviceName);
                return false;
            }
            return await ConnectCloudAsync(cloud, authUI);
        }

        /// <summary>Connect with an injected cloud instance.</summary>
        public async Task<bool> ConnectCloudAsync(ICloudServiceAsync cloud, ICloudServiceAuthUI authUI)
        {
            // A service without ICloudServiceAuthAsync returns false with nothing recorded. A
            // failed connect is recorded as cancelled if the token was cancelled, and otherwise as
            // a generic error, leaving _cloud unchanged. Success replaces and persists the
            // service.
            if (cloud is ICloudServiceAuthAsync authCloud)
            {
                Log("Start Auth");
                bool ok = await authCloud.ConnectAsync(authUI, _cancellationToken);
                if (!ok)
                {
                    if (_cancellationToken.IsCancellationRequested)
                        LastActionCancelled = true;
                    else
                        LastActionError = new Exception("Authorization failed");
                    return false;
                }
                _SetCloud(cloud);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deliver a URI callback URL to the pending auth flow.
        /// </summary>
        public bool ProcessAuthCallbackURL(string url)
        {
            // Returns false when no callback connect is in progress; otherwise the pending service
            // decides whether the URL completes its flow.
            if (_pendingAuthCloud is ICloudServiceAuthAsync authCloud)
                return authCloud.ProcessCallbackURL(url);
            return false;
        }

        /// <summary>
        /// Connect using URI-scheme callback.
        /// While the connection is pending, callback URLs are delivered
        /// via ProcessAuthCallbackURL.
        /// </summary>
        public async Task<bool> ConnectCloudWithCallbackAsync(string serviceName, ICloudServiceAuthUI authUI)
        {
            // Unlike ConnectCloudAsync, an unknown name returns false without setting
            // LastActionError.
            var cloud = ServiceFactory.Create(serviceName);
            if (cloud == null) return false;
            return await ConnectCloudWithCallbackAsync(cloud, authUI);
        }

        public async Task<bool> ConnectCloudWithCallbackAsync(ICloudServiceAsync cloud, ICloudServiceAuthUI authUI)
        {
            _pendingAuthCloud = cloud;
            if (cloud is ICloudServiceAuthAsync authCloud)
            {
                Log("Start Auth (callback)");
                bool ok = await authCloud.ConnectAsync(authUI, _cancellationToken);
                _pendingAuthCloud = null;
                // Failure here records nothing in LastActionError or LastActionCancelled.
                if (ok) _SetCloud(cloud);
                return ok;
            }
            _pendingAuthCloud = null;
            return false;
        }

        public void DisconnectCloud()
        {
            // Null makes _SetCloud disconnect the current auth-capable service and save
            // SERVICENAME_NONE, so a later default-constructed instance starts with no service.
            _SetCloud(null);
        }

        // =====================================================================
        // Folder helpers
        // =====================================================================

        public CloudFolder CreateInitialRootFolder()
        {
            // The root entry is named "/", has the service's RootFolderAlias as ID, an empty
            // ParentID and DateTime.MinValue.
            if (_cloud == null) return null;
            return new CloudFolder("/", DateTime.MinValue, _cloud.RootFolderAlias, "");
        }

        /// <summary>
        /// Returns a stack with the deepest folder on top and a root entry at the bottom: "/A/B"
        /// pushes root, A, then B, so B pops first. It returns null when unauthorized, for an empty
        /// or "/" path, when a listing returns null, or when a segment is missing and doCreate is
        /// false. Blank segments are skipped, so "/ /" yields an empty stack.
        /// </summary>
        public async Task<Stack<CloudFolder>> ForceCloudFolderAsync(string pathID, bool doCreate)
        {
            if (!IsAuthorized) return null;
            Stack<CloudFolder> path = new Stack<CloudFolder>();
            if (string.IsNullOrEmpty(pathID) || pathID == "/") return null;

            string sep = "/";
            string[] segments = pathID.Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries);

            CloudFolder folder = null;
            CloudFolder root = null;

            foreach (string raw in segments)
            {
                // Segments and listed names are both trimmed and NFC-normalized, so composed and
                // decomposed forms of one accented name match.
                string part = raw.Trim().Normalize(System.Text.NormalizationForm.FormC);
                if (part == "") continue;

                // The first iteration lists with a null parent ID; later ones list the folder
                // resolved for the previous segment.
                var list = await GetListAsync(folder?.ID);
                // A recorded cancellation or error is thrown before the null check, so a failed
                // listing raises rather than returning null.
                CheckLastAccessResult(false);
                if (list == null) return null;

                var found = _FindFolderByName(list.Folders, part);
                if (found == null)
                {
                    if (!doCreate) return null;
                    // A null parent ID here makes ExecuteActionAsync create the folder under
                    // RootFolderAlias.
                    var created = await CreateFolderAsync(part, folder?.ID);
                    if (created?.Folder == null)
                    {
                        // Refresh the list in case another process created it
                        var refreshed = await GetListAsync(folder?.ID);
                        found = refreshed == null ? null : _FindFolderByName(refreshed.Folders, part);
                        // The refresh listing resets LastActionError, so this check throws only
                        // for cancellation or the refresh's own error; otherwise null is returned.
                        if (found == null) { CheckLastAccessResult(false); return null; }
                        folder = found;
                    }
                    else folder = created.Folder;
                }
                else folder = found;

                // The root entry is built once, from the first resolved folder, and takes that
                // folder's ParentID as its ID, so the bottom of the stack is the container the
                // path starts in.
                if (root == null)
                {
                    root = CreateInitialRootFolder();
                    root.ID = folder.ParentID;
                    path.Push(root);
                }
                path.Push(folder);
            }

            return path;
        }

        /// <summary>
        /// Returns the first folder whose trimmed NFC name equals nameNfc by ordinal,
        /// case-sensitive comparison, skipping folders with a null Name.
        /// </summary>
        private static CloudFolder _FindFolderByName(IEnumerable<CloudFolder> folders, string nameNfc)
        {
            foreach (var f in folders)
            {
                if (f.Name != null && f.Name.Trim().Normalize(System.Text.NormalizationForm.FormC) == nameNfc)
                    return f;
            }
            return null;
        }

        // =====================================================================
        // Error helpers
        // =====================================================================

        public void CheckLastAccessResult(bool onlyCheckCancelled = false)
        {
            // Cancellation, from either the last action or the token, is checked first and thrown
            // as a plain Exception with message "Cancelled"; with onlyCheckCancelled set,
            // LastActionError is ignored.
            if (LastActionCancelled) throw new Exception("Cancelled");
            if (CancellationToken.IsCancellationRequested) throw new Exception("Cancelled");
            if (onlyCheckCancelled) return;
            if (LastActionError != null) throw LastActionError;
        }

        /// <summary>
        /// Leaves LastActionCancelled as it is.
        /// </summary>
        public void ClearLastActionError() { LastActionError = null; }

        // =====================================================================
        // Private helpers
        // =====================================================================

        private void _ResetLastAction()
        {
            LastActionCancelled = false;
            LastActionError = null;
        }

        private bool _SkipBecauseNotAuthorized()
        {
            if (IsAuthorized) return false;
            Log("Skipping cloud op — not authorized");
            return true;
        }

        private void _HandleException(Exception x)
        {
            if (x is OperationCanceledException)
                LastActionCancelled = true;
            else
                LastActionError = x;

            Log("Error: " + x.Message);

            // If the refresh token was revoked — notify so the UI can prompt re-auth
            if (x is RefreshTokenFailedException)
            {
                Log("RefreshTokenFailedException — firing AuthLost");
                _authLost?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A null cloud disconnects the previous auth-capable service first; switching directly
        /// between two services disconnects neither. The name saved, SERVICENAME_NONE for null, is
        /// what the parameterless constructor reads back.
        /// </summary>
        private void _SetCloud(ICloudServiceAsync cloud)
        {
            if (cloud == null && _cloud != null)
            {
                AppBase.AppBase.Singleton.Logging.Info(LOGTAG, "ConnectCloud Disconnect");
                if (_cloud is ICloudServiceAuthAsync authCloud)
                    authCloud.Disconnect();
            }
            _cloud = cloud;
            string name = cloud?.Name ?? ServiceFactory.SERVICENAME_NONE;
            AppBase.AppBase.Singleton.Logging.Log(LOGTAG, "ConnectCloud Setting Cloud Service " + name);
            AppBase.AppBase.Singleton.Settings.SetValue(SETTINGS_KEY_SELECTEDCLOUDSERVICE, name);
        }
    }
}
