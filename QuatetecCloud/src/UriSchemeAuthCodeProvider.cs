using Quatetec.AppBase;
using Quatetec.Util;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Quatetec.Cloud
{
    /// <summary>
    /// Provides the authorization code captured via URI scheme callback.
    /// The task returned by AwaitCode completes when ProcessCallbackURL is called.
    /// </summary>
    public class UriSchemeAuthCodeProvider : IAuthCodeProvider
    {
        private TaskCompletionSource<string> _tcs;
        private readonly string _redirectUrl;

        public UriSchemeAuthCodeProvider(string redirectUrl)
        {
            _redirectUrl = redirectUrl;
        }

        public string ExpectedState { get; set; }

        public Task<string> AwaitCode(CancellationToken cancellationToken)
        {
            // Each call replaces the pending source. A callback always completes the latest
            // awaiter.
            var tcs = _tcs = new TaskCompletionSource<string>();
            // The registration is never disposed. Canceling after completion does nothing, because
            // TrySetCanceled is used; the callback cancels only this call's source.
            cancellationToken.Register(() => tcs.TrySetCanceled());
            return tcs.Task;
        }

        /// <summary>
        /// Called when the URI scheme callback arrives.
        /// Validates the state parameter and sets the result.
        /// </summary>
        public bool ProcessCallbackURL(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                AppBase.AppBase.Singleton.Logging.Warn("ProcessCallbackURL Url is empty");
                SetFailed();
                return false;
            }

            // An ordinal prefix match, so the callback must start with exactly the registered
            // redirect URL, case included.
            if (!url.StartsWith(_redirectUrl, StringComparison.Ordinal))
            {
                AppBase.AppBase.Singleton.Logging.Warn("ProcessCallbackURL Url is invalid. Await " + _redirectUrl + " Given " + url);
                SetFailed();
                return false;
            }

            var query = UrlQueryParams.ParseToDictionary(url);

            if (!query.ContainsKey("code"))
            {
                // A callback without a code completes the wait with null, so the waiter stops
                // waiting instead of hanging.
                SetFailed();
                return false;
            }

            // State validation — returns false if mismatch so the app knows auth failed
            if (ExpectedState != null)
            {
                if (!query.ContainsKey("state") || query["state"] != ExpectedState)
                {
                    AppBase.AppBase.Singleton.Logging.Warn("ProcessCallbackURL state mismatch, code rejected");
                    SetFailed();
                    return false;
                }
            }

            SetCode(query["code"]);
            return true;
        }

        /// <summary>Provides the captured code to the awaiting task.</summary>
        public void SetCode(string code)
        {
            _tcs?.TrySetResult(code);
        }

        /// <summary>
        /// Completes the awaiting task without a code.
        /// </summary>
        public void SetFailed()
        {
            // Null, not an exception, means failure. Try* keeps the first outcome if a callback
            // repeats.
            _tcs?.TrySetResult(null);
        }
    }
}
