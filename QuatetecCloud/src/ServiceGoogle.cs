/*
 * Connects the app to Google Drive through its v3 REST API, building on OAuth2ServiceBase, which
 * holds the tokens, settings, web access helper and the shared _lastAsyncException. The
 * constructor picks the authorization flow by platform: mobile and macOS use a custom URI scheme
 * redirect, while Windows and Linux use a local loopback listener. Both flows use PKCE, and the
 * authorization URL, code exchange and refresh hooks add the matching parameters. Each public
 * operation clears _lastAsyncException, awaits PrepareAsync, sends requests with a Bearer header
 * from GetAuthHeaders and turns returned JSON into a CloudFile or CloudFolder via _GetItemInfo. On
 * any exception it stores the exception and returns null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Quatetec.Util;

namespace Quatetec.Cloud
{
    /// <summary>
    /// ServiceFactory constructs this class with the client id and secret that CloudCredentials
    /// resolves for the current platform.
    /// </summary>
    public class ServiceGoogle : OAuth2ServiceBase
    {
        /// <summary>
        /// _rootUrl serves metadata, listing, download and move calls; _uploadUrl is used only to
        /// start the resumable uploads of CreateFileAsync and UpdateFileAsync.
        /// </summary>
        private const string _rootUrl = "https://www.googleapis.com/drive/v3";
        private const string _uploadUrl = "https://www.googleapis.com/upload/drive/v3";

        /// <summary>
        /// Drive tells folders apart only by this MIME type: _GetItemInfo compares against it to
        /// decide folder versus file, and CreateFolderAsync sends it to create a folder.
        /// </summary>
        private const string MIMETYPE_FOLDER = "application/vnd.google-apps.folder";

        // service metadata
        public const string SERVICENAME = "Google";
        /// <summary>
        /// SERVICENAME is the key that ServiceFactory and CloudCredentials switch on to pick this
        /// class and its credentials; the display name is what GetServicenameByDisplayname matches.
        /// </summary>
        public const string SERVICEDISPLAYNAME = "Google Drive";

        // settings key suffixes
        private const string SETTINGS_SUFFIX_ISSUED_TO_DESKTOP_CLIENT = "_IssuedToDesktopClient";


        /// <summary>
        /// Fixed in the constructor: true on every platform that is neither mobile nor macOS.
        /// </summary>
        private bool _usesDesktopClient = false; // desktop apps use a desktop-app OAuth client
        /// <summary>
        /// Persisted as 1 under the settings name plus the suffix; a missing value or any other
        /// value reads as false.
        /// </summary>
        private bool _issuedToDesktopClient = false; // tokens were issued to the desktop-app OAuth client

        /// <summary>
        /// Created only on the desktop path, which is also the only path on which
        /// BuildAuthorizationUrl writes ExpectedState into it.
        /// </summary>
        private LocalLoopbackCodeProvider _loopbackProvider = null; // authorization code callback of the desktop client
        private bool _usePkce = false; // desktop-app clients allow PKCE


        /// <summary>
        /// Drive accepts the alias root in place of the id of the user's top folder; GetListAsync
        /// substitutes it when the folder id is null.
        /// </summary>
        public override string RootFolderAlias
        {
            get
            {
                return "root";
            }
        }

        /// <inheritdoc />
        public override string GetWebFolderURL(string sFolderID)
        {
            // Builds a browser link by appending the folder id unchanged to the fixed folder
            // address.
            return "https://drive.google.com/drive/u/0/folders/" + sFolderID;
        }

        /// <summary>
        /// Sets the scope and endpoint URLs first and then chooses the redirect flow; the redirect
        /// URL and code provider set here are what BuildAuthorizationUrl and the token hooks read
        /// later.
        /// </summary>
        public ServiceGoogle(string clientId, string clientSecret) : base(SERVICENAME, clientId, clientSecret, true, false)
        {
            // using https://developers.google.com/drive/?hl=en
            _requestedScope = "https://www.googleapis.com/auth/drive.file";
            _discoveryUrl = "";
            SetUrls();

            if (AuthPlatform.Current.IsMobile || (AuthPlatform.Current.OperatingSystem == AppBase.OperatingSystem.macOS))
            {
                // mobile app authorization and reverse DNS, e.g.
                // com.googleusercontent.apps.123456789-abcdefg
                // iOS and macOS use the iOS OAuth client; the reverse client ID is registered as URL scheme
                string clientIdPart = clientId.Replace(".apps.googleusercontent.com", "");
                // Worked example: a client id 123-abc.apps.googleusercontent.com is stripped to
                // 123-abc, giving com.googleusercontent.apps.123-abc:/oauth2redirect, the reversed
                // client id used as the URL scheme.
                string redirectUrl = "com.googleusercontent.apps." + clientIdPart + ":/oauth2redirect";
                SetRedirectUrl(redirectUrl);
                // The provider receives the same redirect string that SetRedirectUrl registers, so
                // the two values stay identical.
                _authCodeProvider = new UriSchemeAuthCodeProvider(redirectUrl);
                _usePkce = true;
            }
            else
            {
                // desktop apps (Windows, Linux) use a desktop-app OAuth client with a loopback redirect
                _usesDesktopClient = true;
                _usePkce = true;
                // Reads the persisted flag before any token use; when the value is missing it
                // defaults to 0, so stored tokens without the flag count as issued to the retired
                // client.
                _issuedToDesktopClient = _settings.GetIntValue(_settingName + SETTINGS_SUFFIX_ISSUED_TO_DESKTOP_CLIENT, 0) == 1;

                // Port 0 is passed, so the redirect URL is not built here; it is read back from
                // the provider's RedirectUrl.
                _loopbackProvider = new LocalLoopbackCodeProvider("127.0.0.1", 0, "https://www.vendor.example/thankyou-cloud");
                SetRedirectUrl(_loopbackProvider.RedirectUrl);
                _authCodeProvider = _loopbackProvider;
            }
        }

        /// <summary>
        /// Returns true only on desktop when the stored tokens are not marked as issued to the
        /// desktop client; on mobile and macOS _usesDesktopClient stays false, so this always
        /// returns false there.
        /// </summary>
        protected override bool IsTokenFromRetiredClient()
        {
            // tokens of an existing registration were issued to the Web Server client,
            // which no longer accepts tokens of the new desktop registration
            return _usesDesktopClient && !_issuedToDesktopClient;
        }

        protected override void SetUrls()
        {
            // Fills only these three endpoint keys; SetUrls runs in the constructor before either
            // redirect branch.
            _urls["authnz.oauth2.authorize"] = "https://accounts.google.com/o/oauth2/auth";
            _urls["authnz.oauth2.tokens"] = "https://accounts.google.com/o/oauth2/token";
            _urls["authnz.signout"] = "https://login.live.com/oauth20_logout.srf";
        }

        /// <summary>
        /// Each call creates a fresh verifier, so a code must be redeemed with the verifier of the
        /// most recent authorization URL; ExtendCheckForAccessTokenAsyncRequest sends whatever
        /// _codeVerifier holds at that moment.
        /// </summary>
        protected override string BuildAuthorizationUrl()
        {
            if (_usesDesktopClient == true)
            {
                // On desktop a random string from CreateCodeVerifier doubles as the state value,
                // and the loopback provider is handed the same value as ExpectedState; both are
                // set before the base URL is built.
                _stateParam = CreateCodeVerifier();
                _loopbackProvider.ExpectedState = _stateParam;
            }

            if (_usePkce == true)
            {
                _codeVerifier = CreateCodeVerifier();
            }

            string url = base.BuildAuthorizationUrl();
            // access_type=offline asks Google for a refresh token along with the access token.
            url = url + "&access_type=offline";
            // approval_prompt=force makes the consent screen appear on every authorization, so a
            // new refresh token is issued each time.
            url = url + "&approval_prompt=force";

            if (_usePkce == true)
            {
                // The challenge is derived from the same _codeVerifier; S256 declares a SHA-256
                // based challenge to the token server.
                url = url + "&code_challenge=" + GetCodeVerifierHash(_codeVerifier);
                url = url + "&code_challenge_method=S256";
            }

            return url;
        }

        /// <summary>
        /// Runs the base exchange first. Only when that leaves _isAuthorized true on desktop is the
        /// flag set, both in memory and in settings. A failed exchange therefore keeps the old
        /// state, and IsTokenFromRetiredClient keeps reporting true.
        /// </summary>
        protected override async Task _Auth_ExchangeCodeForTokenAsync(string sCode, System.Threading.CancellationToken cancellationToken)
        {
            await base._Auth_ExchangeCodeForTokenAsync(sCode, cancellationToken);

            if ((_isAuthorized == true) && (_usesDesktopClient == true))
            {
                _issuedToDesktopClient = true;
                _settings.SetIntValue(_settingName + SETTINGS_SUFFIX_ISSUED_TO_DESKTOP_CLIENT, 1);
            }
        }

        /// <summary>
        /// Clears the persisted flag together with the tokens, so after sign-out a desktop install
        /// counts as not issued to the desktop client until a new exchange succeeds.
        /// </summary>
        protected override void DeleteTokenSecret()
        {
            base.DeleteTokenSecret();
            _settings.DeleteValue(_settingName + SETTINGS_SUFFIX_ISSUED_TO_DESKTOP_CLIENT);
            _issuedToDesktopClient = false;
        }

        /// <summary>
        /// Only post parameters change, never headers: Windows adds the client secret, while every
        /// other platform, Linux desktop included, adds the redirect URL instead.
        /// </summary>
        protected override void ExtendRefreshTokenAsyncRequest(Dictionary<string, string> headers, Dictionary<string, string> postParameters)
        {
            if (AuthPlatform.Current.IsWindows)
            {
                // web-server clients require the client secret to refresh the access token
                postParameters["client_secret"] = _clientSecret;
            }
            else
            {
                postParameters["redirect_uri"] = _redirectUrl;
            }
        }

        /// <summary>
        /// Unlike the refresh hook, both parameters can be added: Windows adds the secret, and
        /// every constructor path enables PKCE, so the verifier from the last BuildAuthorizationUrl
        /// is always sent.
        /// </summary>
        protected override void ExtendCheckForAccessTokenAsyncRequest(Dictionary<string, string> headers, Dictionary<string, string> postParameters)
        {
            if (AuthPlatform.Current.IsWindows)
            {
                // web-server clients require the client secret to redeem the authorization code
                postParameters["client_secret"] = _clientSecret;
            }
            if (_usePkce == true)
            {
                postParameters["code_verifier"] = _codeVerifier;
            }
        }


        // get http request headers with authorization header
        protected Dictionary<string, string> GetAuthHeaders()
        {
            // Builds a new dictionary on each call, so callers can add Content-Type without
            // affecting other requests; _accessToken is read at call time.
            return (new Dictionary<string, string>
            {
                {HttpRequestHeader.Authorization.ToString(), "Bearer "+_accessToken }
            });
        }

        /// <summary>
        /// Requests only the user field of the about resource and prefers emailAddress, falling
        /// back to displayName. A missing or non-object part yields an empty string rather than an
        /// exception.
        /// </summary>
        protected override async Task<string> _FetchAccountNameAsync(System.Threading.CancellationToken cancellationToken)
        {
            Dictionary<string, string> headers = GetAuthHeaders();

            string url = _rootUrl + "/about?fields=user";
            string sPage = await _webaccess.GetAsync(url, headers, cancellationToken);

            JToken response = _GetJsonResult(sPage);
            if (response == null)
            {
                return "";
            }

            JObject oResponse = (response as JObject);
            if ((oResponse == null) || (oResponse.ContainsKey("user") == false))
            {
                return "";
            }

            JObject oUser = (oResponse["user"] as JObject);
            if (oUser == null)
            {
                return "";
            }

            if (oUser.ContainsKey("emailAddress") == true)
            {
                return (string)oUser["emailAddress"];
            }
            else if (oUser.ContainsKey("displayName") == true)
            {
                return (string)oUser["displayName"];
            }

            return "";
        }

        // returns all direct children (files and folders) of the folder, paged via nextPageToken
        public override async Task<GetListCloudActionResult> GetListAsync(string folderID, System.Threading.CancellationToken cancellationToken)
        {
            Log("Start GetList");
            _lastAsyncException = null;

            if (folderID == null)
            {
                folderID = RootFolderAlias;
            }

            try
            {
                await PrepareAsync(cancellationToken);

                GetListCloudActionResult actionResult = new GetListCloudActionResult();

                // Null ids arrive here already mapped to the root alias and empty ids are mapped
                // now, so the later root checks cover both.
                string parentID = string.IsNullOrEmpty(folderID) ? "root" : folderID;
                string pageToken = null;
                // Pages are fetched until a response lacks nextPageToken, and every page is
                // appended to the same result; children split 100, 100 and 50 across pages end up
                // as one listing of 250.
                do
                {
                    UrlQueryParams queryParams = new UrlQueryParams();
                    queryParams.Add("fields", "kind,nextPageToken,files(id,name,modifiedTime,kind,size,mimeType,parents,trashed)");
                    // Matches every item with this parent, trashed ones included; _GetItemInfo
                    // drops the trashed items afterwards.
                    queryParams.Add("q", "'" + parentID + "' in parents"); // using q for querying https://developers.google.com/drive/api/guides/search-files
                    if (pageToken != null)
                    {
                        queryParams.Add("pageToken", pageToken);
                    }

                    string url = _rootUrl + "/files?" + queryParams;

                    Dictionary<string, string> headers = GetAuthHeaders();
                    string sPage = await _webaccess.GetAsync(url, headers, cancellationToken);

                    // The casts require a JSON object with a files array; anything else throws,
                    // and the catch below turns the whole listing into null.
                    JObject aJson = (JObject)_GetJsonResult(sPage);
                    foreach (JToken aObject in (JArray)aJson["files"])
                    {
                        CloudItem aItem = _GetItemInfo(aObject);
                        if (aItem != null)
                        {
                            if (aItem is CloudFile)
                            {
                                actionResult.Files.Add(aItem as CloudFile);
                            }
                            else if (aItem is CloudFolder)
                            {
                                // Folders listed under root get the alias as ParentID instead of
                                // the parent id from the response, so they carry the same id
                                // callers passed in; files keep the parent from the response.
                                if (parentID == "root")
                                {
                                    aItem.ParentID = "root";
                                }
                                actionResult.Folders.Add(aItem as CloudFolder);
                            }
                        }
                    }

                    pageToken = aJson.ContainsKey("nextPageToken") ? (string)aJson["nextPageToken"] : null;
                }
                while (pageToken != null);

                // Only empty listings of a non-root folder trigger the extra request; a non-empty
                // page already shows that the parent exists.
                if ((actionResult.Files.Count == 0) && (actionResult.Folders.Count == 0) && (parentID != "root"))
                {
                    // an empty listing may be a deleted folder (404) or a trashed one
                    // (trashed items still answer 200) - fail explicitly instead of returning an empty listing
                    await _EnsureItemExistsAsync(parentID, cancellationToken);
                }

                return actionResult;
            }
            catch (Exception ex)
            {
                // Pages already read are discarded: a failure on the third page returns null, not
                // the first two pages.
                _lastAsyncException = ex;
            }

            return null;
        }

        // throws CloudItemNotFoundException, if the item no longer exists at Google Drive
        private async Task _EnsureItemExistsAsync(string sID, System.Threading.CancellationToken cancellationToken)
        {
            // Only id and trashed are requested, since the response serves just to decide whether
            // to throw.
            UrlQueryParams queryParams = new UrlQueryParams();
            queryParams.Add("fields", "id,trashed");

            string url = _rootUrl + "/files/" + sID + "?" + queryParams;

            Dictionary<string, string> headers = GetAuthHeaders();
            string response;
            try
            {
                // The filter checks the status code recorded by _webaccess, so only a failure with
                // status 404 becomes CloudItemNotFoundException; other failures propagate
                // unchanged.
                response = await _webaccess.GetAsync(url, headers, cancellationToken);
            }
            catch (HttpRequestException hrex) when (_webaccess.LastStatusCode == HttpStatusCode.NotFound)
            {
                Log("GetList: parent " + sID + " no longer exists (404)");
                throw new CloudItemNotFoundException(sID, "Cloud folder " + sID + " no longer exists", hrex);
            }

            JObject aObject = _GetJsonResult(response) as JObject;
            // A response that is not an object or has no trashed field counts as existing, and the
            // method returns normally.
            if ((aObject != null) && aObject.ContainsKey("trashed") && (bool)aObject["trashed"])
            {
                Log("GetList: parent " + sID + " is trashed");
                throw new CloudItemNotFoundException(sID, "Cloud folder " + sID + " has been moved to the trash", null);
            }
        }

        // resumable upload of a local file; returns the file resource as a CloudFile
        // https://developers.google.com/drive/api/guides/manage-uploads
        private async Task<CloudFile> UploadResumableAsync(HttpMethod initiateMethod, string initiateUrl, string metadataJson, string localFilePath, string operationName, System.Threading.CancellationToken cancellationToken)
        {
            // Two steps share one session: the metadata JSON goes to initiateUrl with the given
            // method, then the raw file bytes go to the returned session URL by PUT. operationName
            // only labels error messages.
            Dictionary<string, string> headers = GetAuthHeaders();
            headers[HttpRequestHeader.ContentType.ToString()] = "application/json";

            // 1. initiate, send metadata
            (string initiateResponse, string sessionUrl) = await _webaccess._InitiateResumableAsync(initiateMethod, initiateUrl, metadataJson, headers, cancellationToken);
            // Without a session URL there is nowhere to send the content, so the upload stops with
            // an exception that carries the initiate response.
            if (string.IsNullOrEmpty(sessionUrl))
            {
                throw _UnexpectedResponseException(operationName + " resumable initiate returned no session URL", initiateUrl, initiateResponse);
            }

            // 2. upload the file content
            Dictionary<string, string> contentHeaders = new Dictionary<string, string>();
            // The content request gets its own header set, holding only the octet-stream content
            // type and no Bearer header.
            contentHeaders[HttpRequestHeader.ContentType.ToString()] = "application/octet-stream";

            string finalResponse;
            // FileShare.Read lets other readers open the file during the upload; the stream is
            // closed as soon as PutDataAsync finishes or throws.
            using (FileStream fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                finalResponse = await _webaccess.PutDataAsync(sessionUrl, fs, contentHeaders, cancellationToken);
            }

            // The final response must describe a file: a trashed item or a response _GetItemInfo
            // cannot map falls through to the exception.
            if (_GetItemInfo(_GetJsonResult(finalResponse)) is CloudFile aFile)
            {
                return aFile;
            }

            throw _UnexpectedResponseException(operationName + " returned no file metadata", sessionUrl, finalResponse);
        }

        public override async Task<FileCloudActionResult> CreateFileAsync(string sLocalFilePath, string sName, string sParentID, DateTime tModified, System.Threading.CancellationToken cancellationToken)
        {
            Log("Start CreateFile");
            _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                // https://developers.google.com/drive/api/v2/reference/files/insert
                UrlQueryParams queryParams = new UrlQueryParams();
                // uploadType=resumable makes this request start an upload session; fields limits
                // the returned resource to what a CloudFile needs.
                queryParams.Add("uploadType", "resumable");
                queryParams.Add("fields", "id,name,modifiedTime,kind,size,parents");

                string url = _uploadUrl + "/files" + "?" + queryParams;

                JArray parentReferences = new JArray();
                // Exactly one parent is sent, and sParentID is used as given: unlike in
                // CreateFolderAsync, an empty id is not mapped to root.
                parentReferences.Add(sParentID);

                JObject queryBody = new JObject();
                queryBody.Add("name", sName);
                queryBody.Add("parents", parentReferences);
                // Converted to UTC before it is serialized into the metadata.
                queryBody.Add("modifiedTime", tModified.ToUniversalTime());

                string sBody = queryBody.ToString(Formatting.Indented);

                return new FileCloudActionResult(await UploadResumableAsync(HttpMethod.Post, url, sBody, sLocalFilePath, "CreateFile", cancellationToken));
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }

            return null;
        }

        public override async Task<FileCloudActionResult> UpdateFileAsync(string sLocalFilePath, string sID, DateTime tModified, System.Threading.CancellationToken cancellationToken)
        {
            Log("Start UpdateFile");
            _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                // https://developers.google.com/drive/api/v2/reference/files/update
                UrlQueryParams queryParams = new UrlQueryParams();
                queryParams.Add("uploadType", "resumable");
                queryParams.Add("fields", "id,name,modifiedTime,kind,size,parents");

                // The file id goes in the path and PATCH starts the session, so only the content
                // and modifiedTime change; name and parents stay as they are.
                string url = _uploadUrl + "/files/" + sID + "?" + queryParams;

                JObject queryBody = new JObject();
                queryBody.Add("modifiedTime", tModified.ToUniversalTime());

                string sBody = queryBody.ToString(Formatting.Indented);

                return new FileCloudActionResult(await UploadResumableAsync(new HttpMethod("PATCH"), url, sBody, sLocalFilePath, "UpdateFile", cancellationToken));
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }

            return null;
        }

        public override async Task<DownloadFileCloudActionResult> DownloadFileAsync(string sID, string sLocalFilePath, System.Threading.CancellationToken cancellationToken)
        {
            Log("Start DownloadFile");
            _lastAsyncException = null;
            string tempFile = null;

            try
            {
                await PrepareAsync(cancellationToken);

                 Dictionary<string, string> headers = GetAuthHeaders();

                // https://developers.google.com/drive/api/v2/reference/files/get
                tempFile = Path.GetTempFileName();

                // alt=media returns the file content instead of the metadata resource.
                string url = _rootUrl + "/files/" + sID + "?alt=media";
                await _webaccess.DownloadFileAsync(url, tempFile, headers, cancellationToken);

                // File.Delete does not throw when the target is missing, so a first download into
                // a new path works as well.
                File.Delete(sLocalFilePath);
                File.Move(tempFile, sLocalFilePath);

                return new DownloadFileCloudActionResult(sID);
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
                // A failed download or move leaves no temp file behind.
                if (tempFile != null)
                {
                    File.Delete(tempFile);
                }
            }

            return null;
        }

        public override async Task<CloudActionResult> DeleteFileAsync(string sID, System.Threading.CancellationToken cancellationToken)
        {
            Log("Start DeleteFile");
            _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                // Files and folders are removed through the same helper, since Drive treats both
                // as file resources.
                await DeleteItemAsync(sID, cancellationToken);

                return new CloudActionResult();
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }

            return null;
        }

        public override async Task<FolderCloudActionResult> CreateFolderAsync(string sFolderName, string sParentID, System.Threading.CancellationToken cancellationToken)
        {
            Log("Start CreateFolder");
            _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                // https://developers.google.com/drive/api/v2/reference/files/insert
                string parentID = string.IsNullOrEmpty(sParentID) ? "root" : sParentID;

                UrlQueryParams queryParams = new UrlQueryParams();
                queryParams.Add("fields", "id,name,parents,mimeType,modifiedTime");
                string url = "https://content.googleapis.com/drive/v3/files" + "?" + queryParams;

                // parentID was already mapped from null or empty to root above, unlike in
                // CreateFileAsync.
                JArray parentReferences = new JArray();
                parentReferences.Add(parentID);

                JObject queryBody = new JObject();
                queryBody.Add("name", sFolderName);
                queryBody.Add("parents", parentReferences);
                queryBody.Add("mimeType", MIMETYPE_FOLDER);
                string sBody = queryBody.ToString(Formatting.Indented);

                Dictionary<string, string> headers = GetAuthHeaders();
                headers[HttpRequestHeader.ContentType.ToString()] = "application/json";
                string sRetJson = await _webaccess.PostAsync(url, sBody, headers, cancellationToken);

                // mimeType is among the requested fields, which lets _GetItemInfo recognise the
                // response as a folder; anything else ends in the exception.
                if (_GetItemInfo(_GetJsonResult(sRetJson)) is CloudFolder aFolder)
                {
                    return new FolderCloudActionResult(aFolder);
                }

                throw _UnexpectedResponseException("CreateFolder returned no folder metadata", url, sRetJson);
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }

            return null;
        }

        public override async Task<CloudActionResult> DeleteFolderAsync(string sID, System.Threading.CancellationToken cancellationToken)
        {
            Log("Start DeleteFolder");
            _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                await DeleteItemAsync(sID, cancellationToken);

                return new CloudActionResult();
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }

            return null;
        }

        private async Task DeleteItemAsync(string id, System.Threading.CancellationToken cancellationToken)
        {
            Dictionary<string, string> headers = GetAuthHeaders();

            // https://developers.google.com/drive/v2/reference/files/delete
            string url = "https://www.googleapis.com/drive/v2/files/" + id;
            // No result value is read; completing without an exception is what the callers report
            // as success.
            await _webaccess.DeleteAsync(url, headers, cancellationToken);
        }

        public override async Task<FileCloudActionResult> MoveFileAsync(string sID, string sNewName, string sNewParentID, System.Threading.CancellationToken cancellationToken)
        {
            Log("Start MoveFile");
            _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                // The shared helper may return either item type; this wrapper accepts only a
                // CloudFile and otherwise throws, which the catch turns into a null result.
                if (await _MoveItemAsync(sID, sNewName, sNewParentID, "MoveFile", cancellationToken) is CloudFile aFile)
                {
                    return new FileCloudActionResult(aFile);
                }

                throw new InvalidOperationException("MoveFile: moved item is not a file (" + sID + ")");
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }

            return null;
        }

        public override async Task<FolderCloudActionResult> MoveFolderAsync(string sID, string sNewName, string sNewParentID, System.Threading.CancellationToken cancellationToken)
        {
            Log("Start MoveFolder");
            _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                if (await _MoveItemAsync(sID, sNewName, sNewParentID, "MoveFolder", cancellationToken) is CloudFolder aFolder)
                {
                    return new FolderCloudActionResult(aFolder);
                }

                throw new InvalidOperationException("MoveFolder: moved item is not a folder (" + sID + ")");
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
            }

            return null;
        }

        // reparents/renames an item via files.update; returns the updated file resource
        // https://developers.google.com/drive/api/v2/reference/files/update
        private async Task<CloudItem> _MoveItemAsync(string sID, string sNewName, string sNewParentID, string operation, System.Threading.CancellationToken cancellationToken)
        {
            UrlQueryParams oURL = new UrlQueryParams();
            oURL.Add("fields", "id,name,modifiedTime,kind,size,mimeType,parents,trashed");

            // A null new parent leaves the parents untouched and a null new name leaves the name
            // unchanged; with both null, the PATCH sends an empty body.
            if (sNewParentID != null)
            {
                // The move adds the new parent and removes the current first one. With parents A
                // and B moved to C, only A is removed, leaving B and C.
                string sCurParentID = await _GetFirstParentAsync(sID, cancellationToken);
                oURL.Add("addParents", sNewParentID); // query parameters
                oURL.Add("removeParents", sCurParentID);
            }

            string url = _rootUrl + "/files/" + sID + "?" + oURL;

            JObject oBody = new JObject();
            if (sNewName != null)
            {
                oBody.Add("name", sNewName);
            }
            string sBody = oBody.ToString(Formatting.Indented);

            Dictionary<string, string> headers = GetAuthHeaders();
            headers[HttpRequestHeader.ContentType.ToString()] = "application/json";
            string sRetJson = await _webaccess.PatchAsync(url, sBody, headers, cancellationToken);

            // Both an empty result and one that _GetItemInfo rejects, such as a trashed item, end
            // in the same exception.
            JToken aResult = _GetJsonResult(sRetJson);
            if (aResult == null)
            {
                throw _UnexpectedResponseException(operation + " returned no file metadata", url, sRetJson);
            }

            CloudItem aItem = _GetItemInfo(aResult);
            if (aItem == null)
            {
                throw _UnexpectedResponseException(operation + " returned no file metadata", url, sRetJson);
            }

            return aItem;
        }

        // returns id of first parent of file (Google Drive has multiple parents)
        private async Task<string> _GetFirstParentAsync(string sID, System.Threading.CancellationToken cancellationToken)
        {
            UrlQueryParams oURL = new UrlQueryParams();
            oURL.Add("fields", "parents");

            string url = _rootUrl + "/files/" + sID + "?" + oURL;

            Dictionary<string, string> headers = GetAuthHeaders();
            string sRetJson = await _webaccess.GetAsync(url, headers, cancellationToken);

            JToken data = _GetJsonResult(sRetJson);
            // The parents field must be a non-empty array; an item without parents raises an
            // exception and is not moved.
            JArray parents = (data == null) ? null : (JArray)data["parents"];
            if ((parents == null) || (parents.Count == 0))
            {
                throw _UnexpectedResponseException("files.get returned no parents", url, sRetJson);
            }

            return (string)parents[0];
        }

        internal static CloudItem _GetItemInfo(JToken aObject)
        {
            // Maps one Drive file resource to a CloudFile or CloudFolder, or to null for items to
            // skip; the cast requires a JSON object.
            JObject oJObject = (JObject)aObject;

            // https://stackoverflow.com/a/45138531
            if (oJObject.ContainsKey("trashed") && (bool)oJObject["trashed"])
            {
                return null; // google drive also shows recently deleted items
            }

            DateTime tModified = DateTime.MinValue;
            // The time is parsed with the invariant culture, assumed UTC when it has no offset,
            // and stored as UTC; a missing or unparsable value leaves DateTime.MinValue.
            if (DateTimeOffset.TryParse((string)aObject["modifiedTime"], System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset dto))
            {
                tModified = dto.UtcDateTime;
            }

            // id and name are read before the type check; a name that starts with a slash makes
            // the whole item skipped.
            string id = (string)aObject["id"];
            string name = (string)aObject["name"];

            // ignore deleted/special files
            if (name.StartsWith("/", StringComparison.Ordinal))
            {
                return null;
            }

            // flat access for now. child folders identified by mimetype
            string sParentID = (string)((JArray)(oJObject["parents"]))[0];

            // An item is a folder only if mimeType is present and equals the folder type; the
            // upload calls do not request mimeType, so their responses always map to files.
            if ((oJObject.ContainsKey("mimeType")) && ((string)oJObject["mimeType"] == MIMETYPE_FOLDER))
            {
                return new CloudFolder(name, tModified, id, sParentID);
            }

            // default type is file
            long size = long.Parse((string)aObject["size"]);
            // size arrives as a JSON string and is parsed as a long, so every file resource must
            // include it; folders return before this point.
            return new CloudFile(name, size, tModified, id, sParentID);
        }

    }
}
