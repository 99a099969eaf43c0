/*
 * Connects to a WebDAV server with HTTP Basic Auth. It asks the auth UI for credentials described
 * by a field list and passes a callback that tries the inherited ConnectAsync with the entered
 * values. The callback returns null on success or an error text key, to which the exception
 * message is appended.
 */
using Quatetec.Util;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quatetec.Cloud
{
    /// <summary>
    /// WebDAV cloud service using HTTP Basic Auth.
    /// </summary>
    public class ServiceWebDAVBasicAuth : ServiceWebDAV, ICloudServiceAuthAsync
    {
        public const string SERVICENAME = "WebDAVBasicAuth";
        public const string SERVICEDISPLAYNAME = "WebDAV";
        public override string Name => SERVICENAME;

        public ServiceWebDAVBasicAuth() : base(WebDAVPreset.Custom)
        {
        }

        /// <summary>
        /// The keys here must match the ones the connect callback reads; only the path is
        /// mandatory.
        /// </summary>
        public static List<InputField> GetConnectionFields()
        {
            return new List<InputField>()
            {
                new InputField("serverUrl", "Cloud_WebDAV_ServerURL", InputFieldType.Url, isMandatory: false,
                    predefinedContent: "https://cloud.example/remote.php"),
                new InputField("davPath", "Cloud_WebDAV_Path", InputFieldType.Text, isMandatory: true,
                    predefinedContent: "/dav/files/sampleuser/"),
                new InputField("username", "Cloud_WebDAV_Username", InputFieldType.Username, isMandatory: false,
                    predefinedContent: "sampleuser"),
                new InputField("password", "Cloud_WebDAV_Password", InputFieldType.Password, isMandatory: false)
            };
        }

        public async Task<bool> ConnectAsync(ICloudServiceAuthUI authUI, CancellationToken cancellationToken)
        {
            // Missing entries default to empty text, and a missing or blank path becomes "/".
            var connectAction = new Func<Dictionary<string, string>, Task<string>>(async result =>
            {
                var serverUrl = result.ContainsKey("serverUrl") ? result["serverUrl"] : "";
                var username = result.ContainsKey("username") ? result["username"] : "";
                var password = result.ContainsKey("password") ? result["password"] : "";
                var davPath = result.ContainsKey("davPath") ? result["davPath"] : "/";
                if (string.IsNullOrWhiteSpace(davPath))
                    davPath = "/";
                if (!await ConnectAsync(serverUrl, username, password, davPath, cancellationToken))
                {
                    var message = _lastAsyncException?.Message ?? "";
                    return "Cloud_WebDAV_ConnectionFailed" + (string.IsNullOrEmpty(message) ? "" : "\n" + message);
                }
                return null;
            });

            var result = await authUI.RequestCredentials("Cloud_WebDAV_Title", GetConnectionFields(), connectAction);
            // Succeeds only when the UI returned a result and the service ended up authorized.
            return result != null && _isAuthorized;
        }

        /// <summary>
        /// This service has no callback URL to process, so it always reports false.
        /// </summary>
        public bool ProcessCallbackURL(string url) => false;
    }
}
