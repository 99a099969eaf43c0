using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatetec.AppBase
{
    /// <summary>
    /// Quatetec-backend licensor: polls
    /// <c>/v2/products/{PRODUCT_ID}/clients/{UUID}/status/</c> for any
    /// stored client UUID, caches the response (1 day TTL) in settings,
    /// grants features when any cached UUID indicates an active license.
    /// </summary>
    /// <remarks>
    /// <list type="bullet">
    ///   <item><description><b>HTTP refresh interval = 1 day.</b></description></item>
    ///   <item><description><b>No optimistic Free.</b> Until
    ///   <see cref="SetClientUuids"/> has been called or UUIDs were
    ///   restored from the settings cache, <see cref="IsReady"/> reports
    ///   false.</description></item>
    /// </list>
    /// </remarks>
    public class AppLicensorQuatetec : IFeatureLicensor
    {
        // log target for everything we emit; we use AppBase.Singleton.Logging
        private const string LOGTAG = "LicensorQuatetec";

        /// <summary>
        /// A cached status younger than one day is used without a network call.
        /// </summary>
        private static readonly TimeSpan CHECK_INTERVAL = TimeSpan.FromDays(1);
        private static readonly TimeSpan HTTP_TIMEOUT = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Shared across instances to reuse connections; the per-request token below uses the same
        /// timeout.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient { Timeout = HTTP_TIMEOUT };

        /// <summary>
        /// Settings key is this prefix plus the product ID, so each product keeps a separate cache.
        /// </summary>
        private const string SETTING_STATUS_PREFIX = "LicenseQuatetec_Status_";

        private readonly string _productID;
        private bool _setterCalled;
        private JObject _statusCache;
        /// <summary>
        /// Starts empty, so IsAnyLicenseAlive is false until UUIDs are set or restored.
        /// </summary>
        private IReadOnlyList<string> _clientUuids = Array.Empty<string>();

        /// <summary>
        /// Reads settings in the constructor, so AppBase.Singleton must already exist.
        /// </summary>
        public AppLicensorQuatetec(string productID)
        {
            _productID = productID;
            _statusCache = _LoadStatusFromSettings();

            // Any UUID stored in the persisted cache was established in a
            // previous session and is enough to mark IsReady. The next
            // SetClientUuids call decides whether the set still matches.
            var cachedNames = _statusCache.Properties()
                .Select((Func<JProperty, string>)(p => p.Name)).ToList();
            // Restored UUIDs make IsReady true without any network call; their cached status may
            // be stale until refreshed.
            if (cachedNames.Count > 0)
            {
                _clientUuids = cachedNames;
                _setterCalled = true;
                _LogInfo("Restored " + cachedNames.Count + " UUID(s) from settings cache: "
                    + string.Join(", ", cachedNames) + " (alive=" + IsAnyLicenseAlive + ")");
            }
            else
            {
                _LogInfo("No cached UUIDs in settings — IsReady remains false until SetClientUuids");
            }
        }

        public virtual string Name => "Quatetec";
        public bool IsReady => _setterCalled;
        public virtual bool IsAuthoritative => false;

        /// <summary>
        /// Each UUID with a missing or day-old cache entry triggers a blocking HTTP call, up to ten
        /// seconds each, on the calling thread.
        /// </summary>
        public void SetClientUuids(IEnumerable<string> uuids)
        {
            // Dedup + filter empties before touching the state.
            var newList = (uuids ?? Enumerable.Empty<string>())
                .Where(u => !string.IsNullOrEmpty(u))
                .Distinct()
                .ToList();
            // Empty or null input still sets IsReady and prunes the whole cache, leaving no
            // license alive.
            _LogInfo("SetClientUuids: incoming=[" + string.Join(", ", newList) + "]");

            // Prune cache entries for UUIDs that aren't in the new set.
            // Without this, an orphan entry would keep answering
            // IsFeatureGranted true even after the host calls SetClientUuids again.
            var stale = _statusCache.Properties()
                .Select((Func<JProperty, string>)(p => p.Name))
                .Where(name => !newList.Contains(name))
                .ToList();
            // UUID names are collected into a list first because removing properties while
            // enumerating them would throw.
            foreach (var name in stale) _statusCache.Remove(name);
            if (stale.Count > 0)
                _LogInfo("SetClientUuids: removed stale cache entries for [" + string.Join(", ", stale) + "]");

            _clientUuids = newList;
            // Set before the fetches, so IsReady is true even if every request fails.
            _setterCalled = true;

            foreach (var u in _clientUuids) _EnsureStatus(u);
            // Persisted once after all refreshes, including pruned entries, rather than per UUID.
            _PersistStatus();
            _LogInfo("SetClientUuids done: cached=" + _clientUuids.Count + ", alive=" + IsAnyLicenseAlive);
        }

        public virtual bool IsFeatureGranted(string featureName, int currentCount)
        {
            // Subclasses override this to add feature-specific allowlists
            // / max / count gates. The default delegates to the existing
            // alive check.
            return IsAnyLicenseAlive;
        }

        // -------- accessors for subclasses ----------------------------

        /// <summary>Read-only list of UUIDs the host has told us about.</summary>
        protected IReadOnlyList<string> ClientUuids => _clientUuids;

        /// <summary>True if any client UUID has an active license.</summary>
        protected bool IsAnyLicenseAlive
        {
            get
            {
                foreach (var uuid in _clientUuids)
                {
                    if (_IsAlive(GetStatus(uuid))) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// License types of every alive client UUID, for use by subclasses.
        /// </summary>
        protected IReadOnlyList<int> GetAliveLicenseTypes()
        {
            var types = new List<int>();
            foreach (var uuid in _clientUuids)
            {
                var data = GetStatus(uuid);
                if (_IsAlive(data))
                {
                    // A missing license_type is reported as 0.
                    var lt = (int?)data["license_type"] ?? 0;
                    types.Add(lt);
                }
            }
            return types;
        }

        /// <summary>Cached status JObject for the given UUID, or null.</summary>
        protected JObject GetStatus(string clientUuid)
            => _statusCache?[clientUuid]?["data"] as JObject;

        // -------- status cache (settings-backed) ----------------------

        private string _SettingNameStatus => SETTING_STATUS_PREFIX + _productID;

        /// <summary>
        /// Every failure path returns an empty object, so the constructor never sees null.
        /// </summary>
        private JObject _LoadStatusFromSettings()
        {
            // Use the tamper-detecting variant keyed to this license's
            // productID. A missing/invalid entry returns null and we start
            // with an empty cache.
            string json;
            // Reads with the product ID as hash key; data stored under another product fails the
            // check and reads as empty.
            try { json = AppBase.Singleton.SecureSettings.GetHashedData(_SettingNameStatus, _productID); }
            catch (Exception ex)
            {
                _LogDebug("LoadStatus: secure read threw: " + ex.Message);
                return new JObject();
            }
            if (string.IsNullOrEmpty(json))
            {
                _LogDebug("LoadStatus: no valid cached status for " + _SettingNameStatus + " (empty/tampered)");
                return new JObject();
            }
            try { return JObject.Parse(json); }
            catch (Exception ex)
            {
                _LogDebug("LoadStatus: JSON parse failed: " + ex.Message);
                return new JObject();
            }
        }

        /// <summary>
        /// Write failures are only logged; the in-memory cache stays valid for this session.
        /// </summary>
        private void _PersistStatus()
        {
            try
            {
                var json = _statusCache.ToString(Formatting.None);
                AppBase.Singleton.SecureSettings.SetHashedData(_SettingNameStatus, json, _productID);
                _LogDebug("PersistStatus: wrote " + json.Length + " chars (hashed) to " + _SettingNameStatus);
            }
            catch (Exception ex) { _LogDebug("PersistStatus failed: " + ex.Message); }
        }

        private void _EnsureStatus(string uuid)
        {
            var entry    = _statusCache[uuid] as JObject;
            // A missing timestamp counts as MinValue, making age huge and forcing a refresh.
            var lastCheck = (entry?["last_check"]?.Value<DateTime?>()) ?? DateTime.MinValue;
            var age      = DateTime.UtcNow - lastCheck;

            // A timestamp in the future gives a negative age, which counts as fresh.
            if (entry == null || entry["data"] == null || age >= CHECK_INTERVAL)
            {
                _LogInfo($"EnsureStatus[{uuid}]: refresh required " +
                         $"(entry={(entry == null ? "null" : $"stale {(int)age.TotalHours}h")}");

                var json = _FetchStatusBlocking(uuid);
                // A failed fetch leaves any older entry in place, so a stale alive status keeps
                // granting.
                if (string.IsNullOrEmpty(json))
                {
                    _LogInfo($"EnsureStatus[{uuid}]: fetch failed, keeping previous cache");
                    return;
                }

                try {
                    var parsed = JObject.Parse(json);
                    var data = parsed["data"];
                    // Only the data field is cached; a reply without it is ignored and the old
                    // entry survives.
                    if (data == null) {
                        _LogInfo($"EnsureStatus[{uuid}]: response without 'data' field, ignoring");
                        return;
                    }
                    // The timestamp is stored in UTC to match the UtcNow used when computing age.
                    var cacheEntry = new JObject
                    {
                        ["last_check"] = DateTime.UtcNow,
                        ["data"]       = data
                    };
                    _statusCache[uuid] = cacheEntry;
                    _LogInfo($"EnsureStatus[{uuid}]: refreshed, alive={_IsAlive(data as JObject)}");
                } catch (Exception ex) {
                    _LogInfo($"EnsureStatus[{uuid}]: JSON parse failed ({ex.Message}), keeping previous cache");
                }
            }
            else
            {
                _LogDebug($"EnsureStatus[{uuid}]: cached, age={(int)age.TotalMinutes}min, alive={_IsAlive(GetStatus(uuid))}");
            }
        }

        /// <summary>
        /// Returns null on any failure: timeout, exception or non-success status.
        /// </summary>
        private string _FetchStatusBlocking(string uuid)
        {
            // ApiBase is read per call, so a change of UseDev applies to the next fetch.
            var url = QuatetecBackend.ApiBase
                      + "/v2/products/"
                      + Uri.EscapeDataString(_productID)
                      + "/clients/"
                      + Uri.EscapeDataString(uuid)
                      + "/status/";
            _LogInfo($"HTTP GET {url}");

            var sw = Stopwatch.StartNew();
            try
            {
                using (var cts = new CancellationTokenSource(HTTP_TIMEOUT))
                {
                    // Blocks the calling thread on the async call; the timeout bounds the wait.
                    var resp = s_httpClient.GetAsync(url, cts.Token).GetAwaiter().GetResult();
                    var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    sw.Stop();
                    _LogInfo($"HTTP GET {url} → {(int)resp.StatusCode} {resp.StatusCode} in {sw.ElapsedMilliseconds}ms, body={body?.Length ?? 0} chars");
                    // The body is read even for errors so its length can be logged, then only
                    // success returns it.
                    return resp.IsSuccessStatusCode ? body : null;
                }
            }
            catch (Exception ex)
            {
                sw.Stop();
                // Logging failures are swallowed so a broken logger cannot turn a fetch failure
                // into an exception.
                try { AppBase.Singleton.Logging.Warn(LOGTAG, $"HTTP GET {url} threw after {sw.ElapsedMilliseconds}ms: {ex.Message}"); } catch { }
                return null;
            }
        }

        /// <summary>
        /// Swallows all errors so the licensor works before logging is set up.
        /// </summary>
        private static void _LogInfo(string msg)
        {
            try { AppBase.Singleton.Logging.Info(LOGTAG, msg); } catch { }
        }

        private static void _LogDebug(string msg)
        {
            // "Log" level — use for chatty per-call details.
            try { AppBase.Singleton.Logging.Log(LOGTAG, msg); } catch { }
        }

        /// <summary>
        /// Public alive-check for downstream licensors that already hold
        /// a JObject status payload.
        /// </summary>
        public static bool IsStatusAlive(JObject data) => _IsAlive(data);

        /// <summary>
        /// Three reasons a license should be reported as not-alive:
        /// <list type="bullet">
        /// <item>backend says <c>is_expired</c></item>
        /// <item>client-local: the server-provided <c>end</c> timestamp
        ///       (Unix seconds) lies in the past — defends against users
        ///       who pin the system clock back to extend a limit/trial</item>
        /// <item>backend says <c>active=false</c> or <c>allow_use=false</c></item>
        /// </list>
        /// Any one of those flips the license dead until the next refresh.
        /// </summary>
        private static bool _IsAlive(JObject data)
        {
            // Missing status means not alive.
            if (data == null) return false;

            var isExpired = (bool?)data["is_expired"];
            var active    = (bool?)data["active"];
            var allowUse  = (bool?)data["allow_use"];
            var endTs     = (long?)data["end"];

            bool pastEnd = false;
            // An end of zero or absent means no end date; e.g. end 1700000000 is past once the
            // clock reaches that second.
            if (endTs.HasValue && endTs.Value > 0)
                pastEnd = DateTimeOffset.FromUnixTimeSeconds(endTs.Value) <= DateTimeOffset.UtcNow;

            // Expiry is checked first, so an expired license fails even when active is true.
            if (isExpired == true || pastEnd) return false;
            if (active == false || allowUse == false) return false;
            // Active must be explicitly true; an absent allow_use is accepted.
            return active == true && allowUse != false;
        }
    }
}
