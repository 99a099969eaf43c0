using System;
using System.Reflection;

namespace Quatetec
{
  /// <summary>
  /// Registers the build time app credentials embedded in this assembly - ONCE, at program start.
  /// Process wide: the first successful registration wins.
  /// </summary>
  public static class SpmAppCredentials
  {
    /// <summary> Embedded resource name. </summary>
    public const string RESOURCE_NAME = "Quatetec.SpmAppCredentials.json";

    private const string LOGTAG = "Credentials";

    private static readonly object s_lock = new object();
    private static bool s_registered;

    /// <summary> Loads the embedded credentials resource of this assembly. Idempotent. Exceptions are
    /// logged, never fatal - the cloud then simply has no app credentials. </summary>
    public static bool Register()
    {
      lock (s_lock)
      {
        // Once registration has succeeded, later calls return true without reloading. After a
        // failure, nothing is stored, so the next call tries again.
        if (s_registered)
          return true;

        try
        {
          Assembly assembly = typeof(SpmAppCredentials).Assembly;

          using (var stream = assembly.GetManifestResourceStream(RESOURCE_NAME))
          {
            if (stream == null)
            {
              AppBase.AppBase.Singleton?.Logging?.Error(LOGTAG, "no app credentials embedded in this build (.credentials/spm/credentials.json missing at build time) - cloud OAuth services unavailable");
              return false;
            }

            // Only a successful load sets s_registered. A resource that cannot be parsed returns
            // false and will be read again on the next call.
            if (!Quatetec.AppBase.AppCredentials.Load(stream))
            {
              AppBase.AppBase.Singleton?.Logging?.Error(LOGTAG, "embedded app credentials could not be parsed");
              return false;
            }
          }

          // The flag is set while still holding the lock, so two threads starting at once cannot
          // both load the credentials.
          s_registered = true;
          return true;
        }
        catch (Exception exception)
        {
          // Logging goes through null-conditional calls so that a failure here cannot throw when
          // the application singleton or its logger is not set up yet.
          AppBase.AppBase.Singleton?.Logging?.Exception(LOGTAG, exception, "SpmAppCredentials.Register", Quatetec.Util.LogLevel.Error);
          return false;
        }
      }
    }
  }
}
