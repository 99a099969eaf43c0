/*
 * Gets an authorization code by polling a check URL through OAuth2ServiceBase's shared web access,
 * sending the given user agent. ResetAsync calls the reset URL the same way, and AwaitCode polls
 * until a code result arrives or two minutes pass.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Quatetec.Cloud;

public class UrlPollingAuthCodeProvider : IAuthCodeProvider
{
    private readonly string _authCheckUrl;
    private readonly string _authCheckResetUrl;
    private readonly string _userAgent;

    public UrlPollingAuthCodeProvider(string authCheckUrl, string authCheckResetUrl, string userAgent)
    {
        _authCheckUrl      = authCheckUrl;
        _authCheckResetUrl = authCheckResetUrl;
        _userAgent         = userAgent;
    }

    public async Task ResetAsync(CancellationToken cancellationToken)
    {
        await OAuth2ServiceBase._webaccess.GetAsync(_authCheckResetUrl,
            new Dictionary<string, string> { { HttpRequestHeader.UserAgent.ToString(), _userAgent } },
            cancellationToken);
    }

    public async Task<string> AwaitCode(CancellationToken cancellationToken)
    {
        var checkStart = System.Environment.TickCount;
        // There is a 10-second wait before each request, so about 12 polls fit into the 120000 ms
        // window.
        while (System.Environment.TickCount - checkStart < 120000)
        {
            await Task.Delay(10000, cancellationToken);
            var jsonResponse = JObject.Parse(await OAuth2ServiceBase._webaccess.GetAsync(_authCheckUrl,
                new Dictionary<string, string> { { HttpRequestHeader.UserAgent.ToString(), _userAgent } }, cancellationToken));
            // A fail status, or a result that is not an object, makes the loop poll again; an
            // empty code ends it with null.
            if ((string) jsonResponse["status"] != "fail")
            if (jsonResponse["result"] is JObject jToken)
            {
                var code = (string) jToken["code"];
                if (code != "")
                    return code;
                return null;
            }
        }
        return null;
    }
}
