/*
 * Implements a OneDrive backend on Microsoft Graph on top of the shared OAuth2 base, confined to
 * the app's special approot folder. The constructor sets the scope, the endpoint URLs and a
 * redirect that depends on the platform. It also adds PKCE: BuildAuthorizationUrl creates the code
 * verifier, and the token exchange sends it back later. Each public operation calls PrepareAsync
 * first, then addresses items by id under /me/drive/items. It resolves a null or empty parent to
 * the approot id, which is fetched once and cached per instance. It maps driveItem JSON through
 * _GetItemInfo, and on any exception it stores that exception in _lastAsyncException and returns
 * null. Uploads use a single PUT up to 4 MiB and a chunked upload session above that.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Quatetec.Cloud
{
    /// <summary>
    /// Instances hold per-account state: tokens, the PKCE verifier and the cached approot id.
    /// </summary>
    public class ServiceMicrosoft : OAuth2ServiceBase
    {
        #region CONSTANTS

        public const string SERVICENAME = "Microsoft";
        public const string SERVICEDISPLAYNAME = "OneDrive";

        const string _rootUrl = "https://graph.microsoft.com/v1.0/me";

        // Test-only override of the requested scope string. Never set this in shipping code.
        public static volatile string DiagnosticScopeOverride = null;

        // OneDrive caps the single-request upload at 4 MiB; above that the resumable
        // createUploadSession flow is mandatory.
        const long DIRECT_PUT_MAX_SIZE = 4 * 1024 * 1024;
        // Chunk size for the resumable upload. Must be a multiple of 320 KiB per Graph.
        const int RESUMABLE_CHUNK_SIZE = 10 * 1024 * 1024;

        #endregion

        #region OAuth2ServiceBase implementation

        /// <summary>
        /// OneDrive writes go through the special appfolder (drive/special/approot), which is
        /// a folder this app owns outright.
        /// </summary>
        public override bool HasDedicatedAppFolder { get { return true; } }
        public override string GetWebFolderURL(string sFolderID)
        {
            // The id is appended as it is, without escaping.
            return "https://onedrive.live.com/?id=" + sFolderID;
        }

        public ServiceMicrosoft(string clientId, string clientSecret)
          : base(SERVICENAME, clientId, clientSecret, false, false)
        {
            // Files.ReadWrite.AppFolder grants access to the app's own dedicated OneDrive folder;
            // offline_access is required for a refresh token.
            _requestedScope = DiagnosticScopeOverride ?? "Files.ReadWrite.AppFolder offline_access";
            // An empty discovery URL means the fixed URLs from SetUrls are used instead.
            _discoveryUrl = ""; // no discovery
            SetUrls();
            // Mobile platforms use the msal custom scheme redirect; desktop uses a local loopback.
            if (AuthPlatform.Current.IsMobile || AuthPlatform.Current.OperatingSystem == AppBase.OperatingSystem.iOS)
            {
                // Builds the custom-scheme redirect from the client id, so it matches only this
                // registration's redirect.
                string msalRedirect = "msal" + clientId + "://auth";
                SetRedirectUrl(msalRedirect);
                _authCodeProvider = new UriSchemeAuthCodeProvider(msalRedirect);
            }
            else
            {
                // The loopback provider supplies the redirect URL, so SetRedirectUrl must read it
                // from the provider and not from a constant.
                var provider = new LocalLoopbackCodeProvider("localhost", 0, "https://www.quatetec.example/thankyou-cloud");
                SetRedirectUrl(provider.RedirectUrl);
                _authCodeProvider = provider;
            }
        }

        protected override void SetUrls()
        {
            _urls["authnz.oauth2.authorize"] = "https://login.microsoftonline.com/common/oauth2/v2.0/authorize";
            _urls["authnz.oauth2.tokens"] = "https://login.microsoftonline.com/common/oauth2/v2.0/token";
            _urls["authnz.signout"] = "https://login.microsoftonline.com/common/oauth2/v2.0/logout";
            // The folder and upload bases both end at the special-folder path; callers append
            // "approot" or other segments.
            _urls["res.folder"] = "https://graph.microsoft.com/v1.0/me/drive/special/";
            _urls["res.upload"] = "https://graph.microsoft.com/v1.0/me/drive/special/";
        }

        protected override string BuildAuthorizationUrl()
        {
            var url = base.BuildAuthorizationUrl();
            // A new verifier is created for every authorization URL and kept in _codeVerifier. The
            // later code exchange must send this same value, so a second authorization request
            // before the exchange replaces the first verifier.
            _codeVerifier = CreateCodeVerifier();
            // The challenge is the verifier's hash, declared as S256 below; only the hash travels
            // in the browser URL.
            var codeChallenge = GetCodeVerifierHash(_codeVerifier);
            url += "&code_challenge=" + codeChallenge;
            url += "&code_challenge_method=S256";
            return url;
        }

        // Microsoft is strict about redirect_uri matching at refresh time - re-send it.
        protected override void ExtendRefreshTokenAsyncRequest(Dictionary<string, string> headers, Dictionary<string, string> postParameters)
        {
            postParameters["redirect_uri"] = _redirectUrl;
        }

        protected override void ExtendCheckForAccessTokenAsyncRequest(Dictionary<string, string> headers, Dictionary<string, string> postParameters)
        {
            // Sends the verifier stored by BuildAuthorizationUrl, which lets the token endpoint
            // check it against the earlier challenge.
            postParameters["code_verifier"] = _codeVerifier;
        }

        /// <summary>
        /// Returns a new dictionary on every call, so callers can add Content-Type or other headers
        /// without affecting other requests.
        /// </summary>
        protected Dictionary<string, string> GetAuthHeaders()
        {
            return new Dictionary<string, string>
            {
                [HttpRequestHeader.Authorization.ToString()] = "bearer " + _accessToken
            };
        }

        /// <summary>
        /// Cached item id of the approot special folder; null until the first resolution.
        /// </summary>
        private string _approotId = null;

        // GET /me/drive/special/approot -> the actual <item-id> behind the special folder,
        // resolved once and cached.
        private async Task<string> _GetApprootIdAsync(CancellationToken cancellationToken)
        {
            // After the first successful resolution, later calls return the cached id without a
            // request.
            if (!String.IsNullOrEmpty(_approotId))
                return _approotId;

            string url = _urls["res.folder"] + "approot";
            var headers = GetAuthHeaders();
            string sResult = await _webaccess.GetAsync(url, headers, cancellationToken);
            JToken jResult = _GetJsonResult(sResult);
            JObject jObject = jResult as JObject;
            string id = jObject != null && jObject.ContainsKey("id") ? (string)jObject["id"] : null;
            // A reply without an id throws instead of caching, so the next call tries the request
            // again.
            if (String.IsNullOrEmpty(id))
                throw _UnexpectedResponseException("approot resolve returned no id", url, sResult);

            Log("Resolved approot id");
            _approotId = id;
            return id;
        }

        // The signed-in account's email (or display name), taken from the drive owner.
        protected override async Task<string> _FetchAccountNameAsync(CancellationToken cancellationToken)
        {
            var headers = GetAuthHeaders();

            // Reads the signed-in user's drive. Every missing or non-object level on the way down
            // to owner.user returns an empty name instead of throwing.
            string sResult = await _webaccess.GetAsync(_rootUrl + "/drive", headers, cancellationToken);
            JToken jResult = _GetJsonResult(sResult);
            if (jResult == null)
                return "";
            var jDrive = jResult as JObject;
            if (jDrive == null || !jDrive.ContainsKey("owner"))
                return "";
            var jOwner = jDrive["owner"] as JObject;
            if (jOwner == null || !jOwner.ContainsKey("user"))
                return "";
            var jUser = jOwner["user"] as JObject;
            if (jUser == null)
                return "";

            // The email is preferred, then the display name; with neither, the result is empty.
            if (jUser.ContainsKey("email"))
                return (string)jUser["email"];
            if (jUser.ContainsKey("displayName"))
                return (string)jUser["displayName"];
            return "";
        }

        async public override Task<GetListCloudActionResult> GetListAsync(String folderID, CancellationToken cancellationToken)
        {
            Log("Start GetList");
            _lastAsyncException = null;

            // A null folder becomes RootFolderAlias; if that or a given id is null or empty, the
            // approot id is used instead.
            if (folderID == null)
                folderID = RootFolderAlias;

            try
            {
                await PrepareAsync(cancellationToken);

                GetListCloudActionResult actionResult = new GetListCloudActionResult();

                // Resolve "" (RootFolderAlias) to the appfolder id first.
                if (String.IsNullOrEmpty(folderID))
                    folderID = await _GetApprootIdAsync(cancellationToken);

                string url = _rootUrl + "/drive/items/" + folderID + "/children";
                // Follows paging: each reply may carry @odata.nextLink, which is fetched next
                // until a page has none. All pages add to one result.
                while (url != null)
                {
                    var headers = GetAuthHeaders();
                    string sResult = await _webaccess.GetAsync(url, headers, cancellationToken);
                    JObject jsonResult = (JObject)_GetJsonResult(sResult);
                    foreach (var jItem in (JArray)jsonResult["value"])
                    {
                        var item = _GetItemInfo(jItem);
                        // _GetItemInfo returns null for items that are neither file nor folder, so
                        // such entries are left out.
                        if (item is CloudFile)
                            actionResult.Files.Add(item as CloudFile);
                        else if (item is CloudFolder)
                            actionResult.Folders.Add(item as CloudFolder);
                    }

                    url = jsonResult.ContainsKey("@odata.nextLink") ? (string)jsonResult["@odata.nextLink"] : null;
                }

                return actionResult;
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }
            return null;
        }

        async public override Task<FileCloudActionResult> CreateFileAsync(string sLocalFilePath, string sName, string sParentID, DateTime tModified, CancellationToken cancellationToken)
        {
            _lastAsyncException = null;
            try
            {
                await PrepareAsync(cancellationToken);

                // A null or empty parent means the approot, so new files land in the app folder by
                // default.
                string parentID = String.IsNullOrEmpty(sParentID)
                    ? await _GetApprootIdAsync(cancellationToken)
                    : sParentID;

                long size = new FileInfo(sLocalFilePath).Length;
                CloudFile result;
                // A file of exactly 4194304 bytes still uses the direct PUT; one byte more
                // switches to the upload session.
                if (size <= DIRECT_PUT_MAX_SIZE)
                {
                    Log("Start CreateFile (directPUT, " + size + " bytes)");
                    // Path-based addressing: the parent id followed by ":/name:/content" creates
                    // or overwrites the child with that name. The name is escaped, so "a b.txt"
                    // becomes "a%20b.txt".
                    string url = _rootUrl + "/drive/items/" + parentID + ":/" + Uri.EscapeDataString(sName) + ":/content";
                    // The direct PUT path ignores tModified; only the session path sends the
                    // modified time.
                    result = await PutFileContentAsync(url, sLocalFilePath, cancellationToken);
                }
                else
                {
                    Log("Start CreateFile (createUploadSession, " + size + " bytes)");
                    string uploadSessionUrl = _rootUrl + "/drive/items/" + parentID + ":/" + Uri.EscapeDataString(sName) + ":/createUploadSession";
                    result = await UploadViaSessionAsync(uploadSessionUrl, sLocalFilePath, tModified, cancellationToken);
                }

                return new FileCloudActionResult(result);
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }
            return null;
        }

        async public override Task<FileCloudActionResult> UpdateFileAsync(string sLocalFilePath, string sID, DateTime tModified, CancellationToken cancellationToken)
        {
            _lastAsyncException = null;
            try
            {
                await PrepareAsync(cancellationToken);

                // The size decides the upload route exactly as in CreateFileAsync, but the target
                // is addressed by its own id instead of parent and name.
                long size = new FileInfo(sLocalFilePath).Length;
                CloudFile result;
                if (size <= DIRECT_PUT_MAX_SIZE)
                {
                    Log("Start UpdateFile (directPUT, " + size + " bytes)");
                    string url = _rootUrl + "/drive/items/" + sID + "/content";
                    result = await PutFileContentAsync(url, sLocalFilePath, cancellationToken);
                }
                else
                {
                    Log("Start UpdateFile (createUploadSession, " + size + " bytes)");
                    string uploadSessionUrl = _rootUrl + "/drive/items/" + sID + "/createUploadSession";
                    result = await UploadViaSessionAsync(uploadSessionUrl, sLocalFilePath, tModified, cancellationToken);
                }

                return new FileCloudActionResult(result);
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }
            return null;
        }

        // One PUT carries the whole file; used up to DIRECT_PUT_MAX_SIZE.
        private async Task<CloudFile> PutFileContentAsync(string url, string localFilePath, CancellationToken cancellationToken)
        {
            var headers = GetAuthHeaders();
            // Marks the body as raw bytes; the authorization header comes from GetAuthHeaders.
            headers[HttpRequestHeader.ContentType.ToString()] = "application/octet-stream";

            string sResult;
            // The stream stays open, with read sharing, until the PUT completes, then it is
            // disposed.
            using (var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                sResult = await _webaccess.PutDataAsync(url, fs, headers, cancellationToken);

            // A reply that does not describe a file throws, so a folder or an unparseable reply is
            // never returned as a CloudFile.
            var result = _GetItemInfo(_GetJsonResult(sResult)) as CloudFile;
            if (result == null)
                throw _UnexpectedResponseException("Direct PUT returned no driveItem", url, sResult);
            return result;
        }

        // Larger files go through a resumable upload session; the modified time is passed
        // via fileSystemInfo.
        private async Task<CloudFile> UploadViaSessionAsync(string sessionUrl, string localFilePath, DateTime modified, CancellationToken cancellationToken)
        {
            // The session URL must exist before any chunk is sent; CreateUploadSessionAsync throws
            // if none comes back.
            string uploadUrl = await CreateUploadSessionAsync(sessionUrl, modified, cancellationToken);
            string sLastResult = await UploadFileContentAsync(localFilePath, uploadUrl, cancellationToken);

            // Only the reply to the last chunk holds the finished driveItem, which is why
            // UploadFileContentAsync returns only that reply.
            var result = _GetItemInfo(_GetJsonResult(sLastResult)) as CloudFile;
            if (result == null)
                throw _UnexpectedResponseException("Resumable upload returned no driveItem", uploadUrl, sLastResult);
            return result;
        }

        private async Task<string> CreateUploadSessionAsync(string url, DateTime modified, CancellationToken cancellationToken)
        {
            JObject fileSystemInfo = new JObject();
            // The local time is converted to UTC before being serialized as the item's
            // lastModifiedDateTime.
            fileSystemInfo.Add("lastModifiedDateTime", modified.ToUniversalTime());
            JObject item = new JObject();
            // replace asks Graph to overwrite an existing item of the same name instead of failing
            // or renaming.
            item.Add("@microsoft.graph.conflictBehavior", "replace");
            item.Add("fileSystemInfo", fileSystemInfo);
            JObject body = new JObject();
            body.Add("item", item);
            string sBody = body.ToString(Formatting.Indented);

            var headers = GetAuthHeaders();
            headers[HttpRequestHeader.ContentType.ToString()] = "application/json";
            string sResult = await _webaccess.PostAsync(url, sBody, headers, cancellationToken);

            var jResult = _GetJsonResult(sResult);
            string uploadUrl = (jResult == null) ? null : (string)jResult["uploadUrl"];
            if (String.IsNullOrEmpty(uploadUrl))
                throw _UnexpectedResponseException("CreateUploadSession returned no uploadUrl", url, sResult);
            return uploadUrl;
        }

        private async Task<string> UploadFileContentAsync(string localFilePath, string uploadUrl, CancellationToken cancellationToken)
        {
            long totalSize = new FileInfo(localFilePath).Length;
            string sLastResult = null;

            using (FileStream fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The buffer is sized to the smaller of one chunk and the whole file, so a file of
                // a few MiB does not allocate the full 10 MiB.
                int bufferSize = (int)Math.Min(RESUMABLE_CHUNK_SIZE, totalSize);
                byte[] buffer = new byte[bufferSize];
                long offset = 0;
                while (offset < totalSize)
                {
                    // The last chunk takes whatever remains. For 26214400 bytes the chunks are
                    // 10485760, 10485760 and 5242880.
                    int chunkLen = (int)Math.Min(RESUMABLE_CHUNK_SIZE, totalSize - offset);

                    int read = 0;
                    // ReadAsync may return fewer bytes than asked for, so reading repeats until
                    // the chunk is full. A zero read before then means the file shrank after its
                    // size was taken.
                    while (read < chunkLen)
                    {
                        int n = await fs.ReadAsync(buffer, read, chunkLen - read, cancellationToken);
                        if (n == 0)
                            throw new IOException("Unexpected EOF reading " + localFilePath);
                        read += n;
                    }

                    // Wraps only the filled part of the shared buffer, read-only, so no bytes are
                    // copied for the request.
                    using (MemoryStream chunkStream = new MemoryStream(buffer, 0, chunkLen, false, false))
                    {
                        // Chunk requests carry no Authorization header; they send only the session
                        // URL and the byte range.
                        var headers = new Dictionary<string, string>();
                        // The range is inclusive. For 26214400 bytes the second chunk sends "bytes
                        // 10485760-20971519/26214400".
                        headers[HttpRequestHeader.ContentRange.ToString()] = "bytes " + offset + "-" + (offset + chunkLen - 1) + "/" + totalSize;
                        headers[HttpRequestHeader.ContentType.ToString()] = "application/octet-stream";

                        sLastResult = await _webaccess.PutDataAsync(uploadUrl, chunkStream, headers, cancellationToken);
                        offset += chunkLen;
                    }
                }
            }

            return sLastResult;
        }

        async public override Task<DownloadFileCloudActionResult> DownloadFileAsync(string sID, string sLocalFilePath, CancellationToken cancellationToken)
        {
            Log("Start DownloadFile");
            _lastAsyncException = null;
            string tempFile = null;
            try
            {
                await PrepareAsync(cancellationToken);

                var headers = GetAuthHeaders();
                // Download to a temp file first, then replace the target.
                tempFile = Path.GetTempFileName();
                string url = _rootUrl + "/drive/items/" + sID + "/content";
                await _webaccess.DownloadFileAsync(url, tempFile, headers, cancellationToken);
                // File.Delete does nothing if the target does not exist, so a first download still
                // reaches the move.
                File.Delete(sLocalFilePath);
                File.Move(tempFile, sLocalFilePath);

                return new DownloadFileCloudActionResult(sID);
            }
            catch (Exception ex)
            {
                // Temp-file cleanup happens only on failure; on success the move has already
                // consumed the temp file.
                _lastAsyncException = ex;
                // A failed download or move leaves no temp file behind.
                if (tempFile != null)
                    File.Delete(tempFile);
            }
            return null;
        }

        async public override Task<CloudActionResult> DeleteFileAsync(string sID, CancellationToken cancellationToken)
        {
            Log("Start DeleteFile");
            _lastAsyncException = null;
            try
            {
                await PrepareAsync(cancellationToken);

                // The item endpoint does not care whether the id names a file or a folder, so
                // DeleteFolderAsync shares this helper.
                await DeleteItemAsync(sID, cancellationToken);

                return new CloudActionResult();
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }
            return null;
        }

        async public override Task<FolderCloudActionResult> CreateFolderAsync(string sFolderName, string sParentID, CancellationToken cancellationToken)
        {
            Log("Start CreateFolder");
            _lastAsyncException = null;
            try
            {
                await PrepareAsync(cancellationToken);

                if (String.IsNullOrEmpty(sParentID))
                    sParentID = await _GetApprootIdAsync(cancellationToken);

                string url = _rootUrl + "/drive/items/" + sParentID + "/children";
                JObject folder = new JObject();
                folder.Add("name", sFolderName);
                folder.Add("folder", new JObject());
                // fail tells Graph to reject the request when the name already exists, instead of
                // renaming or replacing.
                folder.Add("@microsoft.graph.conflictBehavior", "fail");
                string sBody = folder.ToString(Formatting.Indented);

                var headers = GetAuthHeaders();
                headers[HttpRequestHeader.ContentType.ToString()] = "application/json";
                string sResult = await _webaccess.PostAsync(url, sBody, headers, cancellationToken);
                // The reply must describe a folder; anything else throws and is recorded as the
                // failure.
                var result = _GetItemInfo(_GetJsonResult(sResult)) as CloudFolder;
                if (result == null)
                    throw _UnexpectedResponseException("CreateFolder returned no driveItem", url, sResult);
                return new FolderCloudActionResult(result);
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }
            return null;
        }

        async public override Task<CloudActionResult> DeleteFolderAsync(string sID, CancellationToken cancellationToken)
        {
            Log("Start DeleteFolder");
            _lastAsyncException = null;
            try
            {
                await PrepareAsync(cancellationToken);

                // Goes through the same DELETE as files; the sID is not checked to name a folder
                // first.
                await DeleteItemAsync(sID, cancellationToken);

                return new CloudActionResult();
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }
            return null;
        }

        // Files and folders are deleted the same way: DELETE /me/drive/items/{id}.
        private async Task DeleteItemAsync(string id, CancellationToken cancellationToken)
        {
            var headers = GetAuthHeaders();

            string url = _rootUrl + "/drive/items/" + id;
            await _webaccess.DeleteAsync(url, headers, cancellationToken);
        }

        async public override Task<FileCloudActionResult> MoveFileAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken)
        {
            Log("Start MoveFile");
            _lastAsyncException = null;
            try
            {
                await PrepareAsync(cancellationToken);

                // The type check after the PATCH throws when the id named a folder. Note the PATCH
                // has already been applied by then.
                var result = await _MoveItemAsync(sID, sNewName, sNewParentID, "MoveFile", cancellationToken) as CloudFile;
                if (result == null)
                    throw new InvalidOperationException("MoveFile: moved item is not a file (" + sID + ")");
                return new FileCloudActionResult(result);
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }
            return null;
        }

        async public override Task<FolderCloudActionResult> MoveFolderAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken)
        {
            Log("Start MoveFolder");
            _lastAsyncException = null;
            try
            {
                await PrepareAsync(cancellationToken);

                // This mirrors MoveFileAsync: a PATCH that moved a file still ends in a failure
                // result here.
                var result = await _MoveItemAsync(sID, sNewName, sNewParentID, "MoveFolder", cancellationToken) as CloudFolder;
                if (result == null)
                    throw new InvalidOperationException("MoveFolder: moved item is not a folder (" + sID + ")");
                return new FolderCloudActionResult(result);
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }
            return null;
        }

        // Rename and move are the same graph operation - PATCH /me/drive/items/{id} with
        // either or both of name / parentReference { id }.
        private async Task<CloudItem> _MoveItemAsync(string sID, string sNewName, string sNewParentID, string operation, CancellationToken cancellationToken)
        {
            JObject patch = new JObject();
            // Only non-null arguments are sent, so a name alone renames in place and a parent
            // alone moves under the same name. With both null the body is just an empty object.
            if (sNewName != null)
                patch.Add("name", sNewName);
            if (sNewParentID != null)
            {
                JObject parentReference = new JObject();
                parentReference.Add("id", sNewParentID);
                patch.Add("parentReference", parentReference);
            }
            string sBody = patch.ToString(Formatting.Indented);
            var headers = GetAuthHeaders();
            headers[HttpRequestHeader.ContentType.ToString()] = "application/json";

            string url = _rootUrl + "/drive/items/" + sID;
            // The reply is the updated driveItem, which is mapped back with _GetItemInfo.
            string sResult = await _webaccess.PatchAsync(url, sBody, headers, cancellationToken);
            var jResult = _GetJsonResult(sResult);
            var result = (jResult == null) ? null : _GetItemInfo(jResult);
            if (result == null)
                throw _UnexpectedResponseException(operation + " returned no driveItem", url, sResult);
            return result;
        }
        #endregion

        #region Internals / Utils

        internal static CloudItem _GetItemInfo(JToken aObject)
        {
            // The direct cast throws for a non-object token; a missing parentReference, name or
            // fileSystemInfo makes the indexers below throw as well.
            JObject item_obj = (JObject)aObject;

            // https://developer.microsoft.com/de-de/graph/docs/api-reference/v1.0/resources/driveitem
            string id = (string)aObject["id"];
            string parentId = (string)item_obj["parentReference"]["id"];
            string name = (string)aObject["name"];

            // "lastModifiedDateTime": "2016-09-26T22:11:21Z" - RFC 3339 / ISO 8601 UTC.
            string modifiedRaw = (string)aObject["fileSystemInfo"]["lastModifiedDateTime"];
            DateTime modified = DateTime.MinValue;
            // AssumeUniversal reads a time without an offset as UTC. An unparsable or null value
            // leaves Modified at DateTime.MinValue.
            if (DateTimeOffset.TryParse(modifiedRaw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out DateTimeOffset modifiedOffset))
                modified = modifiedOffset.UtcDateTime;

            // The facet decides the type: a "file" key gives a CloudFile with its size, a "folder"
            // key gives a CloudFolder, and anything else gives null.
            if (item_obj.ContainsKey("file"))
            {
                return new CloudFile
                {
                    FileName = name,
                    FileSize = (long)aObject["size"],
                    ID = id,
                    ParentID = parentId,
                    Modified = modified
                };
            }
            if (item_obj.ContainsKey("folder"))
            {
                return new CloudFolder
                {
                    ID = id,
                    Name = name,
                    ParentID = parentId,
                    Modified = modified,
                };
            }
            // Callers treat null as "not a file or folder" and either drop the item or throw.
            return null;
        }

        #endregion
    }
}
