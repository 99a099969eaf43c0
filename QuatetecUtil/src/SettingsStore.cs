using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatetec.Util
{
    /// <summary>
    /// Typed access over an ISettingsProvider, with an optional read cache and change events.
    /// </summary>
    public class SettingsStore
    {
        private readonly ISettingsProvider _aSettings;
        private readonly Dictionary<string, string> _cache;
        private readonly object _lock = new object();
        private readonly Dictionary<string, SettingDef> _known = new Dictionary<string, SettingDef>();

        public const int TIMEOUT_DEFAULT = 30000;

        /// <summary>Firing after every successful write, with the name of the changed setting, or null for a bulk change (Reload and ClearAll)</summary>
        public event Action<string> ValueChanged;

        public SettingsStore(ISettingsProvider aSettings) : this(aSettings, false)
        {
        }

        /// <summary>Wrap a provider, optionally with a read cache - values then are read once and kept up to date on writes. A cache belongs to a dedicated store.</summary>
        public SettingsStore(ISettingsProvider aSettings, bool cacheReads)
        {
            _aSettings = aSettings;
            _cache = cacheReads ? new Dictionary<string, string>() : null;
        }

        public bool IsCaching
        {
            get { return _cache != null; }
        }

        private string _Read(string sValueName)
        {
            // Without a cache every read goes to the provider.
            if (_cache == null)
                return _aSettings.OnGetValue(sValueName, null);
            lock (_lock)
            {
                string val;
                if (_cache.TryGetValue(sValueName, out val))
                    return val;
                val = _aSettings.OnGetValue(sValueName, null);
                // A missing value is cached as null too, so repeated misses do not reach the
                // provider again.
                _cache[sValueName] = val;
                return val;
            }
        }

        /// <returns>True when the value really changed</returns>
        private bool _Write(string sValueName, string sValue)
        {
            // With neither a cache nor listeners, every write goes straight to the provider and
            // always counts as changed.
            if (_cache != null || ValueChanged != null)
            {
                // read-through equality check keeps redundant writes off the provider and off the events
                if (_Read(sValueName) == sValue)
                    return false;
            }
            // A null value deletes the entry. Setters map DateTime.MinValue to null, so that value
            // is stored as missing. Provider and cache are written under one lock, so concurrent
            // writes cannot leave them holding different values.
            lock (_lock)
            {
                if (sValue == null)
                    _aSettings.OnDeleteValue(sValueName);
                else
                    _aSettings.OnSetValue(sValueName, sValue);
                if (_cache != null)
                    _cache[sValueName] = sValue;
            }
            // Raised outside the lock, so a handler may read or write the store again.
            _RaiseChanged(sValueName);
            return true;
        }

        private void _RaiseChanged(string sValueName)
        {
            // Copied to a local first, so an unsubscribe on another thread cannot null the
            // delegate between the check and the call.
            Action<string> handler = ValueChanged;
            if (handler != null)
                handler(sValueName);
        }

        /// <summary>Drop the cache and announce that every value may have changed (for example after other processes wrote to the same store)</summary>
        public void Reload()
        {
            if (_cache != null)
            {
                lock (_lock)
                    _cache.Clear();
            }
            _RaiseChanged(null);
        }

        /// <summary>Typed read - the definition itself names the default</summary>
        public bool Get(SettingDef<bool> def)
        {
            _Remember(def);
            return GetBoolValue(def.Name, def.Default);
        }
        public int Get(SettingDef<int> def)
        {
            _Remember(def);
            return GetIntValue(def.Name, def.Default);
        }
        public string Get(SettingDef<string> def)
        {
            // only a missing value falls back to the default
            _Remember(def);
            return GetValue(def.Name, def.Default);
        }
        public double Get(SettingDef<double> def)
        {
            _Remember(def);
            return GetDoubleValue(def.Name, def.Default);
        }
        public DateTime Get(SettingDef<DateTime> def)
        {
            _Remember(def);
            DateTime val = GetDateTimeValue(def.Name);
            // A missing or unparsable value comes back as MinValue and is replaced by the default.
            // Because of this, MinValue itself can never be returned.
            return val == DateTime.MinValue ? def.Default : val;
        }

        /// <summary>Whether a value exists at all, independent of its type - tolerant of definition mistakes</summary>
        public bool Has(SettingDef def)
        {
            _Remember(def);
            return _Read(def.Name) != null;
        }

        /// <summary>Typed write - returns false when the value was known to be unchanged and was not written</summary>
        public bool Set(SettingDef<bool> def, bool value)
        {
            _Remember(def);
            return _Write(def.Name, value ? "true" : "false");
        }
        public bool Set(SettingDef<int> def, int value)
        {
            _Remember(def);
            return _Write(def.Name, value.ToString());
        }
        public bool Set(SettingDef<string> def, string value)
        {
            _Remember(def);
            return _Write(def.Name, value);
        }
        public bool Set(SettingDef<double> def, double value)
        {
            _Remember(def);
            // XmlConvert is culture-invariant, so "1.5" does not turn into "1,5" under another
            // locale.
            return _Write(def.Name, XmlConvert.ToString(value));
        }
        public bool Set(SettingDef<DateTime> def, DateTime value)
        {
            _Remember(def);
            // The "u" format writes the value unconverted with a Z suffix, so the caller has to
            // pass UTC for the round trip to hold.
            return _Write(def.Name, value == DateTime.MinValue ? null : value.ToString("u"));
        }
        /// <summary>Removes a single value; having none is not an error</summary>
        public bool Delete(SettingDef def)
        {
            _Remember(def);
            return _Write(def.Name, null);
        }

        /// <summary>
        /// Records every definition used, for KnownDefs. A later definition with the same name
        /// replaces the earlier one.
        /// </summary>
        private void _Remember(SettingDef def)
        {
            lock (_lock)
                _known[def.Name] = def;
        }

        /// <summary>Every definition this store has been asked for so far, in no particular order</summary>
        public SettingDef[] KnownDefs
        {
            get
            {
                lock (_lock)
                {
                    SettingDef[] defs = new SettingDef[_known.Count];
                    _known.Values.CopyTo(defs, 0);
                    return defs;
                }
            }
        }

        public string GetValue(string sValueName, string sDefault = null)
        {
            string ret = _Read(sValueName);
            return ret != null ? ret : sDefault;
        }

        public int GetIntValue(string sValueName, int nDefaultValue)
        {
            return TxtBase.TryParseInt32(_Read(sValueName), nDefaultValue);
        }

        public bool GetBoolValue(string sValueName, bool bDefault = false)
        {
            string str = _Read(sValueName);

            if (str == null || str == "")
                return bDefault;

            // The comparison ignores case. Any other text is read as an integer, so "2" is true
            // and text like "yes" is false.
            if (string.Compare(str, "true", true) == 0)
                return true;

            if (string.Compare(str, "false", true) == 0)
                return false;

            return TxtBase.TryParseInt32(str, 0) != 0;
        }

        public DateTime GetDateTimeValue(string sValueName)
        {
            string str = _Read(sValueName);

            if (str == null || str == "")
                return DateTime.MinValue;

            try
            {
                return DateTime.ParseExact(str, "u", null);
            }
            catch
            {
                // ignore
            }

            return DateTime.MinValue;
        }

        public double GetDoubleValue(string sValueName)
        {
            return GetDoubleValue(sValueName, 0);
        }

        public double GetDoubleValue(string sValueName, double nDefaultValue)
        {
            string str = _Read(sValueName);

            if (str == null || str == "")
                return nDefaultValue;

            try
            {
                return XmlConvert.ToDouble(str);
            }
            catch
            {
                // ignore
            }

            return nDefaultValue;
        }

        private T _GetEnumFromString<T>(string value, T defaultValue) where T : Enum
        {
            foreach (T item in Enum.GetValues(typeof(T)))
            {
                // Matches names exactly and case-sensitively. For combined flag values, text such
                // as "A, B" falls back to the default.
                if (item.ToString() == value)
                {
                    return item;
                }
            }

            return defaultValue;
        }

        public T GetEnumValue<T>(string sValueName, T defaultValue) where T : Enum
        {
            string str = _Read(sValueName);
            if (str == null || str == "")
                return defaultValue;
            return _GetEnumFromString<T>(str, defaultValue);
        }

        public void SetEnumValue<T>(string sValueName, T value) where T : Enum
        {
            _Write(sValueName, value.ToString());
        }

        public void SetValue(string sValueName, string sValue)
        {
            _Write(sValueName, sValue);
        }

        /// <summary>
        /// Encode a complete json structure into a string to store in a variable - hash algorithm with
        /// variable additional value to protect
        /// </summary>
        /// <param name="sValueName">Variable to store hashed value</param>
        /// <param name="sJsonValue">Json structure to store</param>
        /// <param name="sAdditional">Additional text to hash</param>
        public void SetHashedData(string sValueName, string sJsonValue, string sAdditional = "")
        {
            JToken data = _ParseJsonNoDates(sJsonValue);
            // JSON that does not parse gets an empty hash, and the read side computes the same
            // empty hash for it. Such input is still returned by GetHashedData.
            string hashStr = data != null ? ObjectHash.GetObjectHash(data, sAdditional, true) : "";

            JObject entry = new JObject();
            entry["h"] = hashStr;
            entry["v"] = sJsonValue ?? "";
            // Stored as {"h":hash,"v":original text}. The hash covers the parsed tree, so
            // whitespace changes in "v" do not invalidate it.
            SetValue(sValueName, entry.ToString(Newtonsoft.Json.Formatting.None));
        }

        /// <summary>
        /// Get a securely stored hashed json structure from a store value - when the hash algorithm does not
        /// match, the function fails and returns null.
        /// </summary>
        /// <param name="sValueName">Variable to store hashed value</param>
        /// <param name="sAdditional">Additional text to hash</param>
        /// <returns>The security checked json string</returns>
        public string GetHashedData(string sValueName, string sAdditional = "")
        {
            string sValue = GetValue(sValueName);
            if (string.IsNullOrEmpty(sValue))
                return null;

            try
            {
                JObject entry = _ParseJsonNoDates(sValue) as JObject;
                if (entry == null)
                    return null;

                string hashStr = (string)entry["h"];
                string js = (string)entry["v"];
                if (js == null)
                    return null;

                JToken data = _ParseJsonNoDates(js);
                string hashStr2 = data != null ? ObjectHash.GetObjectHash(data, sAdditional, true) : "";

                // A different sAdditional than the one used on write also makes the check fail.
                return hashStr2 == hashStr ? js : null;
            }
            catch
            {
                // most secure: on error, behave like nothing there
                return null;
            }
        }

        /// <summary>
        /// Parse json without converting ISO date strings into DateTime - dict key values like "2021-06-24T14:01:11Z"
        /// would otherwise be re-serialized locale dependent and break the checksum.
        /// Keeping dates as strings is what makes the round trip (and its hash) stable.
        /// </summary>
        private static JToken _ParseJsonNoDates(string json)
        {
            if (string.IsNullOrEmpty(json))
                return null;
            try
            {
                using (StringReader sr = new StringReader(json))
                using (JsonTextReader reader = new JsonTextReader(sr))
                {
                    // Without this, Newtonsoft converts ISO date strings to DateTime.
                    reader.DateParseHandling = DateParseHandling.None;
                    return JToken.ReadFrom(reader);
                }
            }
            catch
            {
                return null;
            }
        }

        public void SetIntValue(string sValueName, int nValue)
        {
            _Write(sValueName, nValue.ToString());
        }

        public void SetBoolValue(string sValueName, bool fValue)
        {
            _Write(sValueName, fValue ? "true" : "false");
        }

        public void SetDateTimeValue(string sValueName, DateTime tValue)
        {
            _Write(sValueName, tValue == DateTime.MinValue ? null : tValue.ToString("u"));
        }

        public int Timeout
        {
            get
            {
                int nTimeout = GetIntValue("Timeout", TIMEOUT_DEFAULT);

                // A negative stored value reads as 0.
                if (nTimeout < 0) nTimeout = 0;

                return nTimeout;
            }
            set
            {
                int nTimeout = value;

                if (nTimeout < 0) nTimeout = 0;

                SetIntValue("Timeout", nTimeout);
            }
        }

        public void SetDoubleValue(string sValueName, double nValue)
        {
            _Write(sValueName, XmlConvert.ToString(nValue));
        }

        public void DeleteValue(string sValueName)
        {
            _Write(sValueName, null);
        }

        public void Flush()
        {
            _aSettings.OnFlush();
        }

        public string[] GetValueNames()
        {
            return _aSettings.OnGetValueNames();
        }

        public void ClearAll()
        {
            // The cache is cleared after the provider, so a concurrent read can put an old value
            // back. The event passes null to mean that everything may have changed.
            _aSettings.OnClearAll();
            if (_cache != null)
            {
                lock (_lock)
                    _cache.Clear();
            }
            _RaiseChanged(null);
        }
    }
}
