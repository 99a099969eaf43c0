using System;
using System.Collections.Generic;
using System.Linq;

namespace Quatetec.Util
{
    /// <summary>
    /// Builds and parses URL query strings (name=value pairs joined with '&amp;').
    /// </summary>
    public class UrlQueryParams
    {
        private readonly List<KeyValuePair<string, string>> _params = new List<KeyValuePair<string, string>>();

        public void Add(string name, string value)
        {
            _params.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>The encoded query without the leading '?'.</summary>
        public override string ToString()
        {
            return string.Join("&", _params.Select(p => PercentEncode(p.Key) + "=" + PercentEncode(p.Value)));
        }

        public static string ToQueryString(Dictionary<string, string> parameters)
        {
            var query = new UrlQueryParams();
            foreach (var p in parameters)
                query.Add(p.Key, p.Value);
            return query.ToString();
        }

        /// <summary>RFC 3986 encoding: everything but the unreserved characters.</summary>
        public static string PercentEncode(string s)
        {
            return Uri.EscapeDataString(s ?? "");
        }

        /// <summary>
        /// Parses a whole URL (its query, then its fragment) or a bare query or fragment.
        /// </summary>
        public static Dictionary<string, string> ParseToDictionary(string query)
        {
            var result = new Dictionary<string, string>();
            int start = query.IndexOf('?');
            if (start < 0)
                start = query.IndexOf('#');
            foreach (string pair in query.Substring(start + 1).Split('&', '#'))
            {
                if (pair.Length == 0)
                    continue;
                int eq = pair.IndexOf('=');
                string name = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                result[Uri.UnescapeDataString(name.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return result;
        }
    }
}
