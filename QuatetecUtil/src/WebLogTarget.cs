/*
 * Sends log entries to a web endpoint as HTTP GET requests. Each request carries client_id and
 * product plus a command: start for SessionStart, or append for each message, with its level, tag
 * and length-limited text. One static HttpClient with a 5-second timeout is created on first use
 * and shared by all instances. Requests do not wait for a reply unless Synchronous is set, and any
 * failure is discarded.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Quatetec.Util
{
public class WebLogTarget : LogTarget
{
    private static readonly object s_httpClientLock = new object();
    /// <summary>
    /// Created once under s_httpClientLock in SendRaw, then reused by every instance.
    /// </summary>
    private static HttpClient s_httpClient;

    public const string DEFAULT_URL_DEV = "https://backend.example/dev/scripts/products/weblog/v1/";
    public const string DEFAULT_URL_LIVE = "https://backend.example/scripts/products/weblog/v1/";
    public const string DEFAULT_URL = "https://backend.example/scripts/products/weblog/v1/";

    private const string SHARE_SECRET = "<SHARE_SECRET>";

    public const int MAX_MESSAGE_LENGTH = 1500;

    public string Url { get; set; } = DEFAULT_URL;
    public string Product { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public bool Synchronous { get; set; } = false;

    public WebLogTarget()
    {
    }

    public WebLogTarget(string product, string clientId)
    {
        Product = product ?? "";
        ClientId = clientId ?? "";
    }

    public static string GenerateShareToken(string product, string clientId)
    {
        using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(SHARE_SECRET)))
        {
            // The token is computed over product and client id joined by '/' and written as 64
            // lowercase hex characters, so the same pair always gives the same token.
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(product + "/" + clientId));
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    public string GetShareUrl()
    {
        string token = GenerateShareToken(Product, ClientId);
        // Parameter values are URL-escaped; the hex token needs no escaping.
        return Url + "?product=" + Uri.EscapeDataString(Product ?? "")
             + "&client_id=" + Uri.EscapeDataString(ClientId ?? "")
             + "&command=list"
             + "&token=" + token;
    }

    public override void SessionStart(string versionInfo)
    {
        string urlGetParams = "&command=start"
            + "&version=" + Uri.EscapeDataString(versionInfo ?? "");
        if (!string.IsNullOrEmpty(DeviceName))
            urlGetParams = urlGetParams + "&devicename=" + Uri.EscapeDataString(DeviceName);

        // Calls SendRaw directly, so session start is not filtered by MinLevel but still respects
        // Enabled.
        SendRaw(urlGetParams);
    }

    protected override void WriteImpl(LogLevel level, string tag, string message)
    {
        message = _ClampMessage(message);
        string urlGetParams = "&command=append"
            + "&level=" + Uri.EscapeDataString(level.ToString())
            + "&tag=" + Uri.EscapeDataString(tag ?? "")
            + "&message=" + Uri.EscapeDataString(message ?? "");

        SendRaw(urlGetParams);
    }

    private static string _ClampMessage(string message)
    {
        if (message == null || message.Length <= MAX_MESSAGE_LENGTH)
            return message;
        // Example: a 1600-character message keeps its first 1500 characters, followed by a suffix
        // noting the 100 removed.
        int removed = message.Length - MAX_MESSAGE_LENGTH;
        return message.Substring(0, MAX_MESSAGE_LENGTH) + " …[truncated " + removed + " chars]";
    }

    public void SendRaw(string urlGetParams)
    {
        // SendRaw is public and can be called without going through LogTarget.Send, so the Enabled
        // check is repeated here.
        if (!Enabled)
            return;

        try
        {
            HttpClient client;
            lock (s_httpClientLock)
            {
                if (s_httpClient == null)
                {
                    s_httpClient = new HttpClient();
                    s_httpClient.Timeout = TimeSpan.FromSeconds(5);
                }
                client = s_httpClient;
            }

            // urlGetParams must start with '&', because it is appended after the fixed query part.
            string url = Url
                + "?client_id=" + Uri.EscapeDataString(ClientId ?? "")
                + "&product=" + Uri.EscapeDataString(Product ?? "")
                + urlGetParams;

            if (Synchronous)
            {
                // Waits at most 3 seconds; a slower request keeps running in the background under
                // the client's 5-second timeout.
                try { client.GetAsync(url).Wait(TimeSpan.FromSeconds(3)); }
                catch { /* fail silent */ }
            }
            else
            {
                var task = client.GetAsync(url);
                // Reading IsFaulted observes the exception, so a failed request does not surface
                // as an unobserved task exception.
                task.ContinueWith(t => { var ignored = t.IsFaulted; },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
        }
        catch (Exception)
        {
            // Swallow all exceptions
        }
    }
}
}
