namespace Quatetec.AppBase
{
    /// <summary>
    /// Enumeration of app env this app runs in.
    /// </summary>
    public enum AppType
    {
        /// <summary>
        /// Stored or compared values depend on these numbers; keep them fixed.
        /// </summary>
        Unknown = 0,
        Native = 1,
        NativeMsix = 2,
        Maui = 3,
        MauiMsix = 4,
    }
}
