namespace Quatetec.AppBase
{
    /// <summary>
    /// Backend selector for every Quatetec licensor that talks to the
    /// shared product/client HTTP API.
    ///
    /// <c>AppLicensorQuatetec</c> reads <see cref="ApiBase"/> at every call
    /// site and picks up <see cref="UseDev"/> changes immediately; there is
    /// no constructor parameter, no init step, no per-licensor restart required.
    /// </summary>
    public static class QuatetecBackend
    {
        /// <summary>Production backend.</summary>
        public const string ProductionBase = "https://api.licensing.example";

        /// <summary>
        /// Development backend — internal/engineering only.
        /// </summary>
        public const string DevBase = "https://backenddev.licensing.example";

        /// <summary>
        /// Changing this key discards any stored backend choice.
        /// </summary>
        private const string SETTING = "UseBackendDev";

        /// <summary>
        /// Whether the runtime points at the production or dev backend.
        /// Persisted across launches via the standard persistent-setting
        /// store.
        /// </summary>
        public static bool UseDev
        {
            get
            {
                // Any settings failure, including a missing singleton, falls back to production.
                try { return AppBase.Singleton.Settings.GetBoolValue(SETTING, false); }
                catch { return false; }
            }
            set
            {
                // A failed write is ignored, so the switch may not persist.
                try { AppBase.Singleton.Settings.SetBoolValue(SETTING, value); }
                catch { }
            }
        }

        /// <summary>
        /// The API base URL used for every licensor endpoint call.
        /// Callers invoke this each time they need to build a URL.
        /// </summary>
        public static string ApiBase => UseDev ? DevBase : ProductionBase;
    }
}
