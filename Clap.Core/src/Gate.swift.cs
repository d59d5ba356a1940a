using System;

namespace Clap.Core;

/// Gates **Studio** features against the stored licence.
///
/// A check is allowed when the gate is unlocked or the licence allows the feature. Otherwise it is logged,
/// `OnLocked` fires with the refused feature, and the check returns `false`.
public sealed class Gate
{
    /// The browser page of the UI8 All-Access pass.
    public const string PassPage = "https://ui8.net/products/all-access-pass";

    /// The public page that lists the plans with their prices and a Get button.
    public const string PricingPage = "https://studio.example/pricing";

    public Gate(bool unlocked, Func<Licence?> currentLicence, Action<LicenceFeature> onLocked)
    {
        // Unlocked can be set again later through its public setter.
        Unlocked = unlocked;
        // A getter, not a value, so each check sees the licence as it is stored now.
        CurrentLicence = currentLicence;
        OnLocked = onLocked;
    }

    /// Unlocked only in a debug build that is not installed.
    public static bool UnlockedHere(bool debugBuild, bool installed) => debugBuild && !installed;

    /// Every feature is allowed while this is set.
    public bool Unlocked { get; set; }

    /// The stored licence, read fresh, or `null`.
    public Func<Licence?> CurrentLicence { get; set; }

    /// Fired once per denied `Check`, carrying the feature refused.
    public Action<LicenceFeature> OnLocked { get; set; }

    /// Where a denied check is written, if anywhere.
    public Action<string>? Log { get; set; }

    /// The verdict alone, with no note: unlocked, or allowed by the stored licence.
    public bool Allows(LicenceFeature feature) => Unlocked || (CurrentLicence()?.Allows(feature) ?? false);

    /// The per-feature gate. `true` when allowed; otherwise logs, fires `OnLocked` and returns `false`.
    public bool Check(LicenceFeature feature)
    {
        // Allowed checks neither log nor fire OnLocked.
        if (Allows(feature)) return true;
        Log?.Invoke("locked: " + SwiftRawValue.Of(feature) + " needs Studio");
        // Fires after the log line, once for each denied call, with no holding back of repeats.
        OnLocked(feature);
        return false;
    }

    /// May the Chrome host answer scroll capture: when unlocked here, or when the stored licence holds
    /// `ScrollingCapture`.
    public static bool ChromeHostAllows(bool unlockedHere, Licence? stored)
        => unlockedHere || (stored?.Allows(LicenceFeature.ScrollingCapture) ?? false);

    /// The page a Get Studio opens, with the plan already chosen.
    public static string CheckoutPage(StudioBilling billing) => "https://studio.example" + StudioPrices.CheckoutPath(billing);
}
