namespace Clap.Core;

/// <summary>
/// A URL taken apart the way Foundation's URL and URLComponents do: scheme, host, the path's
/// components and the query items, percent-decoded. Parts that are missing are null.
/// </summary>
public sealed record SwiftUrl(string? Scheme, string? Host, string Path, IReadOnlyList<(string Name, string? Value)>? QueryItems)
{
    /// <summary>The path split at '/', without empty components.</summary>
    public IReadOnlyList<string> PathComponents =>
        Path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Decode).ToArray();

    /// <summary>The first query item of that name's value, or null.</summary>
    public string? Query(string name) =>
        QueryItems?.FirstOrDefault(i => i.Name == name) is { Name: not null } item ? item.Value : null;

    public static SwiftUrl Parse(string url)
    {
        var rest = url;
        var hash = rest.IndexOf('#');
        if (hash >= 0) rest = rest[..hash];

        string? scheme = null;
        var colon = rest.IndexOf(':');
        if (colon > 0 && char.IsAsciiLetter(rest[0])
            && rest[..colon].All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.'))
        {
            scheme = rest[..colon];
            rest = rest[(colon + 1)..];
        }

        IReadOnlyList<(string Name, string? Value)>? items = null;
        var question = rest.IndexOf('?');
        if (question >= 0)
        {
            var query = rest[(question + 1)..];
            rest = rest[..question];
            items = query.Length == 0 ? [] : query.Split('&').Select(pair =>
            {
                var eq = pair.IndexOf('=');
                return eq < 0 ? (Decode(pair), (string?)null) : (Decode(pair[..eq]), Decode(pair[(eq + 1)..]));
            }).ToArray();
        }

        string? host = null;
        if (rest.StartsWith("//", StringComparison.Ordinal))
        {
            rest = rest[2..];
            var slash = rest.IndexOf('/');
            var authority = slash < 0 ? rest : rest[..slash];
            rest = slash < 0 ? "" : rest[slash..];
            var at = authority.LastIndexOf('@');
            if (at >= 0) authority = authority[(at + 1)..];
            var port = authority.LastIndexOf(':');
            if (port >= 0 && !authority.EndsWith(']')) authority = authority[..port];
            host = authority.Length > 0 ? Decode(authority) : null;
        }
        return new SwiftUrl(scheme, host, rest, items);
    }

    private static string Decode(string s) => Uri.UnescapeDataString(s);
}
