using System.Text.RegularExpressions;

namespace Clap.Core;

/// <summary>
/// A licence to dictate: who is entitled, as what, on which device, until
/// when. It travels as a signed token. <see cref="Read"/> verifies the token
/// under the given key and refuses claims that do not fit.
/// </summary>
public sealed record Licence
{
    /// <summary>
    /// Dates must include a time and either Z or an offset such as +01:00 or +0100. A bare date or
    /// a date without a zone is rejected before parsing.
    /// </summary>
    private static readonly Regex Iso8601 = new(
        @"^\d{4}-\d{2}-\d{2}T\d{2}:\d{2}:\d{2}(\.\d+)?(Z|[+-]\d{2}:?\d{2})$",
        RegexOptions.CultureInvariant);

    /// <summary>The token this was read from.</summary>
    public required string Token { get; init; }

    /// <summary>The token's `sub` claim.</summary>
    public required string UserID { get; init; }

    /// <summary>The token's `email` claim.</summary>
    public string Email { get; init; }

    /// <summary>The plan the token's `plan` claim names.</summary>
    public required LicencePlan Plan { get; init; }

    /// <summary>
    /// Which tier the licence is for. For tokens without a `tier` claim it is
    /// inferred from the plan and the pass's lifetime flag.
    /// </summary>
    public required LicenceTier Tier { get; init; }

    /// <summary>The token's `until` claim; null where the token carried none.</summary>
    public System.DateTime? Until { get; init; }

    /// <summary>The token's `ui8Linked` claim; true where the claim is absent.</summary>
    public required bool Ui8Linked { get; init; }

    /// <summary>
    /// The token's `features` claim, reduced to the names this build's
    /// `LicenceFeature` knows. Empty where the claim is absent.
    /// </summary>
    public required IReadOnlySet<LicenceFeature> Features { get; init; }

    /// <summary>The token's `cloudQuota` claim; 0 where the claim is absent.</summary>
    public required long CloudQuota { get; init; }

    /// <summary>The token's `studio` claim; false where the claim is absent.</summary>
    public required bool Studio { get; init; }

    /// <summary>The `expires` date of the token's `pass` claim; null where there is none.</summary>
    public System.DateTime? PassExpires { get; init; }

    /// <summary>The `lifetime` flag of the token's `pass` claim.</summary>
    public required bool PassLifetime { get; init; }

    /// <summary>When the token was issued (`iat` on the claim).</summary>
    public required System.DateTime Issued { get; init; }

    /// <summary>When the token expires (`exp` on the claim).</summary>
    public required System.DateTime Expires { get; init; }

    /// <summary>
    /// The trial the token's `trial` claim offers. Null where the claim is
    /// absent or names no days.
    /// </summary>
    public TrialOffer Trial { get; init; }

    /// <summary>The days the trial offers if it is eligible; zero otherwise.</summary>
    public int TrialDaysOnOffer
    {
        get
        {
            var offer = Trial;
            // An offer with zero days, or one the account is not eligible for, reports 0, so
            // callers never need to check eligibility separately.
            return offer is { Eligible: true, Days: > 0 } ? offer.Days : 0;
        }
    }

    /// <summary>
    /// Whether a trial licence's trial has reached its end: its `ends` is at
    /// or before <paramref name="now"/>.
    /// </summary>
    public bool TrialEnded(System.DateTime? now = null) =>
        Tier == LicenceTier.Trial && Trial?.Ends is { } end &&
        end <= (now ?? System.DateTime.UtcNow);

    /// <summary>
    /// How the trial begins. <see cref="TrialVariant.NoCard"/> where there is
    /// no trial.
    /// </summary>
    public TrialVariant TrialVariant => Trial?.Variant ?? TrialVariant.NoCard;

    /// <summary>Whether a trial licence's card trial renews at its end.</summary>
    public bool TrialRenews => Tier == LicenceTier.Trial && Trial is { Variant: TrialVariant.Card, Renews: true };

