using Quatetec.AppBase;
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quatetec.Cloud;

/// <summary>
/// Supplies the sign-in code by catching the browser redirect on a local HTTP listener.
/// </summary>
public class LocalLoopbackCodeProvider : IAuthCodeProvider
{
    private readonly string _host;
    private readonly int _port;
    private readonly string _thankYouUrl;

    public LocalLoopbackCodeProvider(string host = "127.0.0.1", int port = 0, string thankYouUrl = "https://www.product.example/thankyou-cloud")
    {
        _host        = host;
        // Port 0 means pick one now; the probe socket is closed again, so another process could
        // take the port before AwaitCode binds it.
        _port        = port == 0 ? FindFreePort() : port;
        _thankYouUrl = thankYouUrl;
    }

    private static int FindFreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint) l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Full loopback redirect_uri including trailing slash, e.g. "http://127.0.0.1:54321/"
    public string RedirectUrl => $"http://{_host}:{_port}/";

    // The random CSRF token the provider generated for this flow. Set it before AwaitCode.
    public string ExpectedState { get; set; }

    public async Task<string> AwaitCode(CancellationToken cancellationToken)
    {
        var listener = new HttpListener();
        // The prefix must match RedirectUrl exactly, including the trailing slash, or HttpListener
        // won't route the redirect.
        listener.Prefixes.Add($"http://{_host}:{_port}/");

        // Gives up after five minutes even if the caller never cancels.
        using var timeoutCts = new CancellationTokenSource(TimeSpan.FromMinutes(5));
        using var linkedCts  = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        try
        {
            listener.Start();
            var contextTask     = listener.GetContextAsync();
            // The infinite delay only completes through linkedCts, so this waits for the first
            // request, the caller's cancellation or the timeout.
            var completedTask   = await Task.WhenAny(contextTask, Task.Delay(Timeout.Infinite, linkedCts.Token));

            if (completedTask   != contextTask)
            {
                listener.Stop();
                return null;
            }

            // Result is safe here because WhenAny already proved contextTask finished.
            var context = contextTask.Result;
            var code    = context.Request.QueryString["code"];

            // CSRF guard: reject a code whose state doesn't echo our nonce, and finish
            // the request as a failure instead of sending a success page / thank-you redirect.
            if (code != null && ExpectedState != null &&
                context.Request.QueryString["state"]  != ExpectedState)
            {
                AppBase.AppBase.Singleton.Logging.Warn("LocalLoopbackCodeProvider: state mismatch, code rejected");
                code = null;
            }

            // A valid code with a thank-you address gets a 302; anything else gets the inline
            // success or error page.
            if (code != null && !string.IsNullOrEmpty(_thankYouUrl))
            {
                // Redirect the browser to the thank-you page.
                context.Response.StatusCode      = 302;
                context.Response.RedirectLocation = _thankYouUrl;
            }
            else
            {
                var buffer = Encoding.UTF8.GetBytes(code != null ? BuildSuccessHtml() : BuildErrorHtml());
                context.Response.ContentType     = "text/html; charset=utf-8";
                context.Response.ContentLength64 = buffer.Length;
                // CancellationToken.None so the page still goes out if the flow's token fires
                // meanwhile.
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length, CancellationToken.None);
            }

            // Finish sending the response BEFORE stopping the listener — Stop() disposes it
            // immediately and would discard the response still in the output buffer.
            try { await context.Response.OutputStream.FlushAsync(CancellationToken.None); }
            catch { /* client already gone */ }
            context.Response.Close();

            // Absorb any duplicate request the browser fires for this one navigation (e.g. a
            // favicon request after the auth redirect), so it gets an answer instead of an empty response.
            await _DrainPendingRequests(listener, TimeSpan.FromSeconds(2));

            listener.Stop();
            return code;
        }
        catch
        {
            // Any failure, including a refused prefix at Start or a faulted request, ends the flow
            // with null rather than an exception. Close also releases a listener whose Start
            // failed, where Stop throws under Mono.
            listener.Close();
            return null;
        }
    }

    // Keeps answering any follow-up requests with 204 until none arrives within [grace], so a
    // trailing browser request (favicon, prefetch) is serviced instead of hitting a dead socket.
    private static async Task _DrainPendingRequests(HttpListener listener, TimeSpan grace)
    {
        using var cts = new CancellationTokenSource(grace);
        while (!cts.IsCancellationRequested)
        {
            Task<HttpListenerContext> next;
            try   { next = listener.GetContextAsync(); }
            catch { return; }

            // Each accepted request restarts nothing: the grace window counts from the drain's
            // start, so the whole drain lasts at most [grace].
            if (await Task.WhenAny(next, Task.Delay(Timeout.Infinite, cts.Token)) != next)
                return; // grace period elapsed with no further requests

            try
            {
                var context           = next.Result;
                context.Response.StatusCode = 204;
                context.Response.Close();
            }
            catch { /* listener stopped under us */ }
        }
    }

    private static bool IsGerman()
    {
        // Any UI language other than German gets the English pages.
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de";
    }

    private static string BuildSuccessHtml()
    {
        var de = IsGerman();
        var title   = de ? "Authentifizierung erfolgreich" : "Authentication successful";
        var message = de ? "Die Authentifizierung war erfolgreich. Sie können dieses Fenster jetzt schließen." : "Authentication was successful. You can close this window now.";
        return BuildHtml(title, message);
    }

    private static string BuildErrorHtml()
    {
        var de = IsGerman();
        var title   = de ? "Authentifizierung fehlgeschlagen" : "Authentication failed";
        var message = de ? "Die Authentifizierung ist fehlgeschlagen. Bitte versuchen Sie es erneut." : "Authentication failed. Please try again.";
        return BuildHtml(title, message);
    }

    /// <summary>
    /// Title and message are inserted without HTML encoding, so they must stay fixed strings.
    /// </summary>
    private static string BuildHtml(string title, string message)
    {
        return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{title}</title>" +
               "<style>body{font-family:sans-serif;display:flex;justify-content:center;align-items:center;min-height:100vh;margin:0;background:#f5f5f5}" +
               ".card{background:#fff;border-radius:8px;padding:40px;box-shadow:0 2px 8px rgba(0,0,0,.1);text-align:center;max-width:400px}</style></head>" +
               $"<body><div class=\"card\"><h2>{title}</h2><p>{message}</p></div></body></html>";
    }
}
