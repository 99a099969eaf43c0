using System.Net.NetworkInformation;

namespace Quatetec.Util
{
    public enum OnlineState
    {
        Ready,
        Offline,
        NotFound
    }

    /// <summary>
    /// Tells whether the network can be used at all. Whether a host answers is found out by the
    /// request itself.
    /// </summary>
    public static class OnlineStatus
    {
        public static OnlineState GetOnlineState(string host, bool force)
        {
            return NetworkInterface.GetIsNetworkAvailable() ? OnlineState.Ready : OnlineState.Offline;
        }
    }
}
