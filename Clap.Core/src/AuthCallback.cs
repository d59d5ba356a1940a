using System.Linq;

namespace Clap.Core;

/// <summary>
/// One clap://auth callback on its way from the accepting runtime to the ServerClient waiting
/// on the account sheet. Code is the one-time token to POST to the Apps Script; State is matched
/// against the one the client minted before the browser left, so a stray or replayed Universal
/// Link can't complete a sign-in the user didn't start. Pure parse, no I/O.
/// </summary>
public sealed record AuthCallback(string Code, string State) {
    public const string Scheme = "clap";

    /// <summary>
    /// clap://auth?code=…&amp;state=… — null for anything else: the wrong scheme or host, or either
    /// param missing or carrying a character no token of ours has (Apps Script's Utilities.getUuid
    /// is [0-9a-f-]; the local formats are hex and base64url, both inside the same set).
    /// </summary>
    public static AuthCallback? FromUrl(string url) {
        var u = SwiftUrl.Parse(url);
        if (u.Scheme?.ToLowerInvariant() != Scheme || u.Host?.ToLowerInvariant() != "auth")
            return null;
        if (u.QueryItems is not { } items) return null;
        // Only the first code and first state count; later duplicates are ignored.
        var code  = items.FirstOrDefault(i => i.Name == "code");
        var state = items.FirstOrDefault(i => i.Name == "state");
        // A missing param yields a default item with a null Name, which is why Name is checked
        // before Value.
        return code.Name is not null && state.Name is not null
            && code.Value is { } c && state.Value is { } st
            && IsToken(c) && IsToken(st)
            ? new AuthCallback(c, st) : null;
    }

    /// <summary>
    /// Accepts 1 to 256 ASCII letters, digits, '-' or '_'; an empty value or a 257-character one is
    /// rejected.
    /// </summary>
    internal static bool IsToken(string s)
        => s.Length is > 0 and <= 256
            && s.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '_');
}
