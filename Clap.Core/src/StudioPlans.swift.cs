/*
 * Gives each Studio billing its price, checkout path and name. Every value other than `Monthly`
 * takes the yearly answer, so another billing kind would be priced and routed as yearly.
 */
namespace Clap.Core;

/// What the Studio plans cost and where each is bought.
public static class StudioPrices
{
    public const string Monthly = "$8/month";
    public const string Yearly = "$59/year";
    public const string YearlySaves = "Yearly saves 38%.";

    public static string Price(this StudioBilling billing)
        => billing == StudioBilling.Monthly ? Monthly : Yearly;

    public static string CheckoutPath(this StudioBilling billing)
        => billing == StudioBilling.Monthly ? "/buy/studio-monthly" : "/buy/studio";

    public static string Name(this StudioBilling billing)
        => billing == StudioBilling.Monthly ? "monthly" : "yearly";
}
