/*
 * States describing where an item exists and which of its copies is outdated.
 */
namespace Quatetec.Cloud
{
    public enum SyncState
    {
        NoCloud,
        LocalOnly,
        InSync,
        RemoteOutdated,
        LocalOutdated,
        RemoteOnly,
        Unknown
    }
}
