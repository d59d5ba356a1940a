using System;
using System.Collections.Generic;
using Clap.Overlay.Notices;
using Clap.Platform;

namespace Clap.App;

/// <summary>The app's voice — a passing notification the user can ignore, logged and then
/// shown as Clap's corner Notice.</summary>
internal static class Say
{
    /// <summary>A passing notification: the Notice shows on the UI thread.</summary>
    public static void Notice(string title, string? detail = null, double seconds = 3)
    {
        Log.Info("notice", detail == null ? title : title + " — " + detail);
        // A test host keeps the log line above and skips only the on-screen notice.
        if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_NOTICES") == "1") return;
        // The notice is queued on the UI dispatcher because Say may be called from any thread, and
        // it is shown on the UI thread. If TryEnqueue fails, the notice is dropped without a word,
        // but the log line above has already been written.
        AppController.Shared.UI.TryEnqueue(() => Clap.Overlay.Notices.Notice.Show(title, detail, seconds));
    }
}

/// <summary>A page Clap sends the user to read, opened in the browser by the OS shell. A
/// development build opens only pages on this PC; a refusal is said, not silent.</summary>
public static class BrowserLinks
{
    // CLAP_TEST_NO_BROWSER swallows the launch and keeps the URL here instead.
    private static readonly List<string> Kept = [];

    /// <summary>What the test host has been asked to open, in order.</summary>
    public static IReadOnlyList<string> Opened { get { lock (Kept) return Kept.ToArray(); } }

    /// <summary>The launch outcome: true when the shell opened the URL, or a test host
    /// swallowed it. False when a development build declines a page that is not on this PC
    /// (logged and shown as a notice), or when the shell could not open it. An unreadable
    /// URL names no host.</summary>
    public static bool Open(string url)
    {
        // Only the host is logged or shown, never the full URL. An unparsable URL shows as "?" but
        // is still handed on to the checks below.
        string host = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.Host : "?";
        if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_BROWSER") == "1")
        {
            // Kept is locked because Open can be called from several threads, and Opened reads a
            // snapshot copy under the same lock.
            lock (Kept) Kept.Add(url);
            Log.Info("browser", "(test) would open a page on " + host);
            return true;
        }
        // Pages on this PC always open. Any other page opens only in a release build, and the test
        // switch above is checked before this rule.
        if (!AccountFeature.Choice.Release && !Core.ServiceConfig.IsOnThisPC(url))
        {
            Log.Warn("browser", "not opening " + host + ": a development build opens pages on this PC only");
            Say.Notice("Not opened in a development build", host + " is only opened by Clap’s releases", 4);
            return false;
        }
        return ShellOps.Open(url);
    }
}

/// <summary>The settings API's account surface wired to the real account, and the
/// connect-from-settings call.</summary>
internal static class AccountSettings
{
    public static void Wire()
    {
        SettingsUI.SettingsHooks.OptedOut = AnalyticsFeature.OptedOut;
        SettingsUI.SettingsHooks.BuyStudio = (Core.StudioBilling billing) => AccountFeature.GetStudio(billing);
        SettingsUI.SettingsHooks.SignIn = AccountFeature.SignInInBrowser;
        var account = AccountFeature.Account;
        // With no account, the account hooks below are never set, and neither are Cloud,
        // ShowSharedLinks or EditBranding. Only OptedOut, BuyStudio and SignIn are wired in that
        // case.
        if (account == null) return;
        // This lambda captures account, so every call reads that object's current state. Ui8Linked
        // defaults to true when there is no licence. The trial end date is passed only for a Trial
        // tier.
        SettingsUI.SettingsHooks.Account = () => new Core.SettingsContext.AccountInfo(
            account.IsSignedIn, account.IsFinishing, account.Email, account.PlanSummary(),
            account.DeviceName, account.Licence?.Tier ?? Core.LicenceTier.Free,
            account.Licence?.Ui8Linked ?? true, account.TrialDaysOnOffer,
            account.Licence?.Tier == Core.LicenceTier.Trial ? account.Licence.Until : null,
            account.TrialVariantOnOffer, account.Licence?.TrialRenews == true);
        SettingsUI.SettingsHooks.StartTrial = (string where) => AccountFeature.StartTrial(where);
        SettingsUI.SettingsHooks.SignOut = account.SignOutAsync;
        SettingsUI.SettingsHooks.CheckPlan = account.RefreshLicenceAsync;
        SettingsUI.SettingsHooks.ManageSubscription = () => AccountFeature.ManageSubscription();
        SettingsUI.SettingsHooks.ConnectUI8 = AccountFeature.ConnectUI8;
        SettingsUI.SettingsHooks.Cloud = () =>
        {
            var cloud = CloudFeature.Cloud;
            // With no cloud, this reports zero used, zero quota and zero files instead of null.
            return cloud == null ? (0L, 0L, 0) : (cloud.Used, cloud.Quota, cloud.Files.Count);
        };
        SettingsUI.SettingsHooks.ShowSharedLinks = SharedLinksWindow.ShowWindow;
        SettingsUI.SettingsHooks.EditBranding = BrandingWindow.ShowWindow;
    }

    /// <summary>
    /// Refresh redraws both the Account and Sharing panes.
    /// </summary>
    public static void Refresh() =>
        SettingsUI.SettingsWindow.Refresh(Core.SettingsPane.Account, Core.SettingsPane.Sharing);
}
