/*
 * Connects the application's cloud-storage operations to the Dropbox HTTP API on top of an OAuth2
 * base class, and declares a call-result holder and a refresh-failure exception. The constructor
 * loads a persisted flag that records whether the current token came from the PKCE flow. Building
 * the authorization URL creates the code verifier that the code exchange later sends, and a
 * successful exchange sets the flag; refresh falls back to Basic client credentials when the flag
 * is unset. Each public file operation clears the stored exception, awaits PrepareAsync, posts
 * JSON in the body or in a Dropbox-API-Arg header, and maps returned metadata through
 * _GetItemInfo. On failure an operation stores the exception and returns null instead of throwing.
 */
using Quatetec.AppBase;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System;
using Quatetec.Util;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Threading.Tasks;
using System.Globalization;
using System.Threading;

namespace Quatetec.Cloud
{
    /// <summary>
    /// Plain holder for one HTTP call's URL, start time, status code, body, error text and success
    /// flag, with no behaviour of its own.
    /// </summary>
    public class DiagnosticCallResult
    {
        public string Url;
        public DateTime StartedUtc;
        public int StatusCode;
        public string Body;
        public string Error;
        public bool Success;
    }

    /// <summary>
    /// Carries three flags beside the message: IsSimulated and IsExpired are fixed by the
    /// constructor and default to false, while IsClientRetired can still be set after construction.
    /// </summary>
    public class RefreshTokenFailedException : Exception
    {
        public bool IsSimulated { get; }
        public bool IsExpired { get; }
        public bool IsClientRetired { get; set; } = false;

        public RefreshTokenFailedException(string message, bool simulated = false, bool expired = false) : base(message)
        {
            IsSimulated = simulated;
            IsExpired = expired;
        }

        /// <summary>
        /// Same flags as the message-only constructor, plus the exception that caused the refresh
        /// failure.
        /// </summary>
        public RefreshTokenFailedException(string message, Exception innerException, bool simulated = false, bool expired = false)
            : base(message, innerException)
        {
            IsSimulated = simulated;
            IsExpired = expired;
        }
    }

    public class ServiceDropbox : OAuth2ServiceBase
    {
        // Base URL
        private const string _rootUrl = "https://api.dropboxapi.com/";

        /// <summary>
        /// Passed to the base class as the service name and used as the logging category in the
        /// operations' catch blocks.
        /// </summary>
        public const string SERVICENAME = "Dropbox2";
        public const string SERVICEDISPLAYNAME = "Dropbox";

        // Settings key recording that the token was obtained through the PKCE flow
        // (no client_secret involved).
        private const string SETTINGS_SUFFIX_ISSUED_VIA_PKCE = "_IssuedViaPkce";
        /// <summary>
        /// In-memory copy of the persisted setting, where 1 means true. It is read in the
        /// constructor, set after a successful code exchange and cleared in DeleteTokenSecret. It
        /// decides how refresh requests are built and whether IsTokenFromRetiredClient reports
        /// true.
        /// </summary>
        private bool _issuedViaPkce;

        // Dropbox has hard limits for a single API request
        // https://www.dropbox.com/developers/reference/data-ingress-guide
        const long DROPBOX_SINGLESHOT_LIMIT = 150L * 1024 * 1024;        // files larger than this must go through upload_session
        /// <summary>
        /// 10 MiB is 10,485,760 bytes, which is also the size of the one buffer reused for every
        /// chunk of a session upload.
        /// </summary>
        const int DROPBOX_SESSION_CHUNK_SIZE = 10 * 1024 * 1024;        // chunk size used in the upload session

        public override bool HasDedicatedAppFolder
        {
            get { return true; }
        }

        public override string GetWebFolderURL(string sFolderID)
        {
            // sFolderID is appended with no separator, so it must already begin with '/', as the
            // path_display values used as folder ids do.
            return "https://www.dropbox.com/home/Apps/Quatetec" + sFolderID;
        }

