namespace Clap.Core;

/// <summary>What a tier means for the purchase the grant rests on.</summary>
public static class LicenceTierExtensions
{
    /// <summary>
    /// Whether the tier is one <b>Clap</b> sold: a monthly subscription or a
    /// pass. Other grants are not Clap purchases.
    /// </summary>
    public static bool IsClapPurchase(this LicenceTier tier) =>
        tier is LicenceTier.Studio or LicenceTier.Lifetime;
}
