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
        Unknown
    }
}
