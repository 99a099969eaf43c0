namespace Quatetec.AppBase
{
    /// <summary>
    /// Well-known token keys for path substitution. Each consumer matches
    /// against the same keys so a single source of truth flows through
    /// every path the app generates.
    /// </summary>
    public static class PathTokens
    {
        // Identity
        public const string ProductID      = "App.ProductID";
        /// <summary>
        /// Values are the lookup keys; renaming one breaks every path template that uses it.
        /// </summary>
        public const string Name           = "App.Name";
        public const string BaseName       = "App.BaseName";
        public const string Publisher      = "App.Publisher";
        public const string BasePublisher  = "App.BasePublisher";
        public const string GroupIdentifier = "App.GroupIdentifier";

        // App variant set
        public const string Generation     = "App.Generation";
        public const string BaseProductID  = "App.BaseProductID";
        public const string AppType        = "App.AppType";

        public const string DocumentsPath  = "App.DocumentsPath";

        /// <summary>
        /// The only key without the App. prefix; consumers must match it exactly.
        /// </summary>
        public const string AppGroup       = "AppGroup";

        // Native mobile sandbox segments.
        public const string AppleApplicationSupport = "Apple.ApplicationSupport";
        /// <summary>
        /// Platform-specific segment, meaningful only on that platform.
        /// </summary>
        public const string AndroidNoBackupFilesDir = "Android.NoBackupFilesDir";
    }
}
