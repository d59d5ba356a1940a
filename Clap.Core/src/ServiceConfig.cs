namespace Clap.Core;

/// <summary>
/// Which Clap service this copy of the app talks to, and therefore which
/// account it keeps on disk.
///
/// A released copy is told by the feed it was fetched from, and resolves to
/// that feed's service and nothing else. A development copy has no feed and is
/// told by the environment, and only towards this PC unless a remote service
/// is explicitly allowed.
///
/// Everywhere else keeps an empty service: every exchange fails at once and
/// nothing writes an account file.
/// </summary>
public static class ServiceConfig
{
    /// <summary>
    /// The services a release feed may name: the public website's feed names
    /// production, its staging host's feed names staging. Neither is an
    /// override a launch environment owns.
    /// </summary>
    public const string ProductionUrl = "https://service.example";
    public const string ProductionEnv = "production";
    public const string ProductionPublicKey = "zr9gFRN7KwiOuy4b-966-wUFNLIkLFZHFEEjfY-SCDY";

    public const string StagingUrl = "https://staging.service.example";
    public const string StagingEnv = "staging";
    public const string StagingPublicKey = "3BIqmPNQwn5gZjBfXTCcTiCSCEWlL1EafGUcJVXPIDQ";

    /// <summary>The resolved service (null for none), the update channel, whether it is a release, and why.</summary>
    public sealed record Choice(Account.Service? Service, string Channel, bool Release, string Why);

    /// <param name="bakedFeed">
    /// The feed this copy was fetched from (the update manifest key baked into
    /// the executable), or null when there was none.
    /// </param>
    public static Choice Resolve(string? bakedFeed, Func<string, string?> env)
    {
        // A recognised release feed decides outright, and the environment is never consulted for a
        // release copy.
        var rung = ReleaseOf(bakedFeed);
        if (rung is not null) return rung;

        var url = env("CLAP_SERVICE_URL");
        if (string.IsNullOrWhiteSpace(url))
            return new Choice(null, "dev", false, "no service named (CLAP_SERVICE_URL)");
        var from = Account.Service.From(url, env("CLAP_SERVICE_ENV"),
            env("CLAP_SERVICE_PUBLIC_KEY"));
        if (from is null)
            return new Choice(null, "dev", false,
                "CLAP_SERVICE_URL, CLAP_SERVICE_ENV and CLAP_SERVICE_PUBLIC_KEY don't name a service");
        // Only CLAP_SERVICE_ALLOW_REMOTE set to exactly "1" allows a remote host. Any other value
        // leaves the service empty.
        if (!IsOnThisPC(from.Url) && env("CLAP_SERVICE_ALLOW_REMOTE") != "1")
            // A development launch aimed at a remote host must not carry real
            // exchanges by accident.
            return new Choice(null, "dev", false,
                $"a development build talks only to a service on this PC (not {from.Host})");
        return new Choice(from, "dev", false, $"{from.Host} ({from.Env}) from the environment");
    }

    /// <summary>
    /// The account belongs to the service it was issued by, and a build names its
    /// service in the file, so the services (and a build that switches between
    /// them) keep separate accounts side by side. The production file keeps its
    /// original name, so an existing install finds its account on first launch.
    /// </summary>
    public static string AccountFileName(Account.Service service) =>
        !string.Equals(service.Url.TrimEnd('/'), ProductionUrl,
                StringComparison.OrdinalIgnoreCase)
            ? string.Concat("account.", string.Concat(service.Host.Select(c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '.' ? c : '_')), ".bin")
            : "account.bin";

    /// <summary>
    /// The release rung: a copy fetched from the website may only ever speak to that
    /// website's service. A feed we don't know keeps no service at all rather than
    /// guessing one.
    /// </summary>
    private static Choice? ReleaseOf(string? feed)
    {
        // Only absolute https feeds are considered. An http or malformed feed falls through to the
        // development path.
        if (string.IsNullOrWhiteSpace(feed) ||
            !Uri.TryCreate(feed.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps)
            return null;

        // The path only picks the update channel. The host alone decides the service.
        var internalFeed = uri.AbsolutePath.Contains("/internal/", StringComparison.Ordinal);
        var flavour = internalFeed ? "internal" : "public";
        // Hosts are compared lower-cased, and any host not listed gives null, so an unknown feed
        // is treated like having no feed.
        switch (uri.Host.ToLowerInvariant())
        {
            case "downloads.example" or "www.downloads.example":
                return new Choice(Account.Service.From(
                        ProductionUrl, ProductionEnv, ProductionPublicKey),
                    flavour, true,
                    "production (a release), " + new Uri(ProductionUrl).Host);
            case "staging.downloads.example":
                return new Choice(Account.Service.From(
                        StagingUrl, StagingEnv, StagingPublicKey),
                    flavour, true,
                    "staging (a staging release), " + new Uri(StagingUrl).Host);
            default:
                return null;
        }
    }

    /// <summary>
    /// Whether a service URL names this PC (a loopback address or localhost).
    /// </summary>
    public static bool IsOnThisPC(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.IsLoopback) return true;
        return string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// The server's background check fires after an hour plus up to five minutes
/// of jitter, so many copies' re-checks do not line up.
/// </summary>
public static class LicenceSchedule
{
    /// <summary>
    /// The result is in seconds, from 3600 up to just under 3900.
    /// </summary>
    public static double NextHourly(Random random) => 3600 + random.NextDouble() * 300;
}
