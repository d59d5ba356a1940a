using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// Transport-agnostic description of an HTTP request. Nothing here names HttpClient; the
/// platform's <see cref="IAccountTransport"/> performs the actual exchange and hands back the
/// response body and status code.
/// </summary>
public sealed record AccountRequest(
    string Method,
    string Url,
    IReadOnlyDictionary<string, string> Headers,
    byte[]? Body = null,
    TimeSpan? Timeout = null
)
{
    /// <summary>Case-insensitive single-header lookup.</summary>
    public string? Header(string name) =>
        Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>The request path (no host, no query), for transports that route on path.</summary>
    public string Path => new Uri(Url).AbsolutePath;
}
