namespace Quatetec.Cloud
{
    /// <summary>
    /// Coarse presence state of an item, without the in-sync or outdated detail that SyncState
    /// carries.
    /// </summary>
    public enum BasicSyncState
    {
        NoCloud,
        LocalOnly,
        LocalAndRemote,
        RemoteOnly,
        Unknown,
        /// <summary>Not known before the first cloud refresh.</summary>
        Pending,
        /// <summary>Cloud authorized, but its listing not known yet.</summary>
        ReadOnly
    }
}
