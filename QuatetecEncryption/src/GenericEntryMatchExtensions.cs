using System;
using System.Text;
using Quatetec.Util;

namespace Quatetec.Encryption
{
    /// <summary>
    /// Search helpers for entries: word and phrase matching, domain matching and a short-pattern
    /// prefix match.
    /// </summary>
    public static class GenericEntryMatchExtensions
    {
        /// <summary>
        /// Checks if the entry matches a search pattern against specified fields.
        /// The pattern can contain multiple words, separated by spaces.
        /// All words must match in the entry, either in the title or in a specified field.
        /// </summary>
        /// <param name="entry">The entry to check</param>
        /// <param name="sSearchPattern">Space-separated search words</param>
        /// <param name="searchableFields">Array of data field names to search in (e.g. "username", "url", "note")</param>
        /// <param name="titleOverride">Optional: alternative title to search in instead of entry.Title</param>
        /// <returns>True if all words match</returns>
        public static bool Matches(this GenericEntry entry, string sSearchPattern, string[] searchableFields, string titleOverride = null)
        {
            // An empty or null pattern matches every entry; a pattern of only spaces or commas
            // matches none, because every group is skipped.
            if (String.IsNullOrEmpty(sSearchPattern))
            {
                return true;
            }

            // The override wins even when it is an empty string, so title matching can be turned
            // off by passing "".
            string title = titleOverride ?? entry.Title ?? "";
            searchableFields = searchableFields ?? Array.Empty<string>();

            // Escape special characters so that they match space, comma and double quote
            // Escaped sequences are unescaped after split by space and comma.
            string escapedSearchPattern = _EscapeSearchText(sSearchPattern, "&SPACE;", "&COMMA;");

            // Commas inside double quotes were already escaped, so only unquoted commas split
            // alternatives. Example: foo bar,"a,b" gives the groups "foo bar" and "a&COMMA;b".
            string[] orGroups = escapedSearchPattern.Split(','); // Separated by commas - list of alternatives
            foreach (string orGroup in orGroups)
            {
                string group = orGroup.Trim();
                if (group.Length == 0) continue;

                string[] andWords = group.Split(' '); // Separated by spaces - must all match
                bool allMatch = true;

                foreach (string w in andWords)
                {
                    // Double spaces produce empty words; they are skipped rather than counted as
                    // failed matches.
                    string findword = w.Trim();
                    if (findword.Length == 0) continue;

                    // Unescaping happens only after both splits, so a quoted phrase such as "my
                    // bank" stays one word containing a space.
                    findword = findword.Replace("&SPACE;", " ");
                    findword = findword.Replace("&COMMA;", ",");

                    // The title is checked first; the fields are searched only when the title
                    // lacks the word.
                    if (title.IndexOf(findword, StringComparison.InvariantCultureIgnoreCase) <= -1)
                    {
                        bool found = false;
                        foreach (string field in searchableFields)
                        {
                            string data = entry.GetData(field, "");
                            if (data != null && data.IndexOf(findword, StringComparison.InvariantCultureIgnoreCase) > -1)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            allMatch = false;
                            break;
                        }
                    }
                }

                // Groups are alternatives: the first group whose words all match ends the search
                // with true.
                if (allMatch) return true;
            }

            return false;
        }

        public static bool MatchesDomain(this GenericEntry entry, string query, bool isReverseDomain = false)
        {
            // Unlike Matches, an empty query here matches nothing.
            if (String.IsNullOrEmpty(query))
            {
                return false;
            }

            string entryUrl = HostMatcher.ExtractHost(entry.GetData("url", ""));
            if (String.IsNullOrEmpty(entryUrl)) return false;

            string searchUrl = HostMatcher.ExtractHost(query);

            // With isReverseDomain the query labels are reversed before comparing, and the query
            // as given is tried as well, so either order of labels matches.
            if (HostMatcher.HostsMatch(isReverseDomain ? HostMatcher.ReverseLabels(searchUrl) : searchUrl, entryUrl)) return true;
            if (isReverseDomain && HostMatcher.HostsMatch(searchUrl, entryUrl)) return true;
            return false;
        }

        public static bool MatchSimple(this GenericEntry entry, string sSearchPattern)
        {
            // Unlike Matches, a null pattern is not treated as empty and fails on the Length check
            // below.
            if (sSearchPattern == "") return true;

            if (MatchSearchPattern(entry.Title, sSearchPattern)) return true;
            // Patterns of three characters or fewer are checked only against the title, never
            // against the data fields.
            if (sSearchPattern.Length <= 3) return false;

            foreach (string data in new string[] { "category", "username", "url", "note" })
            {
                if (MatchSearchPattern(entry.GetData(data, ""), sSearchPattern)) return true;
            }

            return false;
        }

        internal static bool MatchSearchPattern(string sData, string sSearchPattern)
        {
            if (sData == null) return false;
            // Short patterns must match at the start of the data, e.g. "ab" matches "abc" but not
            // "cab"; longer patterns may match anywhere. Comparison uses the current culture,
            // unlike Matches.
            if (sSearchPattern.Length <= 3) return sData.IndexOf(sSearchPattern, StringComparison.CurrentCultureIgnoreCase) == 0;
            else return sData.IndexOf(sSearchPattern, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// Outside quotes text is copied as is; inside quotes spaces and commas become the given
        /// markers. The quote characters themselves are dropped, and an unclosed quote runs to the
        /// end of the text.
        /// </summary>
        private static string _EscapeSearchText(string text, string space, string comma)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            bool inQuotes = false;
            for (int i = 0; i < text.Length; ++i)
            {
                char c = text[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        inQuotes = false;
                    }
                    else if (c == ' ')
                    {
                        sb.Append(space);
                    }
                    else if (c == ',')
                    {
                        sb.Append(comma);
                    }
                    else
                    {
                        sb.Append(c);
                    }
                }
                else if (c == '"')
                {
                    inQuotes = true;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
