/*
 * Connects the settings window to the rest of the app and exposes test commands that drive it.
 * Start installs the app's settings-window opener and subscribes pane refreshes to shortcut and
 * store changes. It then refreshes capture devices, registers test commands, starts onboarding and
 * calls ShowIfNew on the welcome window. ParsePane turns a tab string into a SettingsPane for both
 * the opener and the settings.show command. SettingsHooks holds nullable delegates the settings UI
 * calls, and settings.account swaps its Account delegate for a fixed snapshot.
 */
using System.Text.Json.Nodes;
using Clap.Core;
using Clap.Platform;

namespace Clap.App.SettingsUI;

// Wires the settings window into the app: the open path, refreshes on
// shortcut and store changes, test commands.
public static class SettingsFeature
{
    public static void Start(AppController app)
    {
        // A blank or unmatched tab makes ParsePane return null, and that null is passed to Show
        // as-is.
        app.SettingsWindow = tab => SettingsWindow.Show(ParsePane(tab));

        // Shortcut changes can arrive off the UI thread, so the refresh is queued onto it; only
        // the Shortcuts pane is refreshed.
        Services.Shortcuts.Changed += () => app.UI.TryEnqueue(() => SettingsWindow.Refresh(SettingsPane.Shortcuts));
        // Only a window that is open at that moment is told; with none open the call is skipped.
        // Unlike the shortcut handler, this one is not queued onto the UI thread.
        Services.Store.Changed += (_) => SettingsWindow.Opened?.SettingChangedElsewhere();

        CaptureDevices.RefreshAsync();
        RegisterTestCommands();
        Clap.App.WelcomeUI.Onboarding.Start();
        Clap.App.WelcomeUI.WelcomeWindow.ShowIfNew();
    }

    /// <summary>
    /// The raw-value lookup gets the lowercased text and the enum fallback the original text; if
    /// neither matches, the result is null. Enum.TryParse also accepts numeric strings.
    /// </summary>
    public static SettingsPane? ParsePane(string? tab)
    {
        if (string.IsNullOrWhiteSpace(tab)) return null;
        return // Swift raw value first, then the enum name case-insensitively.
            SwiftRawValue.Parse<SettingsPane>(tab.ToLowerInvariant())
            ?? (Enum.TryParse<SettingsPane>(tab, ignoreCase: true, out var p) ? p : null);
    }

    // Test-control conveniences for the agent.
    static void RegisterTestCommands()
    {
        // With test control disabled, none of the settings or welcome commands below exist.
        if (!TestControl.Enabled) return;
        TestControl.Register("settings.show", a => SettingsWindow.Show(ParsePane(a["tab"]?.GetValue<string>())).State());
        // With no window open the reply is {"open": false} rather than null.
        TestControl.Register("settings.state", _ => SettingsWindow.Opened?.State() ?? new JsonObject { ["open"] = false });
        TestControl.Register("settings.close", _ => { SettingsWindow.Opened?.Close(); return true; });
        TestControl.Register("settings.scroll", a =>
        {
            // A missing offset scrolls to 0; with no window open nothing scrolls, yet the command
            // still returns true.
            SettingsWindow.Opened?.ScrollTo(a["offset"]?.GetValue<double>() ?? 0);
            return true;
        });
        TestControl.Register("settings.account", a =>
        {
            // "none": true removes the Account hook entirely; otherwise every field is read from
            // the arguments, with a default for each missing one.
            if (a["none"]?.GetValue<bool>() ?? false) SettingsHooks.Account = null;
            else
            {
                var signedIn = a["signedIn"]?.GetValue<bool>() ?? false;
                var finishing = a["finishing"]?.GetValue<bool>() ?? false;
                var email = a["email"]?.GetValue<string>();
                var plan = a["plan"]?.GetValue<string>() ?? "";
                var device = a["device"]?.GetValue<string>() ?? Environment.MachineName;
                // A missing tier is parsed as "free"; if parsing yields null, GetValueOrDefault
                // gives the enum's zero value.
                var tier = SwiftRawValue.Parse<LicenceTier>(a["tier"]?.GetValue<string>() ?? "free").GetValueOrDefault();
                var ui8Linked = a["ui8Linked"]?.GetValue<bool>() ?? true;
                var trialDays = a["trialDays"]?.GetValue<int>() ?? 0;
                var until = a["trialUntil"]?.GetValue<string>();
                // RoundtripKind keeps the kind written in the text, so a trailing Z yields
                // DateTimeKind.Utc.
                DateTime? trialUntil = until is null ? null
                    : DateTime.Parse(until, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind);
                // An absent or unmatched trialVariant ends as the enum's default value.
                var variant = SwiftRawValue.Parse<TrialVariant>(a["trialVariant"]?.GetValue<string>()).GetValueOrDefault();
                var renews = a["trialRenews"]?.GetValue<bool>() ?? false;
                var info = new SettingsContext.AccountInfo(signedIn, finishing, email, plan, device, tier,
                    ui8Linked, trialDays, trialUntil, variant, renews);
                // The lambda captures this one snapshot, so every later Account call returns it
                // until the command runs again.
                SettingsHooks.Account = () => info;
            }
            // The refresh comes after the hook is replaced, so it reads the new delegate.
            SettingsWindow.Refresh();
            return true;
        });

        // Welcome window test commands.
        TestControl.Register("welcome.show", a => Clap.App.WelcomeUI.WelcomeWindow.Show(
            a["reason"]?.GetValue<string>() switch
            {
                "first_launch" => WelcomeReason.FirstLaunch,
                "relaunch" => WelcomeReason.Relaunch,
                _ => WelcomeReason.Relaunch,
            }).State());
        TestControl.Register("welcome.state", _ => Clap.App.WelcomeUI.WelcomeWindow.Opened?.State() ?? new JsonObject { ["open"] = false });
        TestControl.Register("welcome.close", _ => { Clap.App.WelcomeUI.WelcomeWindow.Opened?.Close(); return true; });
        Log.Info("settings", "test commands registered");
    }
}

// Operations the settings UI calls into, supplied by the app's services.
public static class SettingsHooks
{
    /// <summary>
    /// Two levels of null: a null hook means no provider, while a provider can still return null
    /// account info.
    /// </summary>
    public static Func<SettingsContext.AccountInfo?>? Account { get; set; }
    public static Action? SignIn { get; set; }
    public static Func<Task>? SignOut { get; set; }
    public static Func<Task<Account.Refresh>>? CheckPlan { get; set; }
    public static Action? ManageSubscription { get; set; }
    public static Action? ConnectUI8 { get; set; }
    public static Action<StudioBilling>? BuyStudio { get; set; }
    public static Action<string>? StartTrial { get; set; }
    public static Func<(long otherBytes, long recordingsBytes, int maxDays)>? Cloud { get; set; }
    public static Action? ShowSharedLinks { get; set; }
    public static Action? EditBranding { get; set; }

    /// <summary>
    /// The update status arrives as one tuple per call, with lastChecked already formatted as a
    /// string.
    /// </summary>
    public static Func<(bool available, bool checksAutomatically, string version, bool installsAutomatically, string lastChecked)>? Updates { get; set; }
    public static Action? CheckForUpdates { get; set; }
    public static Action<bool>? SetChecksAutomatically { get; set; }
    public static Action<bool>? SetInstallsAutomatically { get; set; }
    public static Action? PlaySound { get; set; }

    public static Action<bool, Action<bool>>? SetRecordsCamera { get; set; }
    public static Action? OptedOut { get; set; }
}
