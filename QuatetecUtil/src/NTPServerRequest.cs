using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;


namespace Quatetec.Util
{
  /// <summary>
  /// A process-wide cached offset between device time and NTP time, with failure backoff.
  /// </summary>
  public class NTPServerRequest
  {
    // Inner timeout in milliseconds for NTP Socket connection (3 seconds)
    const int CONNECT_TIMEOUT_MS = 3000;

    // Inner timeout in milliseconds for NTP receive (3 seconds)
    const int RECEIVE_TIMEOUT_MS = 3000;

    // NTP is queried lazily (no background thread/timer); the recheck
    // schedule is derived purely from how stale the last failed attempt is.

    // Guards the static time state, which is shared by every concurrent caller.
    // All access to the time state goes through this lock.
    static readonly object _lock = new object();

    /// <summary>
    /// TimeSpan.MinValue means not synced yet. Once it is set, it is never refreshed.
    /// </summary>
    static TimeSpan m_diffToDevice = TimeSpan.MinValue;
    static DateTime m_lastFailed = DateTime.MinValue;
    static string m_sLastServer = "";

    // Consecutive NTP failure count, drives the backoff between retries. The count resets
    // to 0 once a query succeeds and is not persisted across process restarts.
    static int m_failCount = 0;

    public static bool IsNtpSynced
    {
      get
      {
        lock (_lock)
          return m_diffToDevice != TimeSpan.MinValue;
      }
    }

    // Server that answered the last successful query.
    public static string LastServer
    {
      get
      {
        lock (_lock)
          return m_sLastServer;
      }
    }

    static string[] m_vServers = new string[] {
      "time.google.com",
      "time.cloudflare.com",
      "time.apple.com",
      "pool.ntp.org",
      "time.windows.com",
    };

    // How long Get() waits after a failure before trying to sync again, derived from
    // m_failCount: up to 1 failure -> 1 min, 2-3 failures -> 5 min, more -> 20 min.
    static TimeSpan RetryDelay
    {
      get
      {
        lock (_lock)
        {
          // Schedule: after 1 failure wait 1 min, after 2–3 failures wait 5 min, then 20 min. The
          // lock is re-entrant from Get.
          if (m_failCount <= 1) return TimeSpan.FromMinutes(1);
          if (m_failCount <= 3) return TimeSpan.FromMinutes(5);
          return TimeSpan.FromMinutes(20);
        }
      }
    }

    // Query a server and cache the device<->network offset. Called lazily from
    // Get() when there is no offset yet and the retry delay has expired.
    // The network query runs OUTSIDE the lock (UDP timeouts must not block
    // every concurrent caller); only the state is locked.
    static void Update()
    {
      DateTime ntpDateTime = GetNetworkTime();
      lock (_lock)
      {
        // MinValue is the all-servers-failed sentinel from GetNetworkTime.
        if (ntpDateTime == DateTime.MinValue)
        {
          m_lastFailed = DateTime.UtcNow;
          m_failCount++;
          return;
        }

        // Offset is network time minus device time. A 2 s fast device gives -2 s.
        m_diffToDevice = ntpDateTime - DateTime.UtcNow;
        m_failCount = 0;
      }
    }

    /// <summary>
    /// Device time corrected by the cached NTP offset (UTC). Queries the network when
    /// there is no offset yet and RetryDelay has passed since the last failure.
    /// </summary>
    public static DateTime Get()
    {
      bool outOfSync;
      lock (_lock)
        outOfSync = m_diffToDevice == TimeSpan.MinValue && DateTime.UtcNow > m_lastFailed + RetryDelay;

      if (outOfSync)
        Update();

      lock (_lock)
        return m_diffToDevice == TimeSpan.MinValue ? DateTime.UtcNow : DateTime.UtcNow + m_diffToDevice;
    }

    public static long GetTimestampSeconds()
    {
      // GetTimestampSeconds truncates to whole seconds since the epoch.
      return (long)Get().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
    }

