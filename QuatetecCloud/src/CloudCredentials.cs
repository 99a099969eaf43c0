using Quatetec.AppBase;

namespace Quatetec.Cloud
{
    /// <summary>
    /// OAuth client credentials of a service: client id plus optional client secret (empty if not used).
    /// </summary>
    public sealed class CloudClientCredential
    {
        /// <summary>client id</summary>
        public string ClientId;
        /// <summary>client secret (empty if not used)</summary>
        public string ClientSecret;
    }

    /// <summary>
    /// Per-service OAuth client credentials, resolved by AppCredentials.
    /// </summary>
    public static class CloudCredentials
    {
        /// <summary>
        /// These are the credential file's base names, not the service names used by
        /// ServiceFactory; for example, "Dropbox2" maps to "dropbox2".
        /// </summary>
        public const string DROPBOX = "dropbox2";
        public const string GOOGLEDRIVE = "googledrive";
        public const string ONEDRIVE = "microsoft_onedrive";

        /// <summary>
        /// Returns the OAuth client credentials of a service for a platform or null if no client id is available.
        /// </summary>
        /// <param name="serviceName">The service name, e.g. "Dropbox2". Expects supported services.</param>
        /// <param name="os">The platform the app runs on. Expects a supported platform.</param>
        /// <returns>The client id and, if known, the secret -or- null.</returns>
        public static CloudClientCredential Get(string serviceName, OperatingSystem os)
        {
            string baseName;
            string idKey;
            string secretKey;
            // The service name selects the credential file section, and the operating system
            // selects which id and secret keys to read; unsupported pairs return null.
            switch (serviceName)
            {
                case ServiceDropbox.SERVICENAME:
                    baseName = DROPBOX;
                    switch (os)
                    {
                        case OperatingSystem.Win32:
                        case OperatingSystem.Windows:
                        // Linux reuses the Windows Dropbox client, which carries no secret, so its
                        // ClientSecret comes back empty.
                        case OperatingSystem.Linux: idKey = "clientid_windows"; secretKey = null; break;
                        case OperatingSystem.Android: idKey = "clientid_android"; secretKey = "clientsecret_android"; break;
                        case OperatingSystem.iOS:
                        case OperatingSystem.macOS: idKey = "clientid_ios"; secretKey = "clientsecret_ios"; break;
                        default: return null;
                    }
                    break;

                case ServiceGoogle.SERVICENAME:
                    baseName = GOOGLEDRIVE;
                    switch (os)
                    {
                        case OperatingSystem.Win32:
                        case OperatingSystem.Windows:
                        // Windows and Linux share the Google desktop-app client, the only Google
                        // variant here that reads a secret.
                        case OperatingSystem.Linux: idKey = "clientid_windows_desktop"; secretKey = "clientsecret_windows_desktop"; break;
                        // Android reads the same id key as iOS and macOS, and none of them reads a
                        // secret.
                        case OperatingSystem.Android: idKey = "clientid_ios"; secretKey = null; break;
                        case OperatingSystem.iOS:
                        case OperatingSystem.macOS: idKey = "clientid_ios"; secretKey = null; break;
                        default: return null;
                    }
                    break;

                case ServiceMicrosoft.SERVICENAME:
                    baseName = ONEDRIVE;
                    // Microsoft ignores the operating system, so every platform resolves the same
                    // id and secret keys.
                    idKey = "clientid";
                    secretKey = "clientsecret"; // Microsoft uses the same secretKey for all platforms
                    break;

                default:
                    return null;
            }

            string clientId = AppCredentials.Get(baseName, idKey);
            // An empty client id counts the same as a missing one, because no OAuth flow can start
            // without it.
            if (string.IsNullOrEmpty(clientId))
            {
                AppBase.AppBase.Singleton.Logging.Error("CloudCredentials", "no client id for " + serviceName + " on " + os.ToString() + " (credentials '" + baseName + "' / '" + idKey + "') - credentials file not loaded or incomplete");
                return null;
            }

            // ClientSecret is never null: it is empty when no secret key applies or when the key
            // has no value.
            return new CloudClientCredential
            {
                ClientId = clientId,
                ClientSecret = (secretKey != null) ? (AppCredentials.Get(baseName, secretKey) ?? "") : ""
            };
        }
    }
}
