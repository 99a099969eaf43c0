using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;

namespace Quatetec.Util
{
  /// <summary>
  /// Host-based correlation helpers for the clipboard watchdog.
  /// The key step is canonicalising what can arrive in the clipboard into a bare lowercase host so it
  /// can be compared against a stored host or brand token.
  ///
  /// Deliberately platform free (pure host derivation, no logging, no UI).
  /// </summary>
  public static class HostMatcher
  {
    /// <summary>
    /// Two-label public suffixes that are treated as a single suffix unit when deriving the brand
    /// token (e.g. login.example.co.uk -> example).
    /// </summary>
    static readonly HashSet<string> s_multiPartSuffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "co.uk","org.uk","ac.uk","gov.uk","me.uk","ltd.uk","plc.uk",
      "com.au","net.au","org.au","co.nz","org.nz",
      "co.jp","or.jp","ne.jp",
      "com.br","com.mx","com.ar","co.za","co.in","co.kr",
      "com.tr","com.cn","com.tw","com.hk","com.sg",
      "com.pl","com.ua","co.il",
      "com.my","co.id","com.ph","com.vn",
      "com.sa","com.eg",
    };

    /// <summary>
    /// Second-level labels that are generic structure, not a brand, when they sit directly above a
    /// two-letter country code. Catches www.example.co.uk -> example where co.uk is not yet listed.
    /// </summary>
    static readonly HashSet<string> s_genericSecondLevels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "com","co","net","org","gov","edu","ac","or","ne","go",
    };

    /// <summary>
    /// Canonicalise a raw domain-ish string into a bare lowercase host:
    /// strip scheme + www.; drop path, query, fragment, userinfo, port; strip
    /// brackets; lowercase; preserve IPv4/IPv6 literals (never strip their dots);
    /// trim a trailing DNS-root dot; IDN-to-ASCII via IdnMapping.
    /// </summary>
    public static string ExtractHost(string raw)
    {
      // Null or whitespace input gives "", which HostsMatch treats as no match.
      if (string.IsNullOrWhiteSpace(raw))
        return "";

      var s = raw.Trim();

      // 1) strip scheme
      var schemeIdx = s.IndexOf("://", StringComparison.Ordinal);
      if (schemeIdx >= 0)
        s = s.Substring(schemeIdx + 3);

      // 2) cut at first path/query/fragment delimiter
      var cutAt = s.IndexOfAny(new[] { '/', '?', '#' });
      if (cutAt >= 0)
        s = s.Substring(0, cutAt);

      // 3) drop userinfo (whatever follows the last '@')
      var at = s.LastIndexOf('@');
      // This uses the last '@', so "a@b@host" yields "host".
      if (at >= 0)
        s = s.Substring(at + 1);

      if (s.Length == 0)
        return "";

      // 4) bracketed IP literal keeps its dots
      if (s[0] == '[')
      {
        var end = s.IndexOf(']');
        // A missing ']' falls through, and the later steps run on the bracketed text.
        if (end > 0)
          return s.Substring(1, end - 1).ToLowerInvariant();
      }
      else
      {
        // 5) strip port (single-colon = "host:port"; >1 colon = bare IPv6 stays)
        var firstColon = s.IndexOf(':');
        // A single colon is taken as a port. Two or more mean bare IPv6, which is kept whole.
        if (firstColon >= 0 && firstColon == s.LastIndexOf(':'))
          s = s.Substring(0, firstColon);
      }

      // 6) lowercase + www. strip + trailing dot — all BEFORE the IP-literal check.
      //    IPv6 contains hex letters a–f, so lowercase first.
      s = s.ToLowerInvariant();
      if (s.StartsWith("www.", StringComparison.Ordinal) && s.Length > 4)
        s = s.Substring(4);
      if (s.Length > 0 && s[s.Length - 1] == '.')
        s = s.Substring(0, s.Length - 1);

      // 7) IDN to ASCII punycode - without this a host written with look-alike non-ASCII
      //    characters would never be compared in its ASCII form.
      if (s.Length > 0 && ContainsNonAscii(s) && !IsIpLiteral(s))
      {
        try
        {
          // IdnMapping.GetAscii punycode-encodes non-ASCII labels.
          var idn = new IdnMapping { UseStd3AsciiRules = false };
          // When punycode conversion fails, the lowercased Unicode host is kept.
          s = idn.GetAscii(s).ToLowerInvariant();
        }
        catch { }
      }

      return s;
    }

    public static bool IsIpLiteral(string host)
    {
      if (string.IsNullOrEmpty(host)) return false;
      IPAddress addr;
      return IPAddress.TryParse(StripBrackets(host), out addr);
    }

    /// IPv6 can be written in many textual forms for the same address
    /// (::1 == 0:0:0:0:0:0:0:1 == [::1]). Parse both sides to IPAddress and compare them.
    public static bool IpEquals(string a, string b)
    {
      IPAddress pa;
      if (!IPAddress.TryParse(StripBrackets(a), out pa))
        return false;
      IPAddress pb;
      if (!IPAddress.TryParse(StripBrackets(b), out pb))
        return false;
      return pa.Equals(pb);
    }

    /// Compare two canonicalised hosts. IP literals must be equal addresses; other hosts match
    /// on a case-insensitive label suffix (promo.example-bank.com matches example-bank.com).
    /// Matching whole labels keeps evil-example.com from matching example.com.
    public static bool HostsMatch(string a, string b)
    {
      if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        return false;
      var aIp = IsIpLiteral(a);
      var bIp = IsIpLiteral(b);
      if (aIp || bIp)
        return aIp && bIp && IpEquals(a, b);
      return IsLabelSuffixMatch(a, b);
    }

    /// Compares labels from the right: true when every label of the host with fewer labels
    /// equals the corresponding trailing label of the other host. Empty labels never match.
    /// Case-insensitive ordinal throughout.
    public static bool IsLabelSuffixMatch(string a, string b)
    {
      if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        return false;
      var la = a.Split('.');
      var lb = b.Split('.');
      var shorter = la.Length <= lb.Length ? la : lb;
      var longer = la.Length <= lb.Length ? lb : la;
      // Every label of the shorter host must match, so "com" matches "example.com".
      for (var i = 1; i <= shorter.Length; i++)
      {
        var x = shorter[shorter.Length - i];
        var y = longer[longer.Length - i];
        if (x.Length == 0 || y.Length == 0 || !string.Equals(x, y, StringComparison.OrdinalIgnoreCase))
          return false;
      }
      return true;
    }

    /// Reverse dot-delimited labels: "example.com" becomes "com.example" (www.example.com
    /// becomes com.example.www). IP literals are returned unchanged.
    public static string ReverseLabels(string host)
    {
      if (string.IsNullOrEmpty(host) || IsIpLiteral(host))
        return host;
      var labels = host.Split('.');
      Array.Reverse(labels);
      return string.Join(".", labels);
    }

    /// <summary>
    /// Derive the brand token: the dot-delimited label directly left of the public suffix.
    /// A two-label public suffix is treated as one unit:
    ///   example.com          -> "example"
    ///   login.example.co.uk  -> "example"   (co.uk is a two-label suffix)
    ///   www.shop.com         -> "shop"
    /// Returns null for a host with no brand label (single label, or an IP literal).
    /// </summary>
    public static string ExtractBrandToken(string host)
    {
      if (string.IsNullOrEmpty(host) || IsIpLiteral(host))
        return null;
      var parts = host.Split('.');
      var n = parts.Length;
      if (n <= 1) return null;
      // Two labels, such as example.com, fall through to the label before the TLD.
      if (n >= 3)
      {
        var tld = parts[n - 1];
        var second = parts[n - 2];
        // Either a listed suffix, or a generic second level above a two-letter TLD, shifts the
        // brand one label left.
        if (s_multiPartSuffixes.Contains(second + "." + tld) ||
            (tld.Length == 2 && s_genericSecondLevels.Contains(second)))
        {
          // "co.uk" alone has three parts only with a brand, so n >= 3 keeps this index valid.
          return NullIfEmpty(parts[n - 3]);
        }
      }
      return NullIfEmpty(parts[n - 2]);
    }

    /// <summary>
    /// Ranks a HostsMatch hit: exactly equal hosts score 2, a suffix-only match scores 1,
    /// no match scores 0.
    /// </summary>
    public static int DomainMatchScore(string queryHost, string entryHost)
    {
      if (!HostsMatch(queryHost, entryHost))
        return 0;
      // Equality is checked only after a match, giving 2 for equal hosts and 1 for a suffix match.
      return string.Equals(queryHost, entryHost, StringComparison.OrdinalIgnoreCase) ? 2 : 1;
    }

    static string StripBrackets(string h)
    {
      if (!string.IsNullOrEmpty(h) && h.Length >= 2 && h[0] == '[' && h[h.Length - 1] == ']')
        return h.Substring(1, h.Length - 2);
      return h;
    }

    static bool ContainsNonAscii(string s)
    {
      for (var i = 0; i < s.Length; i++)
        if (s[i] > 127)
          return true;
      return false;
    }

    static string NullIfEmpty(string s)
    {
      return string.IsNullOrEmpty(s) ? null : s;
    }
  }
}