    public static string CheckAllServers()
    {
      string res = "";
      for (int i = 0; i < m_vServers.Length; i++)
      {
        string srv = m_vServers[i];
        // CheckAllServers queries every server sequentially. The worst case is 6 s per address.
        DateTime dt = GetNetworkTime(DateTime.MinValue, srv);
        res += $"{srv}: {(dt == DateTime.MinValue ? "failed" : dt.ToString())}\n";
      }
      return res;
    }

    public static DateTime GetNetworkTime()
    {
      for (int i = 0; i < m_vServers.Length; i++)
      {
        string srv = m_vServers[i];
        DateTime dt = GetNetworkTime(DateTime.MinValue, srv);
        // Servers are tried in order, and the first answer wins.
        if (dt != DateTime.MinValue)
        {
          lock (_lock)
            m_sLastServer = srv;
          return dt;
        }
      }
      return DateTime.MinValue;
    }

    /// <summary>
    /// Gets the current UTC time from an NTP server.
    /// Returns dtDefault when no address of the server answered.
    /// </summary>
    public static DateTime GetNetworkTime(DateTime dtDefault, string sServer)
    {
      // NTP message size (RFC 2030)
      byte[] ntpData = new byte[48];

      // Setting the Leap Indicator, Version Number and Mode values
      ntpData[0] = 0x1B; //LI = 0 (no warning), VN = 3, Mode = 3 (Client Mode)

      try
      {
        // Loop through all (v4 or v6) addresses the server name resolves to.
        foreach (IPAddress addr in Dns.GetHostEntry(sServer).AddressList)
        {
          try
          {
            // The UDP port number assigned to NTP is 123
            IPEndPoint ipEndPoint = new IPEndPoint(addr, 123);

            using (Socket socket = new Socket(addr.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
              // We connect to the server
              var asyncResult = socket.BeginConnect(ipEndPoint, null, null);
              // UDP connect only sets the peer, so the receive timeout is what limits a dead
              // server.
              bool success = asyncResult.AsyncWaitHandle.WaitOne(CONNECT_TIMEOUT_MS);

              if (!success)
              {
                // Operation timed out
                socket.Close();
                continue;
              }

              socket.EndConnect(asyncResult);

              // Send the data to the host
              socket.ReceiveTimeout = RECEIVE_TIMEOUT_MS;
              socket.Send(ntpData);

              // Receive the data from the host and close socket
              socket.Receive(ntpData);

              socket.Close();

              // Return NTP server time
              return ParseNtpResponse(ntpData);
            }
          }
          catch (Exception)
          {
            // (ignored) try the next IP address
          }
        }      // foreach

      }
      catch (Exception)
      {
        // (ignored) return failsafe value
      }


      return dtDefault;


    } // GetNetworkTime()

    // Dissect NTP response:
    // - Offset 40, 4 bytes: transmit timestamp, seconds since 1900 (UTC)
    // - Offset 44, 4 bytes: fraction of a second
    private static DateTime ParseNtpResponse(byte[] ntpData)
    {
      ulong intPart = BitConverter.ToUInt32(ntpData, 40);
      ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

      // NTP fields are big-endian, while BitConverter reads little-endian on Windows.
      intPart = SwapEndianness(intPart);
      fractPart = SwapEndianness(fractPart);

      // The fraction is in 2^-32 units, so 0x80000000 gives 500 ms.
      var milliseconds = (intPart * 1000) + ((fractPart * 1000) / 0x100000000L);

      //**UTC** time
      DateTime time = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)milliseconds);
      return time.ToUniversalTime();
    }

    static uint SwapEndianness(ulong x)
    {
      return (uint)(((x & 0x000000ff) << 24) +
                     ((x & 0x0000ff00) << 8) +
                     ((x & 0x00ff0000) >> 8) +
                     ((x & 0xff000000) >> 24));
    }

  }
}