        public ServiceDropbox(string sClientId, string sClientSecret) : base(SERVICENAME, sClientId, sClientSecret, true, false)
        {
            // The authorize URL must NOT contain a scope parameter - the app's configured
            // permission set is used, so the flow is launched without it.
            _requestedScope = "";
            _discoveryUrl = "";

            // The key is _settingName plus the suffix, and a missing value defaults to 0. A token
            // stored before this key existed is therefore treated as not issued via PKCE.
            _issuedViaPkce = _settings.GetIntValue(_settingName + SETTINGS_SUFFIX_ISSUED_VIA_PKCE, 0) == 1;

            // Fills _urls with the endpoints before any authorization or upload code reads them.
            SetUrls();

            // Mobile and macOS builds redirect to a custom URI scheme and capture the code with a
            // provider bound to that same URI; other platforms take the base class's default
            // redirect URLs.
            if (AuthPlatform.Current.IsMobile || AuthPlatform.Current.OperatingSystem == Quatetec.AppBase.OperatingSystem.macOS)
            {
                var sRedirectUrl = "com.quatetec.passwordmanager://Dropbox2/";
                SetRedirectUrl(sRedirectUrl);
                _authCodeProvider = new UriSchemeAuthCodeProvider(sRedirectUrl);
            }
            else
            {
                SetDefaultRedirectUrls("spm", true, true);
            }
        }

        protected override void SetUrls()
        {
            _urls["authnz.oauth2.authorize"] = @"https://www.dropbox.com/oauth2/authorize";
            _urls["authnz.oauth2.tokens"] = @"https://api.dropboxapi.com/oauth2/token";
            _urls["authnz.signout"] = "";
            _urls["res.upload"] = @"https://content.dropboxapi.com/2/files/upload";
        }

        // Dropbox requires token_access_type=offline for the access token + refresh token
        // pair. Without it the token endpoint only hands out the short-lived access token.
        protected override string BuildAuthorizationUrl()
        {
            // The extra parameters are appended with '&', so the base URL must already carry a
            // query string.
            var sUrl = base.BuildAuthorizationUrl() + "&token_access_type=offline";
            // PKCE (RFC 7636) with the S256 challenge method
            _codeVerifier = CreateCodeVerifier();
            // The code verifier is replaced on every call and kept in the field that
            // ExtendCheckForAccessTokenAsyncRequest sends. If a second URL is built before the
            // first code is exchanged, the exchange for the first code sends the wrong verifier.
            var sChallenge = GetCodeVerifierHash(_codeVerifier);
            return sUrl + "&code_challenge=" + sChallenge + "&code_challenge_method=S256";
        }

        protected override async Task _Auth_ExchangeCodeForTokenAsync(string sCode, CancellationToken cancellationToken)
        {
            // The flag is changed only when the base exchange reports success, so a failed
            // exchange keeps the previous value.
            await base._Auth_ExchangeCodeForTokenAsync(sCode, cancellationToken);
            if (_isAuthorized)
            {
                _issuedViaPkce = true;
                // Persisting the flag lets a later instance keep refreshing the way PKCE tokens
                // need, without a client secret.
                _settings.SetIntValue(_settingName + SETTINGS_SUFFIX_ISSUED_VIA_PKCE, 1);
            }
        }

        protected override void DeleteTokenSecret()
        {
            base.DeleteTokenSecret();
            // Removing the key means the next constructor reads the default 0, so the token is
            // again treated as not issued via PKCE.
            _settings.DeleteValue(_settingName + SETTINGS_SUFFIX_ISSUED_VIA_PKCE);
            _issuedViaPkce = false;
        }

        // A token lineage is stale only when it was not issued via PKCE and no
        // client_secret is configured to refresh it.
        protected override bool IsTokenFromRetiredClient()
        {
            // A PKCE token gives false whatever the secret is. A legacy token with a configured
            // secret also gives false. A legacy token whose secret is null or empty gives true.
            return !_issuedViaPkce && string.IsNullOrEmpty(_clientSecret);
        }

        protected override string GetAccessTokenFromUri(string sUri)
        {
            // Everything after the first '#' is parsed as query parameters. With no '#', IndexOf
            // returns -1, so Substring(0) parses the whole string. The method returns an empty
            // string when there is no access_token parameter.
            var parameters = Quatetec.Util.UrlQueryParams.ParseToDictionary(sUri.Substring(sUri.IndexOf('#') + 1));
            if (parameters.ContainsKey("access_token"))
            {
                return parameters["access_token"];
            }
            return "";
        }

