namespace Quatetec.AppBase
{
    /// <summary>
    /// Enumeration of operating systems the app can run on.
    /// </summary>
    public enum OperatingSystem
    {
        /// <summary>
        /// Null is the zero default, so an unset value matches no platform flag.
        /// </summary>
        Null = 0,
        Other = 1,
        Windows = 2,
        Android = 3,
        iOS = 4,
        macOS = 5,
        /// <summary>
        /// Win32 also satisfies IsWindows and IsDesktop.
        /// </summary>
        Win32 = 6,
        Linux = 7,
    }
}
