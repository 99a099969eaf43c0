namespace Quatetec.AppBase
{
    /// <summary>
    /// Always ready, always grants every feature. Used as a final-fallback
    /// when no licensor is configured at all (dev / unlicensed installs).
    /// </summary>
    public sealed class AppLicensorAllowAll : IFeatureLicensor
    {
        /// <summary>
        /// Never authoritative, so it grants only when no ready authoritative licensor is
        /// registered.
        /// </summary>
        public string  Name => "AllowAll";
        public bool    IsReady => true;
        public bool    IsAuthoritative => false;
        /// <summary>
        /// Ignores both the name and the count.
        /// </summary>
        public bool IsFeatureGranted(string featureName, int currentCount) => true;
    }
}