        // Legacy (pre-PKCE) refresh tokens are refreshed as a confidential client:
        // client_id + secret go into the Basic-auth pair and client_id is not sent
        // again in the body.
        protected override void ExtendRefreshTokenAsyncRequest(Dictionary<string, string> headers, Dictionary<string, string> postParameters)
        {
            // PKCE tokens keep the headers and body exactly as the base class built them.
            if (_issuedViaPkce)
            {
                return;
            }

            Log("Refresh: legacy (pre-PKCE) token, using client_secret");
            // For client id "abc" and secret "xyz", the header is "Basic " followed by the Base64
            // encoding of the ASCII text "abc:xyz".
            var sCredentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(_clientId + ":" + _clientSecret));
            headers[System.Net.HttpRequestHeader.Authorization.ToString()] = "Basic " + sCredentials;
            // Remove does nothing if the base class did not add client_id.
            postParameters.Remove("client_id");
        }

        protected override void ExtendCheckForAccessTokenAsyncRequest(Dictionary<string, string> headers, Dictionary<string, string> postParameters)
        {
            // The verifier the 'authorize' request was built with
            postParameters["code_verifier"] = _codeVerifier;
        }


        protected Dictionary<string, string> _GetHTTPClientAuthHeaders()
        {
            // Each call returns a new dictionary, so a caller can add Content-Type or
            // Dropbox-API-Arg without affecting other requests. The token is read at call time, so
            // this is called after PrepareAsync has run.
            return new Dictionary<string, string>    {
                        { System.Net.HttpRequestHeader.Authorization.ToString(), "Bearer " + _accessToken },
                    };
        }

