using System.Text.RegularExpressions;

namespace Clap.Core;

/// <summary>
/// Website branding (Branding.swift): "https://" is implied; a typed http:// or https:// prefix
/// is dropped and the result always uses https. <c>Website</c> is snap-or-revert — a valid result,
/// or null when the text can't be normalized (the caller reverts the field). The URL's
/// userinfo/host/port/path/query/fragment are parsed by hand and the URL string is composed manually.
/// </summary>
public static partial class Branding
{
    /// <summary>
    /// Something like "mailto:" or "ftp:" counts as a scheme unless HostPort below shows it is
    /// "host:port".
    /// </summary>
    [GeneratedRegex("^[a-zA-Z][a-zA-Z0-9+.-]*:")]
    private static partial Regex SchemeLike();

    [GeneratedRegex("^[^/]+:\\d+(/|$)")]
    private static partial Regex HostPort();

    /// <summary>
    /// At least two labels, with a final label of two or more letters, so "localhost" or a bare IP
    /// is rejected.
    /// </summary>
    [GeneratedRegex("^[a-zA-Z0-9-]+(\\.[a-zA-Z0-9-]+)*\\.[a-zA-Z]{2,}$")]
    private static partial Regex HostName();

    /// <summary>Uri derives its path by collapsing percent-encoding and superfluous dot
    /// segments; Swift's URLComponents.path is the raw composed string. Parse the same
    /// without a Uri on the raw URL.</summary>
    private sealed record Parts(string Host, int? Port, string Path, string? Query, string? Fragment, bool UserInfo);

    private static Parts? Components(string url)
    {
        // Controls, space, non-ASCII and unsafe ASCII punctuation make the whole URL fail.
        foreach (char c in url)
            // >= 0x7F also rejects the escapes UriHelper FindInvalidCharacter allows.
            if (c <= ' ' || c >= 0x7F || "\"<>\\^`{|}".Contains(c)) return null;
        // Every % must start two hex digits; "%2" at the end or "%zz" fails.
        for (int i = 0; i < url.Length; i++)
            if (url[i] == '%' && (i + 2 >= url.Length || !Uri.IsHexDigit(url[i + 1]) || !Uri.IsHexDigit(url[i + 2]))) return null;
        string rest = url["https://".Length..];
        int split = rest.IndexOfAny(['/', '?', '#']);
        string authority = split < 0 ? rest : rest[..split], tail = split < 0 ? "" : rest[split..];
        bool userInfo = authority.Contains('@');
        // Only the part after the last @ is the host; Website rejects any userinfo anyway.
        if (userInfo) authority = authority[(authority.LastIndexOf('@') + 1)..];
        int? port = null;
        int colon = authority.LastIndexOf(':');
        if (colon >= 0)
        {
            string after = authority[(colon + 1)..];
            // Empty ("host:") keeps port nil — Foundation is happy there — but a
            // non-numeric or out-of-range port string poisons the whole URL to nil.
            if (after.Length > 0)
            {
                // NumberStyles.None with an ASCII-digit check rejects signs and spaces; values
                // past int.MaxValue fail TryParse.
                if (!after.All(char.IsAsciiDigit) || !int.TryParse(after, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out var p)) return null;
                port = p;
            }
            authority = authority[..colon];
        }
        string? fragment = null;
        int hash = tail.IndexOf('#');
        // The fragment is split off first, so a ? after # stays in the fragment.
        if (hash >= 0) { fragment = tail[(hash + 1)..]; tail = tail[..hash]; }
        string? query = null;
        int question = tail.IndexOf('?');
        if (question >= 0) { query = tail[(question + 1)..]; tail = tail[..question]; }
        return new(authority, port, tail, query, fragment, userInfo);
    }

    public static string? Website(string typed)
    {
        string t = TrimWhitespaces(typed);
        if (t.Length == 0) return null;
        // Swift counts extended grapheme clusters: ZWJ and combining marks are one Character,
        // UTF-16 unit counts are not equal.
        if (new System.Globalization.StringInfo(t).LengthInTextElements > 200) return null;
        // Inner whitespace is rejected after the edges are trimmed, so "a b.com" fails.
        if (t.Any(IsWhitespace)) return null;
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) t = t[7..];
        else if (t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) t = t[8..];
        else if (SchemeLike().IsMatch(t) && !HostPort().IsMatch(t)) return null;
        var parts = Components("https://" + t);
        if (parts is null || parts.UserInfo || !HostName().IsMatch(parts.Host)) return null;
        // A single trailing slash is dropped: "/docs/" becomes "/docs" and "/" becomes "".
        string path = parts.Path == "/" ? "" : parts.Path.EndsWith('/') ? parts.Path[..^1] : parts.Path;
        // Only the host is lowercased; path, query and fragment keep their case.
        return $"https://{parts.Host.ToLowerInvariant()}{(parts.Port is { } p ? $":{p}" : "")}{path}{(parts.Query is null ? "" : "?" + parts.Query)}{(parts.Fragment is null ? "" : "#" + parts.Fragment)}";
    }

    public static string Display(string url) => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url[8..] : url;

    /// <summary>Swift's trimmingCharacters(in: .whitespaces): tabs and space separators only,
    /// trimmed from both ends.</summary>
    private static string TrimWhitespaces(string s)
    {
        // Only tabs and space separators are trimmed, so a newline at an edge remains and is
        // rejected later.
        static bool Edge(char e) => e == '\t' || System.Globalization.CharUnicodeInfo.GetUnicodeCategory(e) == System.Globalization.UnicodeCategory.SpaceSeparator;
        int a = 0, b = s.Length;
        while (a < b && Edge(s[a])) a++;
        while (b > a && Edge(s[b - 1])) b--;
        return s[a..b];
    }

    /// <summary>Whitespace and newlines, char by char.</summary>
    private static bool IsWhitespace(char c) => char.IsWhiteSpace(c);
}