    /// <summary>
    /// Parses and verifies the token under the given key, for the given
    /// device and environment. Returns null if anything fails.
    /// </summary>
    public static Licence? Read(string token, byte[] publicKey, string device, string env)
    {
        var claims = SignedToken.Claims(token, publicKey);
        // Any failed check returns null rather than a partial licence. The device comparison
        // ignores case, while env and typ must match exactly.
        if (claims is null ||
            JsonRead.String(claims, "typ") != "licence" ||
            JsonRead.String(claims, "device")?.ToLowerInvariant() != device.ToLowerInvariant() ||
            JsonRead.String(claims, "env") != env ||
            JsonRead.String(claims, "sub") is not { } subject ||
            SwiftRawValue.Parse<LicencePlan>(JsonRead.String(claims, "plan")) is not { } plan ||
            JsonRead.Number(claims, "iat") is not { } issuedRaw ||
            JsonRead.Number(claims, "exp") is not { } expiresRaw ||
            UnixDate(issuedRaw) is not { } issued ||
            UnixDate(expiresRaw) is not { } expires)
        {
            return null;
        }
        var pass = JsonRead.Object(claims, "pass");
        var lifetime = JsonRead.Bool(pass, "lifetime") ?? false;
        var trialClaims = JsonRead.Object(claims, "trial");
        // A trial is offered only when the claim has a numeric days value. Negative days become 0,
        // and an ends value outside the date range becomes null.
        var trial = trialClaims is not null && JsonRead.Number(trialClaims, "days") is { } trialDays
            ? new TrialOffer(
                Days: (int)Math.Max(0, trialDays),
                Eligible: JsonRead.Bool(trialClaims, "eligible") ?? false,
                Ends: JsonRead.Number(trialClaims, "ends") is { } trialEnds ? UnixDate(trialEnds) : null,
                Variant: SwiftRawValue.Parse<TrialVariant>(JsonRead.String(trialClaims, "variant")) ?? TrialVariant.NoCard,
                Renews: JsonRead.Bool(trialClaims, "renews") ?? false)
            : null;
        // Feature names this build does not know are dropped instead of failing the read, so newer
        // tokens still load. Duplicates collapse in the set.
        var features = JsonRead.Strings(claims, "features")?
            .Select(SwiftRawValue.Parse<LicenceFeature>)
            .Where((LicenceFeature? f) => f != null)
            .Select(f => f!.Value)
            .ToHashSet() ?? [];
        // Tokens without a tier claim get one inferred from the plan and the
        // pass's lifetime flag.
        var tier = SwiftRawValue.Parse<LicenceTier>(JsonRead.String(claims, "tier")) ??
            (plan == LicencePlan.Free ? LicenceTier.Trial : lifetime ? LicenceTier.Lifetime : LicenceTier.AllAccess);
        // Email is null when the claim is missing. Ui8Linked defaults to true but Studio defaults
        // to false.
        return new Licence
        {
            Token = token,
            UserID = subject,
            Email = JsonRead.String(claims, "email"),
            Plan = plan,
            CloudQuota = JsonRead.Int64(claims, "cloudQuota") ?? 0,
            Studio = JsonRead.Bool(claims, "studio") ?? false,
            PassLifetime = lifetime,
            PassExpires = JsonRead.String(pass, "expires") is { } passExpires ? ParseDate(passExpires) : null,
            Tier = tier,
            Until = JsonRead.Number(claims, "until") is { } until ? UnixDate(until) : null,
            Ui8Linked = JsonRead.Bool(claims, "ui8Linked") ?? true,
            Issued = issued,
            Expires = expires,
            Features = features,
            Trial = trial,
        };
    }

    /// <summary>Whether the licence is current and grants the feature.</summary>
    public bool Allows(LicenceFeature feature, System.DateTime? now = null) =>
        IsCurrent(now) && Features.Contains(feature);

    /// <summary>Whether entitlement has not yet ended.</summary>
    public bool IsCurrent(System.DateTime? now = null) => (now ?? System.DateTime.UtcNow) < Expires;

    /// <summary>Compares every claim, the features as a set.</summary>
    public bool Equals(Licence? other) =>
        other is not null && Token == other.Token && UserID == other.UserID && Email == other.Email &&
        Plan == other.Plan && Tier == other.Tier && Until == other.Until && Ui8Linked == other.Ui8Linked &&
        Features.SetEquals(other.Features) && CloudQuota == other.CloudQuota && Studio == other.Studio &&
        PassExpires == other.PassExpires && PassLifetime == other.PassLifetime &&
        Issued == other.Issued && Expires == other.Expires && Trial == other.Trial;

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Token, UserID, Plan, Tier, Issued, Expires);

    /// <summary>Parses the token's own ISO-8601 date formatting; rejects loose forms.</summary>
    internal static System.DateTime? ParseDate(string s) =>
        Iso8601.IsMatch(s) &&
        System.DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d.UtcDateTime : null;

    /// <summary>
    /// Converts seconds since 1970 UTC to a DateTime, or null when the value is NaN or the date
    /// would fall before year 1 or after DateTime.MaxValue.
    /// </summary>
    private static System.DateTime? UnixDate(double seconds)
    {
        // Fractional seconds are kept: 1.5 seconds gives 15,000,000 ticks, rounded to the nearest
        // tick.
        var ticks = seconds * System.TimeSpan.TicksPerSecond;
        // The range is checked in double before casting to long, since an out-of-range double cast
        // to long gives an unspecified value. Infinity fails one of the two bounds.
        return double.IsNaN(ticks) || ticks < -System.DateTime.UnixEpoch.Ticks ||
               ticks > (System.DateTime.MaxValue - System.DateTime.UnixEpoch).Ticks
            ? null : System.DateTime.UnixEpoch.AddTicks((long)Math.Round(ticks));
    }
}