        // Dropbox rejects non-ASCII characters in HTTP headers - so the JSON
        // arguments travelling in a header must be serialized with \u-escaped non-ASCII.
        private static string _ToHeaderSafeJson(JObject o)
        {
            return JsonConvert.SerializeObject(o, new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,
            });
        }

        protected override async Task<string> _FetchAccountNameAsync(CancellationToken cancellationToken)
        {
            var headers = _GetHTTPClientAuthHeaders();
            // The call sends no request body. The method returns the email, or an empty string
            // when the response does not parse or has no email field.
            var sResult = await _webaccess.PostAsync(_rootUrl + "2/users/get_current_account", (string)null, headers, cancellationToken);
            var result = _GetJsonResult(sResult);
            if (result == null)
            {
                return "";
            }
            var oObject = result as JObject;
            if (oObject != null)
            {
                if (oObject.ContainsKey("email"))
                {
                    return (string)oObject["email"];
                }
            }
            return "";
        }


        public override async Task<GetListCloudActionResult> GetListAsync(string folderID, CancellationToken cancellationToken)
        {
            Log("Start GetList");
                // Cleared first so that, after this call, _lastAsyncException reflects only this
                // call's failure.
                _lastAsyncException = null;
            if (folderID == null)
            {
                // A null folder id means the root, which is expressed through RootFolderAlias.
                folderID = RootFolderAlias;
            }

            try
            {
                await PrepareAsync(cancellationToken);

                GetListCloudActionResult actionresult = new GetListCloudActionResult();
                string sCursor = null;

                // Pages accumulate into the same result until a page reports no more entries. An
                // exception on a later page discards the entries already collected and returns
                // null.
                do
                {
                    sCursor = await _GetListNextAsync(folderID, sCursor, actionresult, cancellationToken);

                } while (sCursor != null);

                return actionresult;
            }
            catch (Exception oException)
            {
                _lastAsyncException = oException;
                return null;
            }
        }

        /// <summary>
        /// Adds one page of entries to actionResult and returns the cursor for the next page, or
        /// null when this page was the last.
        /// </summary>
        protected async Task<string> _GetListNextAsync(string folderID, string sCursor, GetListCloudActionResult actionResult, CancellationToken cancellationToken)
        {
            var headers = _GetHTTPClientAuthHeaders();

            headers[System.Net.HttpRequestHeader.ContentType.ToString()] = "application/json";

            // For pagination the request used to continue pagination looks different to the initial one
            string sMethod;
            JObject oParameters;
            // The first request names the folder; every later request sends only the cursor
            // returned by the previous page.
            if (sCursor == null)
            {
                sMethod = "2/files/list_folder";
                oParameters = new JObject();
                oParameters.Add("path", folderID);
                oParameters.Add("recursive", false);
                oParameters.Add("include_media_info", false);
                oParameters.Add("include_has_explicit_shared_members", false);
            }
            else
            {
                sMethod = "2/files/list_folder/continue";
                oParameters = new JObject();
                oParameters.Add("cursor", sCursor);
            }

            string sUrl = _rootUrl + sMethod ;
            var sJSONParams = oParameters.ToString(Formatting.Indented);

            var sResult = await _webaccess.PostAsync(sUrl, sJSONParams, headers, cancellationToken);
            // A response that is not a JSON object, or one without "entries", makes the cast, the
            // lookup or the loop throw; GetListAsync catches this and returns null.
            JObject oJSONResult = (JObject)_GetJsonResult(sResult);

            JArray entries = (JArray)oJSONResult["entries"];

            foreach (JToken entry in entries)
            {
                var oEntry = _GetItemInfo(entry);
                if (oEntry is CloudFile)
                {
                    actionResult.Files.Add(oEntry as CloudFile);
                }
                else if (oEntry is CloudFolder)
                {
                    actionResult.Folders.Add(oEntry as CloudFolder);
                }

            }

            // A missing has_more ends paging just like has_more being false.
            if (oJSONResult.ContainsKey("has_more") && (bool)oJSONResult["has_more"] == true)
            {
                return (string)oJSONResult["cursor"];
            }
            return null;
        }

        public override async Task<FileCloudActionResult> CreateFileAsync(string sLocalFilePath, string sName, string sParentID, DateTime tModified, CancellationToken cancellationToken)
        {
            Log("Start CreateFile");
                _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                // ParentID is a Dropbox 'path_display' and is used as such.
                var sPath = sParentID + "/" + sName;

                // Uploads use overwrite mode, so creating a file at a path that already exists
                // replaces that file.
                return new FileCloudActionResult(await _DropboxUploadAsync(sLocalFilePath, sPath, tModified, "CreateFile", cancellationToken));
            }
            catch (Exception oException)
            {
                AppBase.AppBase.Singleton.Logging.Exception(SERVICENAME, oException, "CreateFile");
                _lastAsyncException = oException;
                return null;
            }
        }

        public override async Task<FileCloudActionResult> UpdateFileAsync(string sLocalFilePath, string sID, DateTime tModified, CancellationToken cancellationToken)
        {
            Log("Start UpdateFile");
                _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                // The id is passed straight through as the upload path; ids from _GetItemInfo for
                // files are Dropbox "id:" values rather than paths.
                return new FileCloudActionResult(await _DropboxUploadAsync(sLocalFilePath, sID, tModified, "UpdateFile", cancellationToken));
            }
            catch(Exception oException)
            {
                AppBase.AppBase.Singleton.Logging.Exception(SERVICENAME, oException, "UpdateFile");
                _lastAsyncException = oException;
                return null;
            }
        }

        // Picks single-shot or session upload based on file size and returns the
        // resulting metadata. remotePath is the 'path' parameter Dropbox expects.
        private async Task<CloudFile> _DropboxUploadAsync(string localFilePath, string remotePath, DateTime tModified, string operation, CancellationToken cancellationToken)
        {
            // The size is taken before the file is opened, and it alone decides between a single
            // request and a session.
            long lFileSize = new FileInfo(localFilePath).Length;
            // The time is converted to UTC and formatted to whole seconds with a trailing Z, so
            // fractional seconds are dropped.
            string sModifiedJson = tModified.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

            if (lFileSize <= DROPBOX_SINGLESHOT_LIMIT)
            {
                return await _DropboxUploadSingleShotAsync(localFilePath, remotePath, sModifiedJson, operation, cancellationToken);
            }
            else
            {
                return await _DropboxUploadSessionAsync(localFilePath, remotePath, sModifiedJson, lFileSize, operation, cancellationToken);
            }
        }

        // files/upload - up to 150 MB in one API request
        private async Task<CloudFile> _DropboxUploadSingleShotAsync(string localFilePath, string remotePath, string modifiedJson, string operation, CancellationToken cancellationToken)
        {
            var oArgs = new JObject();
            oArgs.Add("path", remotePath);
            oArgs.Add("client_modified", modifiedJson);
            // Overwrite replaces any existing file at the path, and mute is sent as true with the
            // request.
            oArgs.Add("mode", "overwrite");
            oArgs.Add("mute", true);
            var sArgJson = _ToHeaderSafeJson(oArgs);

            var url = _urls["res.upload"];
            var headers = _GetHTTPClientAuthHeaders();
            headers[System.Net.HttpRequestHeader.ContentType.ToString()] = "application/octet-stream";
            headers["Dropbox-API-Arg"] = sArgJson;

            string sResult;
            // The file is opened read-only and shared for reading, and the stream is disposed as
            // soon as the post returns.
            using (var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                sResult = await _webaccess.PostDataAsync(url, fs, headers, cancellationToken);
            }
            // Metadata that maps to a folder gives null here, which raises the unexpected-response
            // exception.
            CloudFile oFile = _GetItemInfo(_GetJsonResult(sResult)) as CloudFile;
            if (oFile == null)
            {
                throw _UnexpectedResponseException(operation + " returned no file metadata", url, sResult);
            }
            return oFile;
        }

        // upload_session/start + /append_v2 + /finish for files larger than 150 MB
        private async Task<CloudFile> _DropboxUploadSessionAsync(string localFilePath, string remotePath, string modifiedJson, long totalSize, string operation, CancellationToken cancellationToken)
        {
            // One stream and one buffer serve the whole upload, and each chunk is sent as a
            // read-only MemoryStream view over the buffer's first chunkLen bytes. A 350 MiB file
            // makes 35 chunks: chunk 1 opens the session, chunks 2 to 34 are appended, and chunk
            // 35 finishes the session.
            using (var fs = new FileStream(localFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var buffer = new byte[DROPBOX_SESSION_CHUNK_SIZE];
                long lOffset = 0;
                string sessionId = null;

                while (lOffset < totalSize)
                {
                    // Every chunk is full except the last one. A 155 MiB file sends 15 chunks of
                    // 10 MiB and then a final chunk of 5 MiB.
                    int chunkLen = (int)Math.Min(DROPBOX_SESSION_CHUNK_SIZE, totalSize - lOffset);
                    int read = 0;
                    // ReadAsync may return fewer bytes than requested, so reads repeat until the
                    // chunk is full. A read of 0 means the file ended before the size measured
                    // earlier.
                    while (read < chunkLen)
                    {
                        int n = await fs.ReadAsync(buffer, read, chunkLen - read, cancellationToken);
                        if (n == 0)
                        {
                            throw new IOException("Unexpected EOF reading " + localFilePath);
                        }
                        read += n;
                    }

                    // The last chunk is the one whose end reaches totalSize; it goes to finish
                    // together with the commit arguments.
                    bool bLast = (lOffset + chunkLen) >= totalSize;

                    using (var chunkStream = new MemoryStream(buffer, 0, chunkLen, false))
                    {
                        var headers = _GetHTTPClientAuthHeaders();
                        headers[System.Net.HttpRequestHeader.ContentType.ToString()] = "application/octet-stream";

                        // The first chunk always goes to start and then skips the bLast check. The
                        // session path therefore needs at least two chunks, which any file over
                        // the single-request limit provides.
                        if (sessionId == null)
                        {
                            var oArgs = new JObject();
                            oArgs.Add("close", false);
                            headers["Dropbox-API-Arg"] = _ToHeaderSafeJson(oArgs);

                            var url = "https://content.dropboxapi.com/2/files/upload_session/start";
                            var sStartResult = await _webaccess.PostDataAsync(url, chunkStream, headers, cancellationToken);
                            JToken start = _GetJsonResult(sStartResult);
                            sessionId = (string)start?["session_id"];
                            if (string.IsNullOrEmpty(sessionId))
                            {
                                throw _UnexpectedResponseException(operation + " upload_session/start returned no session_id", url, sStartResult);
                            }
                            // Offset grows by the bytes sent, so the next cursor's offset equals
                            // the total already uploaded into the session.
                            lOffset += chunkLen;
                            continue;
                        }

                        if (!bLast)
                        {
                            var oCursor = new JObject();
                            oCursor.Add("session_id", sessionId);
                            // The offset must equal the bytes already in the session; for the
                            // second chunk it is 10,485,760.
                            oCursor.Add("offset", lOffset);

                            var oArgs = new JObject();
                            oArgs.Add("cursor", oCursor);
                            oArgs.Add("close", false);
                            headers["Dropbox-API-Arg"] = _ToHeaderSafeJson(oArgs);

                            // The append response is not inspected. Only an exception from the
                            // post stops the upload.
                            await _webaccess.PostDataAsync("https://content.dropboxapi.com/2/files/upload_session/append_v2", chunkStream, headers, cancellationToken);
                            lOffset += chunkLen;
                            continue;
                        }

                        // The cursor offset is the byte count before this last chunk, and the
                        // chunk's own bytes travel in the same finish request.
                        var oFinCursor = new JObject();
                        oFinCursor.Add("session_id", sessionId);
                        oFinCursor.Add("offset", lOffset);

                        var oCommit = new JObject();
                        oCommit.Add("path", remotePath);
                        oCommit.Add("mode", "overwrite");
                        oCommit.Add("client_modified", modifiedJson);
                        oCommit.Add("mute", true);

                        var oFinArgs = new JObject();
                        oFinArgs.Add("cursor", oFinCursor);
                        oFinArgs.Add("commit", oCommit);
                        headers["Dropbox-API-Arg"] = _ToHeaderSafeJson(oFinArgs);

                        var finUrl = "https://content.dropboxapi.com/2/files/upload_session/finish";
                        var sResult = await _webaccess.PostDataAsync(finUrl, chunkStream, headers, cancellationToken);
                        CloudFile oFile = _GetItemInfo(_GetJsonResult(sResult)) as CloudFile;
                        if (oFile == null)
                        {
                            throw _UnexpectedResponseException(operation + " upload_session/finish returned no file metadata", finUrl, sResult);
                        }
                        return oFile;
                    }
                }

                // Reached only when the loop ends without a finish request, for example when
                // totalSize fits in a single chunk.
                throw new InvalidOperationException("Dropbox upload_session loop ended without finish");
            }
        }

        public override async Task<CloudActionResult> DeleteFileAsync(string sID, CancellationToken cancellationToken)
        {
            Log("Start DeleteFile");
                _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                var headers = _GetHTTPClientAuthHeaders();

                headers[System.Net.HttpRequestHeader.ContentType.ToString()] = "application/json";

                JObject oParameters = new JObject();
                // The id is sent as the path parameter. Any reply that does not throw from the
                // post counts as success, because the response body is not inspected.
                oParameters.Add("path", sID);
                var sJSONParams = oParameters.ToString(Formatting.Indented);

                var sUrl = _rootUrl + "2/files/delete_v2";
                await _webaccess.PostAsync(sUrl, sJSONParams, headers, cancellationToken);

                return new CloudActionResult();
            }
            catch (Exception oException)
            {
                AppBase.AppBase.Singleton.Logging.Exception(SERVICENAME, oException, "DeleteFile");
                _lastAsyncException = oException;
                return null;
            }
        }

        public override async Task<FileCloudActionResult> MoveFileAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken)
        {
            Log("Start MoveFile");
                _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);
                // If the moved item maps to a folder, the cast gives null and the exception below
                // turns the result into null.
                var oFile = await _MoveItemAsync(sID, sNewName, sNewParentID, "MoveFile", cancellationToken) as CloudFile;
                if (oFile == null)
                {
                    throw new InvalidOperationException("MoveFile: moved item is not a file (" + sID + ")");
                }
                return new FileCloudActionResult(oFile);
            }
            catch (Exception oException)
            {
                AppBase.AppBase.Singleton.Logging.Exception(SERVICENAME, oException, "MoveFile");
                _lastAsyncException = oException;
                return null;
            }
        }

        public override async Task<FolderCloudActionResult> MoveFolderAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken)
        {
            Log("Start MoveFolder");
                _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);
                // If the moved item maps to a file, the cast gives null and the exception below
                // turns the result into null.
                var oFolder = await _MoveItemAsync(sID, sNewName, sNewParentID, "MoveFolder", cancellationToken) as CloudFolder;
                if (oFolder == null)
                {
                    throw new InvalidOperationException("MoveFolder: moved item is not a folder (" + sID + ")");
                }
                return new FolderCloudActionResult(oFolder);
            }
            catch (Exception oException)
            {
                AppBase.AppBase.Singleton.Logging.Exception(SERVICENAME, oException, "MoveFolder");
                _lastAsyncException = oException;
                return null;
            }
        }

        // files/move_v2 - rename and/or reparent an item. sNewName / sNewParentID null =
        // keep the respective part; an id is resolved to its display path when the
        // current parent or name is needed.
        private async Task<CloudItem> _MoveItemAsync(string sID, string sNewName, string sNewParentID, string operation, CancellationToken cancellationToken)
        {
            string sCurrentParent = null;
            string sCurrentName = null;
            // The current path is looked up only when the name or the parent is left unchanged;
            // when both are given, the new path is built without an extra request.
            if (sNewParentID == null || sNewName == null)
            {
                // An "id:" value is resolved through get_metadata; any other value is treated as a
                // path already.
                var sCurrentPath = sID.StartsWith("id:", StringComparison.Ordinal) ? await _GetPathDisplayAsync(sID, cancellationToken) : sID;
                // "/Docs/a.txt" splits into parent "/Docs" and name "a.txt", and "/a.txt" gives an
                // empty parent. A path without '/' makes Substring throw.
                var iSlash = sCurrentPath.LastIndexOf('/');
                sCurrentParent = sCurrentPath.Substring(0, iSlash);
                sCurrentName = sCurrentPath.Substring(iSlash + 1);
            }

            var sEffectiveParent = sNewParentID ?? sCurrentParent;
            var sEffectiveName = sNewName ?? sCurrentName;
            // A rename alone, with new name "b.txt" for "/Docs/a.txt", gives "/Docs/b.txt"; a
            // reparent alone to "/Old" gives "/Old/a.txt".
            var sNewPath = sEffectiveParent + "/" + sEffectiveName;

            var oParameters = new JObject();
            oParameters.Add("from_path", sID);
            oParameters.Add("to_path", sNewPath);
            // autorename false asks Dropbox not to pick a different target name when the target
            // already exists.
            oParameters.Add("autorename", false);
            var sJSONParams = oParameters.ToString(Formatting.Indented);

            var headers = _GetHTTPClientAuthHeaders();
            headers[System.Net.HttpRequestHeader.ContentType.ToString()] = "application/json";

            var sUrl = _rootUrl + "2/files/move_v2";
            var sResult = await _webaccess.PostAsync(sUrl, sJSONParams, headers, cancellationToken);
            // move_v2 nests the item under "metadata", so a null result or a missing key both lead
            // to the unexpected-response exception.
            JToken oMetadata = _GetJsonResult(sResult)?["metadata"];
            CloudItem oItem = oMetadata == null ? null : _GetItemInfo(oMetadata);
            if (oItem == null)
            {
                throw _UnexpectedResponseException(operation + " returned no metadata", sUrl, sResult);
            }
            return oItem;
        }

        // files/get_metadata accepts ids ("id:...") as path - returns the display path of the item
        private async Task<string> _GetPathDisplayAsync(string sID, CancellationToken cancellationToken)
        {
            var oParameters = new JObject();
            oParameters.Add("path", sID);
            var sJSONParams = oParameters.ToString(Formatting.Indented);

            var headers = _GetHTTPClientAuthHeaders();
            headers[System.Net.HttpRequestHeader.ContentType.ToString()] = "application/json";

            var sUrl = _rootUrl + "2/files/get_metadata";
            var sResult = await _webaccess.PostAsync(sUrl, sJSONParams, headers, cancellationToken);
            JToken oMetadata = _GetJsonResult(sResult);
            // A null response or a missing or empty path_display raises the exception instead of
            // returning an empty path.
            var sPath = (string)oMetadata?["path_display"];
            if (string.IsNullOrEmpty(sPath))
            {
                throw _UnexpectedResponseException("get_metadata returned no path_display", sUrl, sResult);
            }
            return sPath;
        }

        public override async Task<DownloadFileCloudActionResult> DownloadFileAsync(string sID, string sLocalFilePath, CancellationToken cancellationToken)
        {
            Log("Start DownloadFile");
                _lastAsyncException = null;
            // Declared outside the try so that the catch can remove the temporary file.
            string sTempFile = null;

            try
            {
                await PrepareAsync(cancellationToken);

                var oArgs = new JObject();
                oArgs.Add("path", sID);
                var sArgJson = _ToHeaderSafeJson(oArgs);

                var headers = _GetHTTPClientAuthHeaders();
                // Download arguments travel only in the header; no request body or Content-Type is
                // set.
                headers["Dropbox-API-Arg"] = sArgJson;

                // GetTempFileName creates an empty file, which the download then fills.
                sTempFile = Path.GetTempFileName();

                var sUrl = "https://content.dropboxapi.com/2/files/download";
                await _webaccess.DownloadFileAsync(sUrl, sTempFile, headers, cancellationToken);

                // The downloaded file was written to a temp file - move it to the target filename
                File.Delete(sLocalFilePath);
                File.Move(sTempFile, sLocalFilePath);

                return new DownloadFileCloudActionResult(sID);
            }
            catch (Exception oException)
            {
                _lastAsyncException = oException;
                // A failed download or move leaves no temp file behind.
                if (sTempFile != null)
                    File.Delete(sTempFile);
                return null;
            }
        }

        public override async Task<FolderCloudActionResult> CreateFolderAsync(string sFolderName, string sParentID, CancellationToken cancellationToken)
        {
            Log("Start CreateFolder");
                _lastAsyncException = null;

            try
            {
                await PrepareAsync(cancellationToken);

                // ParentID is a Dropbox 'path_display' and is used as such.
                var sPath = sParentID + "/" + sFolderName;

                JObject oParameters = new JObject();
                oParameters.Add("path", sPath);
                oParameters.Add("autorename", false);
                var sJSONParams = oParameters.ToString(Formatting.Indented);

                var headers = _GetHTTPClientAuthHeaders();

                headers[System.Net.HttpRequestHeader.ContentType.ToString()] = "application/json";

                var sUrl = _rootUrl + "2/files/create_folder_v2";
                var sResult = await _webaccess.PostAsync(sUrl, sJSONParams, headers, cancellationToken);

                JToken oMetadata = _GetJsonResult(sResult)?["metadata"];
                // forceFolder makes the metadata map to a folder whether or not it carries a
                // ".tag" entry.
                var oFolder = oMetadata == null ? null : _GetItemInfo(oMetadata, true) as CloudFolder;
                if (oFolder == null)
                {
                    throw _UnexpectedResponseException("CreateFolder returned no folder metadata", sUrl, sResult);
                }

                return new FolderCloudActionResult(oFolder);
            }
            catch(Exception oException)
            {
                _lastAsyncException = oException;
                return null;
            }
        }

        public override async Task<CloudActionResult> DeleteFolderAsync(string sID, CancellationToken cancellationToken)
        {
            Log("Start DeleteFolder");
                _lastAsyncException = null;
            try
            {
                // Mirrors DeleteFileAsync, but its failures are only stored in _lastAsyncException
                // and not passed to the logger.
                await PrepareAsync(cancellationToken);

                var headers = _GetHTTPClientAuthHeaders();

                headers[System.Net.HttpRequestHeader.ContentType.ToString()] = "application/json";

                JObject oParameters = new JObject();
                oParameters.Add("path", sID);
                var sJSONParams = oParameters.ToString(Formatting.Indented);

                var sUrl = _rootUrl + "2/files/delete_v2";
                await _webaccess.PostAsync(sUrl, sJSONParams, headers, cancellationToken);

                return new CloudActionResult();
            }
            catch (Exception oException)
            {
                _lastAsyncException = oException;
                return null;
            }
        }

        /// <summary>
        /// Maps one metadata object to a CloudFolder or a CloudFile. Folders take path_display as
        /// their id; files take their Dropbox id. The object must have path_display, and a file
        /// must also have size, otherwise the casts or lookups throw.
        /// </summary>
        static internal CloudItem _GetItemInfo(JToken aObject, bool forceFolder = false)
        {
            var oObject = (JObject)aObject;
            // A missing ".tag" counts as a file unless forceFolder is set.
            var bFolder = forceFolder || (oObject.ContainsKey(".tag") && (string)oObject[".tag"] == "folder");

            // remove last item from parentid
            var sParentID = (string)oObject["path_display"];
            // "/Docs/a.txt" gives the parent "/Docs", and "/a.txt" gives "" for the root.
            var iPos = sParentID.LastIndexOf('/');
            sParentID = sParentID.Substring(0, iPos);

            if (bFolder)
            {
                CloudFolder oFolder = new CloudFolder();
                oFolder.Name = (string)oObject["name"];
                oFolder.ID = (string)oObject["path_display"];
                oFolder.ParentID = sParentID;
                return oFolder;
            }
            else
            {
                CloudFile oFile = new CloudFile();
                oFile.FileName = (string)aObject["name"];
                oFile.FileSize = (long)aObject["size"];

                var sModified = (string)aObject["client_modified"];
                // The time stays at MinValue when client_modified is missing or does not parse;
                // AssumeUniversal treats a value without an offset as UTC.
                oFile.Modified = DateTime.MinValue;
                if (DateTimeOffset.TryParse(sModified, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var oModifiedOffset))
                {
                    oFile.Modified = oModifiedOffset.UtcDateTime;
                }

                oFile.ID = (string)aObject["id"];
                oFile.ParentID = sParentID;

                return oFile;
            }
        }
    }
}
