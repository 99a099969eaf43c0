using Quatetec.AppBase;

namespace Quatetec.Cloud
{
    /// <summary>
    /// Builds a cloud service instance by service name. Service classes take clientId/clientSecret at construction.
    /// </summary>
    public static class ServiceFactory
    {
        public const string SERVICENAME_NONE = "NONE";

        /// <summary>
        /// Returns the service name of an available service given its display name, or
        /// SERVICENAME_NONE if no service has this display name.
        /// </summary>
        /// <param name="displayname">The display name of a service, e.g. "Dropbox".</param>
        /// <returns>The service name, e.g. "Dropbox2", or SERVICENAME_NONE.</returns>
        public static string GetServicenameByDisplayname(string displayname)
        {
            // The first matching entry wins, so two services sharing a display name would make the
            // later one unreachable by display name.
            foreach (var kv in AvailableServices)
            {
                if (kv.Value == displayname)
                {
                    return kv.Key;
                }
            }
            return ServiceFactory.SERVICENAME_NONE;
        }

        /// <summary>
        /// Creates the cloud service for the given service name.
        /// </summary>
        /// <param name="serviceName">The service name, e.g. "Dropbox2".</param>
        /// <returns>The service instance or null.</returns>
        public static ICloudServiceAsync Create(string serviceName)
        {
            AppBase.AppBase.Singleton.Logging.Log(serviceName, "ServiceFactory.Create service " + serviceName);
            try
            {
                // Both the "NONE" marker and null mean that no service is selected, and both yield
                // null rather than an exception.
                if ((serviceName == SERVICENAME_NONE) || (serviceName == null))
                {
                    return null;
                }

                // Magenta and WebDAV are created before the credential lookup, so they work even
                // when no OAuth client id is configured for this platform.
                if (serviceName == ServiceMagenta.SERVICENAME)
                {
                    return new ServiceMagenta();
                }
                if (serviceName == ServiceWebDAVBasicAuth.SERVICENAME)
                {
                    return new ServiceWebDAVBasicAuth();
                }

                // Only the OAuth services reach this point, and their construction depends on a
                // client id being available for the current operating system.
                CloudClientCredential credential = CloudCredentials.Get(serviceName, AuthPlatform.Current.OperatingSystem);
                if (credential == null)
                {
                    return null; // no credentials available on this platform
                }

                // A name can get past the credential lookup and still match no case here, and the
                // default then returns null, the same as a missing credential.
                switch (serviceName)
                {
                    case ServiceDropbox.SERVICENAME:
                        return new ServiceDropbox(credential.ClientId, credential.ClientSecret);
                    case ServiceGoogle.SERVICENAME:
                        return new ServiceGoogle(credential.ClientId, credential.ClientSecret);
                    case ServiceMicrosoft.SERVICENAME:
                        return new ServiceMicrosoft(credential.ClientId, credential.ClientSecret);
                    default:
                        return null;
                }
            }
            catch (System.Exception ex)
            {
                AppBase.AppBase.Singleton.Logging.Exception("CloudAsync", ex, "Create", Util.LogLevel.Error);
            }
            // Any exception during construction is logged and swallowed, so callers see null for
            // an unknown service, missing credentials or a failure alike.
            return null;
        }

        // serviceName, displayname
        public static System.Collections.Generic.Dictionary<string, string> AvailableServices = new System.Collections.Generic.Dictionary<string, string>
        {
            { ServiceDropbox.SERVICENAME, ServiceDropbox.SERVICEDISPLAYNAME },
            { ServiceGoogle.SERVICENAME, ServiceGoogle.SERVICEDISPLAYNAME },
            { ServiceMicrosoft.SERVICENAME, ServiceMicrosoft.SERVICEDISPLAYNAME },
            { ServiceMagenta.SERVICENAME, ServiceMagenta.SERVICEDISPLAYNAME },
            { ServiceWebDAVBasicAuth.SERVICENAME, ServiceWebDAVBasicAuth.SERVICEDISPLAYNAME },
        };
    }
}
