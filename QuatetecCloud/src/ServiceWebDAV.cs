/*
 * Talks to a WebDAV server over HTTP through one static web-access helper, sending Basic
 * authentication headers built for each request. Credentials come from the app's secure settings,
 * under a key derived from the preset, when an instance is constructed. ConnectAsync saves them
 * there after a Depth-0 PROPFIND succeeds, and Disconnect removes them. Item IDs are escaped
 * server-relative hrefs that are appended to _serverUrl for each request, and folder IDs carry no
 * trailing slash. Each operation clears _lastAsyncException, requires the connected flag, and on
 * any exception records it and returns null. Listings and move results are parsed from PROPFIND
 * XML by GetItemInfoFromXml.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Newtonsoft.Json.Linq;
using Quatetec.AppBase;
using Quatetec.Util;

namespace Quatetec.Cloud {
    public class ServiceWebDAV : ICloudServiceAsync {
        public const string SERVICENAME = "WebDAV";
        public const string SERVICEDISPLAYNAME = "WebDAV";

        /// <summary>
        /// Scheme and host with trailing slashes removed by ConnectAsync; request paths are
        /// appended directly to it.
        /// </summary>
        protected string _serverUrl;
        /// <summary>
        /// Base path on the server, ending in '/' once set by ConnectAsync; it stands for the empty
        /// folder ID.
        /// </summary>
        protected string _davPath;
        protected string _username;
        protected string _password;
        protected WebDAVPreset _preset;
        /// <summary>
        /// Set by a successful connect, or by loading stored credentials without contacting the
        /// server.
        /// </summary>
        protected bool _isAuthorized;
        protected Exception _lastAsyncException;
        protected SettingsStore _secureSettings;
        /// <summary>
        /// "WebDAV_" plus the preset name, so each preset keeps its own stored credentials.
        /// </summary>
        protected string _settingPrefix;

        /// <summary>
        /// Static, so every instance and preset shares one helper.
        /// </summary>
        protected static readonly HttpClientAsyncWebAccess _webaccess = new HttpClientAsyncWebAccess(true);

        public virtual string Name => SERVICENAME;
        public virtual string DisplayName => SERVICEDISPLAYNAME;
        public bool IsAuthorized => _isAuthorized;

        public string AccountName {
            get {
                return _username ?? "";
            }
        }

        public virtual string RootFolderAlias => "";

        public string ServerUrl => _serverUrl;
        public string DavPath => _davPath;
        public string Username => _username;
        public WebDAVPreset Preset => _preset;

        public Exception LastAsyncError {
            get {
                // Cancellation is kept in the field but not reported as an error.
                if (_lastAsyncException is OperationCanceledException) {
                    return null;
                }
                return _lastAsyncException;
            }
        }

        public ServiceWebDAV(WebDAVPreset preset = WebDAVPreset.Custom) {
            _preset = preset;
            // Requires the application singleton and its secure settings to exist before any
            // instance is built.
            _secureSettings = AppBase.AppBase.Singleton.SecureSettings;
            _settingPrefix = "WebDAV_" + preset.ToString();
            LoadStoredCredentials();
        }

        /// <summary>
        /// Missing JSON keys become null fields. A stored value that fails to parse is ignored,
        /// leaving the service unauthorized.
        /// </summary>
        protected void LoadStoredCredentials() {
            var json = _secureSettings.GetValue(_settingPrefix + "_Credentials", (string)null);
            if (json != null) {
                try {
                    var obj = JObject.Parse(json);
                    _serverUrl = (string)obj["serverUrl"];
                    _davPath = (string)obj["davPath"];
                    _username = (string)obj["username"];
                    _password = (string)obj["password"];
                    _isAuthorized = true;
                } catch (Exception) { }
            }
        }

        public async Task<bool> ConnectAsync(string serverUrl, string username, string password, string davPath = null, CancellationToken cancellationToken = default(CancellationToken)) {
            _serverUrl = serverUrl.TrimEnd('/');
            _username = username;
            _password = password;
            _davPath = EnsureTrailingSlash(davPath ?? GetDefaultDavPath(_preset));

            try {
                var testUrl = _serverUrl + _davPath;
                var headers = GetAuthHeaders();
                headers["Depth"] = "0";
                var response = await _webaccess.PropfindAsync(testUrl, headers, cancellationToken);
                // A null response counts as a rejection, and nothing is stored.
                if (response == null) {
                    _isAuthorized = false;
                    return false;
                }
                StoreCredentials();
                _isAuthorized = true;
                return true;
            } catch (Exception e) {
                _lastAsyncException = e;
                _isAuthorized = false;
                return false;
            }
        }

        /// <summary>
        /// Clears both the stored entry and the in-memory credentials, so a later operation fails
        /// EnsureConnected.
        /// </summary>
        public virtual void Disconnect() {
            _secureSettings.DeleteValue(_settingPrefix + "_Credentials");
            _username = null;
            _password = null;
            _serverUrl = null;
            _davPath = null;
            _isAuthorized = false;
        }

        protected void StoreCredentials() {
            var obj = new JObject {
                ["serverUrl"] = _serverUrl,
                ["davPath"] = _davPath,
                ["username"] = _username,
                ["password"] = _password,
            };
            _secureSettings.SetValue(_settingPrefix + "_Credentials", obj.ToString());
        }

        /// <summary>
        /// A new dictionary is returned on each call, so callers can add Depth or Destination
        /// without affecting other requests. Example: user "u" and password "p" give "Basic dTpw".
        /// </summary>
        protected Dictionary<string, string> GetAuthHeaders() {
            var headers = new Dictionary<string, string>();
            var authBytes = Encoding.UTF8.GetBytes(_username + ":" + _password);
            var authToken = Convert.ToBase64String(authBytes);
            headers[HttpRequestHeader.Authorization.ToString()] = "Basic " + authToken;
            return headers;
        }

        /// <summary>
        /// A null path throws here; ConnectAsync passes null only after replacing it with the
        /// preset default.
        /// </summary>
        protected string EnsureTrailingSlash(string path) {
            if (!path.EndsWith("/", StringComparison.Ordinal)) {
                return path + "/";
            }
            return path;
        }

        /// <summary>
        /// Takes the last segment and unescapes it: "/dav/a%20b/" gives "a b", while "/" gives "".
        /// </summary>
        protected string GetNameFromHref(string href) {
            if (string.IsNullOrEmpty(href)) {
                return null;
            }
            if (href[href.Length - 1] == '/') {
                href = href.Substring(0, href.Length - 1);
            }
            int pos = href.LastIndexOf('/');
            if (pos < 0) {
                return Uri.UnescapeDataString(href);
            }
            return Uri.UnescapeDataString(href.Substring(pos + 1));
        }

        /// <summary>
        /// Keeps the result escaped so it can serve as an ID: "/dav/x/a%20b.txt" gives "/dav/x",
        /// and "/top" gives "".
        /// </summary>
        protected string GetParentFromHref(string href) {
            if (string.IsNullOrEmpty(href)) {
                return null;
            }
            if (href[href.Length - 1] == '/') {
                href = href.Substring(0, href.Length - 1);
            }
            int pos = href.LastIndexOf('/');
            if (pos < 0) {
                return "";
            }
            return href.Substring(0, pos);
        }

        /// <summary>
        /// Whole seconds since the Unix epoch, with the fraction truncated; a time of Unspecified
        /// kind is treated as local by ToUniversalTime.
        /// </summary>
        protected long GetUnixTimestamp(DateTime dt) {
            return (long)(dt.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Empty and malformed content both become null, and callers treat that as having no data.
        /// </summary>
        protected XmlDocument ParseXml(string content) {
            if (string.IsNullOrEmpty(content)) {
                return null;
            }

            try {
                var result = new XmlDocument();
                result.LoadXml(content);
                return result;
            } catch (Exception) {
                return null;
            }
        }

        protected CloudItem GetItemInfoFromXml(XmlElement xmlResponse) {
            var xmlHRef = xmlResponse["href", "DAV:"];
            if (xmlHRef == null) {
                return null;
            }

            // The href stays escaped as the server sent it, so IDs can be joined into request URLs;
            // only the name helper unescapes it.
            var href = xmlHRef.InnerText;
            if (string.IsNullOrEmpty(href)) {
                return null;
            }

            DateTime lastModified = DateTime.MinValue;
            long size = 0;

            // Only the first propstat is read. An unparsable date leaves DateTime.MinValue, and an
            // unparsable or missing length leaves 0.
            var xmlPropstat = xmlResponse["propstat", "DAV:"];
            if (xmlPropstat != null) {
                var xmlProp = xmlPropstat["prop", "DAV:"];
                if (xmlProp != null) {
                    var xmlDateModified = xmlProp["getlastmodified", "DAV:"];
                    if (xmlDateModified != null) {
                        DateTime.TryParse(xmlDateModified.InnerText, out lastModified);
                    }
                    var xmlSize = xmlProp["getcontentlength", "DAV:"];
                    if (xmlSize != null) {
                        long.TryParse(xmlSize.InnerText, out size);
                    }
                }
            }

            // Whether an item is a folder depends only on the href's trailing slash: "/dav/x/"
            // becomes folder "x" with ID "/dav/x" and parent "/dav".
            var isFolder = href.EndsWith("/", StringComparison.Ordinal);
            var name = GetNameFromHref(href);
            var parentId = GetParentFromHref(href);

            if (isFolder) {
                var folderId = href.TrimEnd('/');
                return new CloudFolder(name, lastModified.ToUniversalTime(), folderId, parentId);
            } else {
                return new CloudFile(name, size, lastModified.ToUniversalTime(), href, parentId);
            }
        }

        /// <summary>
        /// Checks only the flag; a stale stored login still passes, and the failure then appears as
        /// a request error.
        /// </summary>
        protected void EnsureConnected() {
            if (!_isAuthorized) {
                throw new InvalidOperationException("Not connected. Call ConnectAsync first.");
            }
        }

        public bool HasDedicatedAppFolder => false;

        /// <summary>
        /// Reports the device's general online state, not whether this server can be reached.
        /// </summary>
        public Quatetec.Util.OnlineState Availability => OnlineStatus.GetOnlineState("", false);

        public bool IsReadOnly => false;

        public virtual string GetWebFolderURL(string sFolderID) {
            return null;
        }

        public async Task<GetListCloudActionResult> GetListAsync(string folderID, CancellationToken cancellationToken) {
            _lastAsyncException = null;
            if (folderID == null) {
                folderID = "";
            }

            try {
                EnsureConnected();

                var actionResult = new GetListCloudActionResult();
                // An empty ID lists _davPath. Other IDs get a slash so the request targets the
                // collection itself.
                var folderPath = string.IsNullOrEmpty(folderID) ? _davPath : EnsureTrailingSlash(folderID);
                var requestUrl = _serverUrl + folderPath;

                var headers = GetAuthHeaders();
                // Depth 1 returns the folder itself plus its direct children, not deeper levels.
                headers["Depth"] = "1";
                var responseText = await _webaccess.PropfindAsync(requestUrl, headers, cancellationToken);

                var xmlDoc = ParseXml(responseText);
                // An empty or unparsable reply gives an empty listing rather than an error.
                if (xmlDoc == null) {
                    return actionResult;
                }

                // Only direct children of the multistatus root are examined; whitespace and other
                // non-element nodes are skipped.
                foreach (XmlNode xmlResponse in xmlDoc.DocumentElement.ChildNodes) {
                    if (!(xmlResponse is XmlElement xmlResponseElement) || xmlResponseElement.LocalName != "response") {
                        continue;
                    }

                    var item = GetItemInfoFromXml(xmlResponseElement);
                    if (item == null) {
                        continue;
                    }

                    if (item is CloudFile file) {
                        actionResult.Files.Add(file);
                    } else if (item is CloudFolder folder) {
                        // The server lists the requested folder as its own first response; it is
                        // dropped by comparing slash-trimmed IDs, unescaped, as the server may
                        // escape other characters, or in other case, than the IDs built here.
                        var currentFolderId = folderPath.TrimEnd('/');
                        // An href of "/" parses to an empty name and is skipped by the second
                        // test.
                        if (Uri.UnescapeDataString(folder.ID) == Uri.UnescapeDataString(currentFolderId) || folder.Name == "") {
                            continue;
                        }
                        actionResult.Folders.Add(folder);
                    }
                }

                return actionResult;
            } catch (Exception e) {
                _lastAsyncException = e;
                return null;
            }
        }

        public async Task<FileCloudActionResult> CreateFileAsync(string sLocalFilePath, string sName, string sParentID, DateTime tModified, CancellationToken cancellationToken) {
            _lastAsyncException = null;

            try {
                EnsureConnected();

                // File IDs are escaped server-relative paths, e.g. parent "/dav/x" and name "a b.txt"
                // give "/dav/x/a%20b.txt".
                var parentPath = string.IsNullOrEmpty(sParentID) ? _davPath : EnsureTrailingSlash(sParentID);
                var filePath = parentPath + Uri.EscapeDataString(sName);
                var requestUrl = _serverUrl + filePath;

                var fileInfo = new System.IO.FileInfo(sLocalFilePath);
                var fileSize = fileInfo.Length;

                var headers = GetAuthHeaders();
                headers[HttpRequestHeader.ContentType.ToString()] = "application/octet-stream";
                // The modification time travels as Unix seconds in a header. The returned file
                // reports tModified, not a time read back from the server.
                headers["X-OC-MTime"] = GetUnixTimestamp(tModified).ToString();

                // FileShare.Read lets other readers open the local file during the upload.
                using (var fsFile = new System.IO.FileStream(sLocalFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
                    await _webaccess.PutDataAsync(requestUrl, fsFile, headers, cancellationToken);
                }

                // The parent ID is slash-trimmed so it matches folder IDs produced by listings.
                return new FileCloudActionResult(new CloudFile(sName, fileSize, tModified, filePath, parentPath.TrimEnd('/')));
            } catch (Exception e) {
                _lastAsyncException = e;
                return null;
            }
        }

        public async Task<FileCloudActionResult> UpdateFileAsync(string sLocalFilePath, string sID, DateTime tModified, CancellationToken cancellationToken) {
            _lastAsyncException = null;

            try {
                EnsureConnected();

                // The ID is already an escaped server path, so it is used without further
                // escaping.
                var requestUrl = _serverUrl + sID;
                var fileInfo = new System.IO.FileInfo(sLocalFilePath);
                var fileSize = fileInfo.Length;

                var headers = GetAuthHeaders();
                headers[HttpRequestHeader.ContentType.ToString()] = "application/octet-stream";
                headers["X-OC-MTime"] = GetUnixTimestamp(tModified).ToString();

                using (var fsFile = new System.IO.FileStream(sLocalFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read)) {
                    await _webaccess.PutDataAsync(requestUrl, fsFile, headers, cancellationToken);
                }

                // Unlike the ID, the returned name is unescaped.
                var fileName = GetNameFromHref(sID);
                var parentId = GetParentFromHref(sID);
                return new FileCloudActionResult(new CloudFile(fileName, fileSize, tModified, sID, parentId));
            } catch (Exception e) {
                _lastAsyncException = e;
                return null;
            }
        }

        public async Task<DownloadFileCloudActionResult> DownloadFileAsync(string sID, string sLocalFilePath, CancellationToken cancellationToken) {
            _lastAsyncException = null;
            string tempFile = null;

            try {
                EnsureConnected();

                var headers = GetAuthHeaders();
                tempFile = System.IO.Path.GetTempFileName();
                var requestUrl = _serverUrl + sID;

                // Downloading into a temp file first means the existing local file is removed only
                // after the transfer has completed.
                await _webaccess.DownloadFileAsync(requestUrl, tempFile, headers, cancellationToken);
                System.IO.File.Delete(sLocalFilePath);
                System.IO.File.Move(tempFile, sLocalFilePath);

                return new DownloadFileCloudActionResult(sID);
            } catch (Exception e) {
                _lastAsyncException = e;
                // A failed download or move leaves no temp file behind.
                if (tempFile != null) {
                    System.IO.File.Delete(tempFile);
                }
                return null;
            }
        }

        public async Task<CloudActionResult> DeleteFileAsync(string sID, CancellationToken cancellationToken) {
            _lastAsyncException = null;
            var actionResult = new CloudActionResult();

            try {
                EnsureConnected();

                var headers = GetAuthHeaders();
                var requestUrl = _serverUrl + sID;
                // Files and folders are removed by the same DELETE request; DeleteFolderAsync
                // differs only in its name.
                await _webaccess.DeleteAsync(requestUrl, headers, cancellationToken);
                return actionResult;
            } catch (Exception e) {
                _lastAsyncException = e;
                return null;
            }
        }

        public async Task<FileCloudActionResult> MoveFileAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken) {
            _lastAsyncException = null;

            try {
                EnsureConnected();
                // The type check depends on the href the server reports for the destination; a
                // mismatch is thrown and recorded as the error.
                var item = await _MoveItemAsync(sID, sNewName, sNewParentID, false, cancellationToken);
                if (item is CloudFile file) {
                    return new FileCloudActionResult(file);
                } else {
                    throw new InvalidOperationException("MoveFile: moved item is not a file (" + sID + ")");
                }
            } catch (Exception e) {
                _lastAsyncException = e;
                return null;
            }
        }

        public async Task<FolderCloudActionResult> MoveFolderAsync(string sID, string sNewName, string sNewParentID, CancellationToken cancellationToken) {
            _lastAsyncException = null;

            try {
                EnsureConnected();

                var item = await _MoveItemAsync(sID, sNewName, sNewParentID, true, cancellationToken);
                if (item is CloudFolder folder) {
                    return new FolderCloudActionResult(folder);
                } else {
                    throw new InvalidOperationException("MoveFolder: moved item is not a folder (" + sID + ")");
                }
            } catch (Exception e) {
                _lastAsyncException = e;
                return null;
            }
        }

        /// <summary>
        /// A null new name or parent keeps the current one, an empty parent is the DAV root; folders
        /// get a trailing slash on the destination.
        /// </summary>
        private async Task<CloudItem> _MoveItemAsync(string sID, string sNewName, string sNewParentID, bool isFolder, CancellationToken cancellationToken) {
            // The current name comes back unescaped from GetNameFromHref, so escaping it again
            // restores single escaping. Example: "/dav/x/a%20b.txt" moved to parent "/dav/y" gives
            // name "a b.txt" and destination "/dav/y/a%20b.txt".
            var itemName = Uri.EscapeDataString(sNewName ?? GetNameFromHref(sID));
            var parentPath = sNewParentID == "" ? _davPath : EnsureTrailingSlash(sNewParentID ?? GetParentFromHref(sID));
            var destPath = parentPath + itemName;
            if (isFolder) {
                destPath = EnsureTrailingSlash(destPath);
            }

            var headers = GetAuthHeaders();
            // Destination must be an absolute URI. Overwrite "F" makes the server refuse to
            // replace an existing item at the destination.
            headers["Destination"] = (new Uri(_serverUrl + destPath)).AbsoluteUri;
            headers["Overwrite"] = "F";
            await _webaccess.MoveAsync(_serverUrl + sID, headers, cancellationToken);

            // Return item info by doing a PROPFIND on the destination
            var propfindHeaders = GetAuthHeaders();
            propfindHeaders["Depth"] = "0";
            // Depth 0 returns only the destination, and the first response that parses becomes the
            // result.
            string responseText = await _webaccess.PropfindAsync(_serverUrl + destPath, propfindHeaders, cancellationToken);
            var xmlDoc = ParseXml(responseText);
            var xmlRoot = xmlDoc?.DocumentElement;
            if (xmlRoot != null) {
                foreach (XmlNode xmlResponse in xmlRoot.ChildNodes) {
                    if (xmlResponse is XmlElement xmlResponseElement && xmlResponseElement.LocalName == "response") {
                        var item = GetItemInfoFromXml(xmlResponseElement);
                        if (item != null) {
                            return item;
                        }
                    }
                }
            }

            throw new InvalidOperationException("Move: PROPFIND on destination returned no item (" + destPath + ")");
        }

        public async Task<FolderCloudActionResult> CreateFolderAsync(string sFolderName, string sParentID, CancellationToken cancellationToken) {
            _lastAsyncException = null;

            try {
                EnsureConnected();

                var parentPath = string.IsNullOrEmpty(sParentID) ? _davPath : EnsureTrailingSlash(sParentID);
                // The folder ID has no trailing slash, matching IDs from listings. Its time is
                // DateTime.MinValue because the server is not queried after MKCOL.
                var folderPath = parentPath + Uri.EscapeDataString(sFolderName);
                var requestUrl = _serverUrl + folderPath;

                var headers = GetAuthHeaders();
                await _webaccess.MkcolAsync(requestUrl, headers, cancellationToken);
                return new FolderCloudActionResult(new CloudFolder(sFolderName, DateTime.MinValue, folderPath, parentPath.TrimEnd('/')));
            } catch (Exception e) {
                _lastAsyncException = e;
                return null;
            }
        }

        public async Task<CloudActionResult> DeleteFolderAsync(string sID, CancellationToken cancellationToken) {
            _lastAsyncException = null;
            var actionResult = new CloudActionResult();

            try {
                EnsureConnected();

                var headers = GetAuthHeaders();
                var requestUrl = _serverUrl + sID;
                await _webaccess.DeleteAsync(requestUrl, headers, cancellationToken);
                return actionResult;
            } catch (Exception e) {
                _lastAsyncException = e;
                return null;
            }
        }

        /// <summary>
        /// Presets without a known server give "", leaving the user to supply the address.
        /// </summary>
        public static string GetDefaultServerUrl(WebDAVPreset preset) {
            switch (preset) {
                case WebDAVPreset.MagentaCLOUD:
                    return "https://magentacloud.de";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Unknown presets use "/", the server root.
        /// </summary>
        public static string GetDefaultDavPath(WebDAVPreset preset) {
            switch (preset) {
                case WebDAVPreset.MagentaCLOUD:
                    return "/remote.php/webdav/";
                default:
                    return "/";
            }
        }
    }
}
