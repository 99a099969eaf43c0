/*
 * Connects a MagentaCLOUD WebDAV account through the Nextcloud Login Flow v2 and leaves the
 * inherited WebDAV state ready for use. ConnectAsync posts to the server's login endpoint, opens
 * the returned login page through authUI, and polls the returned endpoint every two seconds until
 * the server hands out a login name and app password. It stores these in _username and _password,
 * may switch _serverUrl to the server the poll reports, and checks them with a PROPFIND before
 * saving them. Every failure returns false and records an exception in _lastAsyncException; a
 * cancellation returns false and leaves it null.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using Quatetec.AppBase;

namespace Quatetec.Cloud
{
    /// <summary>
    /// MagentaCLOUD WebDAV backend.
    /// Uses the Nextcloud Login Flow v2.
    /// </summary>
    public class ServiceMagenta : ServiceWebDAV, ICloudServiceAuthAsync
    {
        #region CONSTANTS

        public const string SERVICENAME = "Magenta";
        public const string SERVICEDISPLAYNAME = "MagentaCLOUD";

        const string _defaultServerUrl = "https://magentacloud.de";

        #endregion

        #region ICloudServiceAuthentication - other properties

        public override string Name { get { return SERVICENAME; } }
        public override string DisplayName { get { return SERVICEDISPLAYNAME; } }

        #endregion

        #region Ctors

        /// <summary>
        /// Passes the MagentaCLOUD preset to the WebDAV base; ConnectAsync uses the same preset
        /// again to choose the DAV path after login.
        /// </summary>
        public ServiceMagenta()
          : base(WebDAVPreset.MagentaCLOUD)
        {
        }

        #endregion

        #region ICloudServiceAuthentication - methods

        // Login Flow v2 has no browser callback URL to process.
        public bool ProcessCallbackURL(string url) { return false; }

        public async Task<bool> ConnectAsync(ICloudServiceAuthUI authUI, CancellationToken cancellationToken)
        {
            // Each connect starts from the default host. A successful poll may later replace it
            // with the server that the poll reports.
            _serverUrl = _defaultServerUrl;
            _lastAsyncException = null;
            try
            {
                // 1. Initiate Login Flow v2
                string initUrl = _serverUrl + "/index.php/login/v2";
                var initHeaders = new Dictionary<string, string> {
                    { HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded" },
                    { HttpRequestHeader.UserAgent.ToString(), AppBase.AppBase.Singleton.Manifest.AppName } };
                // The init request has an empty form body. A null reply counts as failure and is
                // recorded in _lastAsyncException.
                string initResponse = await _webaccess.PostAsync(initUrl, "", initHeaders, cancellationToken);
                if (initResponse == null)
                {
                    _lastAsyncException = new Exception("Login Flow v2 init failed: no response");
                    return false;
                }

                // A malformed reply, or one without a poll object, makes the parse or the casts
                // below throw; the outer generic catch records that exception.
                var initJson = JObject.Parse(initResponse);
                var poll = (JObject)initJson["poll"];
                string pollToken = (string)poll["token"];
                string pollEndpoint = (string)poll["endpoint"];
                string loginUrl = (string)initJson["login"];

                // 2. Open login page in the browser
                authUI.OpenURL(loginUrl);

                // 3. Poll until the user completes login (or the user cancels)
                string loginName = null;
                string appPassword = null;
                // The loop ends only when a poll yields both credentials or the token is
                // cancelled. Polls that return null, lack the fields or throw are simply retried.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // Waits 2 seconds between polls. A cancel during the delay or a poll throws
                    // OperationCanceledException, which the inner catch's filter lets through to
                    // the outer handler below.
                    await Task.Delay(2000, cancellationToken);
                    try
                    {
                        var pollHeaders = new Dictionary<string, string> {
                            { HttpRequestHeader.ContentType.ToString(), "application/x-www-form-urlencoded" },
                            { HttpRequestHeader.UserAgent.ToString(), AppBase.AppBase.Singleton.Manifest.AppName } };
                        // The poll token is sent as a form value, so it is percent-escaped the
                        // same way EscapeDataString escapes any data string.
                        string pollBody = "token=" + Uri.EscapeDataString(pollToken);
                        string pollResponse = await _webaccess.PostAsync(pollEndpoint, pollBody, pollHeaders, cancellationToken);
                        if (pollResponse == null)
                            continue;

                        var json = JObject.Parse(pollResponse);
                        if (json.ContainsKey("loginName") && json.ContainsKey("appPassword"))
                        {
                            loginName = (string)json["loginName"];
                            appPassword = (string)json["appPassword"];
                            if (json.ContainsKey("server"))
                                _serverUrl = ((string)json["server"]).TrimEnd('/');
                            break;
                        }
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException)) { /* poll again */ }
                }

                // Reached with null credentials when the loop condition sees the cancellation
                // before any delay or poll throws.
                if (loginName == null || appPassword == null)
                {
                    _lastAsyncException = new Exception("Login Flow v2: authentication timed out or was cancelled");
                    _isAuthorized = false;
                    return false;
                }

                _username = loginName;
                _password = appPassword;
                // The DAV path depends on _username being set first, so the assignments above must
                // come before this call.
                _davPath = GetDefaultDavPath(WebDAVPreset.MagentaCLOUD);

                // Verify the credentials actually work against the user's WebDAV root.
                var verifyHeaders = GetAuthHeaders();
                // Depth 0 limits the PROPFIND to the root collection itself; a null reply means
                // the new credentials were not accepted.
                verifyHeaders["Depth"] = "0";
                string verify = await _webaccess.PropfindAsync(_serverUrl + _davPath, verifyHeaders, cancellationToken);
                if (verify == null)
                {
                    _lastAsyncException = new Exception("Login Flow v2: PROPFIND verification failed");
                    _isAuthorized = false;
                    return false;
                }

                // Credentials are persisted only after the PROPFIND succeeds, so rejected app
                // passwords are never stored.
                StoreCredentials();
                _isAuthorized = true;
                return true;
            }
            catch (OperationCanceledException)
            {
                // _lastAsyncException stays null on this path, so callers can tell a cancel apart
                // from a failure.
                _isAuthorized = false;
                return false;
            }
            catch (Exception ex)
            {
                _lastAsyncException = ex;
                _isAuthorized = false;
                return false;
            }
        }

        #endregion
    }
}
