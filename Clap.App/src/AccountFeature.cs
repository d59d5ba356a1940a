using System.Globalization;
using System.Runtime.InteropServices;
using Clap.App.Flyout;
using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Dispatching;
using PInvoke = Windows.Win32.PInvoke;

namespace Clap.App;

/// <summary>
/// Wires Clap's account into the app: the flyout's Account submenu (sign in, the plan
/// summary, sign out), the links that hand a sign-in back, the hourly and on-wake licence
/// checks, the trial and All-Access prompts, and the Settings page's account section.
/// </summary>
public static class AccountFeature
{
    public static Account? Account { get; private set; }
    public static ServiceConfig.Choice Choice { get; private set; } = new(null, "dev", false, "not started");

    /// The randomness behind the hourly check's jittered delay, from <see cref="LicenceSchedule"/>.
    static readonly Random Jitter = new();

    static Timer? _hourly;

    /// When the machine last woke up, so a burst of wake-ups doesn't turn into a burst of checks.
    static DateTime _lastResume = DateTime.MinValue;

    /// The two WM_POWERBROADCAST notifications that mean "the machine woke up".
    const uint PBT_APMRESUMESUSPEND = 7;
    const uint PBT_APMRESUMEAUTOMATIC = 18;

    /// When plan details were last fetched, so opening the flyout repeatedly doesn't turn
    /// into a burst of requests.
    static DateTime _cloudRefreshed = DateTime.MinValue;

    /// A trial asked for while signed out, to be started right after signing in — its value
    /// is the place it was asked from. Null when no trial is wanted after signing in.
    static string? _trialAfterSignIn;

    /// How long between checks while a trial checkout is open, and for how long at most.
    const double TrialWatchSeconds = 5, TrialWatchMinutes = 15;
    static CancellationTokenSource? _trialWatch;

    /// Where a reader manages their account on UI8.
    public const string UI8AccountPage = "https://ui8.net/account";
    internal static TestableTransport? Transport { get; private set; }
    static DispatcherQueue UI => AppController.Shared.UI;

    /// Called once at startup, after the services it depends on.
    public static void Start()
    {
        Choice = StoredSignIn.Service(typeof(AccountFeature).Assembly);
        Log.Info("account", $"service: {Choice.Why}");

        if (Choice.Service is { } service)
        {
            Transport = new TestableTransport(new HttpAccountTransport());
            var account = new Account(service, MachineIdentity.DeviceID(Services.Settings),
                MachineIdentity.DeviceName(), DpapiSecretStore.For(service), Transport)
            {
                Log = message => Log.Info("account", message),
                Track = (name, properties) => AnalyticsFeature.Capture(name, properties),
            };
            // Account callbacks may arrive off the UI thread, so they are queued onto the
            // dispatcher before they touch the UI or settings.
            account.OnChange = () => UI.TryEnqueue(() => Changed());
            account.OnSignedOut = reason => UI.TryEnqueue(() => SignedOut(reason));
            Account = account;
            // This is set before the first refresh so gated features see the stored licence from
            // startup onward.
            Services.CurrentLicence = account.Licence;
            Log.Info("account", account.IsSignedIn
                ? $"signed in (plan {account.Licence?.Tier.ToString() ?? "not known yet"})"
                : "signed out");
        }

        AppController.Shared.InternalLinks = HandleLink;
        AppController.Shared.AccountMenu = MenuEntry;
        AccountSettings.Wire();
        Services.Gate.OnLocked = feature => AllAccessPromptOverlay.Show(feature);
        AnalyticsFeature.Start(Choice, () => Account?.CurrentSession?.UserID,
            () => Account?.Licence is { } licence ? SwiftRawValue.Of(licence.Tier) : "free");
        CloudFeature.Start(Account);
        AccountTestControl.Register();

        // Without a configured service, no timers, power handling or offer fetching are set up.
        // The menu and links above are still wired, so they can report that no service is
        // configured.
        if (Account is not { } signedIn) return;
        signedIn.Start();
        // Signed out, only the trial offer is fetched.
        if (!signedIn.IsSignedIn) _ = signedIn.RefreshTrialOfferAsync();
        ScheduleHourly();
        // WM_POWERBROADCAST reaches top-level windows, and Clap's message window is one.
        AppController.Shared.MessageWindow.AddHandler(OnPowerBroadcast);
    }

    static void ScheduleHourly()
    {
        // Each tick replaces the timer rather than repeating it, so every interval draws a fresh
        // jittered delay. Disposing the old one first keeps only one timer pending.
        _hourly?.Dispose();
        // Each tick checks the licence and schedules the next one.
        _hourly = new Timer(_ =>
            {
                // The timer fires on a thread-pool thread, so the check is queued onto the UI
                // thread; the next tick is scheduled straight away without waiting for the check
                // to finish.
                UI.TryEnqueue(() => _ = Check("hourly"));
                ScheduleHourly();
            }, null, HourlyDelay(),
            System.Threading.Timeout.InfiniteTimeSpan);
    }

    /// The jittered hourly delay; CLAP_TEST_HOURLY_SECONDS replaces it in tests.
    static TimeSpan HourlyDelay()
        => TestSeconds("CLAP_TEST_HOURLY_SECONDS") is { } s
            ? TimeSpan.FromSeconds(s)
            : TimeSpan.FromSeconds(LicenceSchedule.NextHourly(Jitter));

    /// The test harness's numeric overrides: <c>null</c> normally, and in a test build
    /// whatever the variable is set to.
    static double? TestSeconds(string name)
        => TestControl.Enabled
            && double.TryParse(Environment.GetEnvironmentVariable(name),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;

    /// Waking the machine checks the licence again 10 seconds later, since a machine that
    /// sleeps a lot may never stay awake for a whole hourly interval.
    static bool OnPowerBroadcast(uint msg, Windows.Win32.Foundation.WPARAM w, Windows.Win32.Foundation.LPARAM l, out Windows.Win32.Foundation.LRESULT result)
    {
        // The result is only meaningful when a message is handled, and this handler never claims
        // one.
        result = default;
        if (msg == PInvoke.WM_POWERBROADCAST
            && w.Value is (PBT_APMRESUMESUSPEND or PBT_APMRESUMEAUTOMATIC))
            Resumed(TestSeconds("CLAP_TEST_WAKE_SECONDS") ?? 10);
        // Returning false lets other handlers and default processing still see the broadcast.
        return false;
    }

    internal static void Resumed(double seconds = 10)
    {
        // Wake-ups less than 5 seconds after the last one are dropped. For example, a
        // resume-suspend and a resume-automatic arriving together start a single delayed check.
        if ((DateTime.UtcNow - _lastResume).TotalSeconds < 5) return;
        _lastResume = DateTime.UtcNow;
        Log.Info("account", $"resumed: checking the licence in {seconds:0} s");
        // The delay runs off the UI thread, and the continuation goes back through the dispatcher.
        // A sleep during the wait doesn't cancel it; the next wake only adds another check if it
        // is at least 5 seconds after this one.
        _ = Task.Delay(TimeSpan.FromSeconds(seconds))
            .ContinueWith(_ => UI.TryEnqueue(() => _ = Check("after waking")), TaskScheduler.Default);
    }

    /// One licence check, for the hourly timer and for waking up.
    static async Task<Account.Refresh?> Check(string why)
    {
        // Signed out or with no service there is nothing to check, and the caller gets null.
        if (Account is not { IsSignedIn: true }) return null;
        Log.Info("account", $"checking the licence ({why})");
        return await Account.CheckAsync();
    }

    static void Changed()
    {
        // The licence is copied to Services on every change, so the gate always follows the
        // account.
        Services.CurrentLicence = Account?.Licence;
        // Signed out, cloud details are refreshed here and the last link heard of is forgotten. A
        // sign-in refreshes them itself when it is handed back.
        if (Account is { IsSignedIn: false }) { CloudFeature.Cloud?.RefreshAsync(); CloudFeature.ForgetLast(); }
        AccountSettings.Refresh();
        SharedLinksWindow.Refresh();
        SayTrialMoment();
    }

    /// The Studio free trial, asked for from a named place ("flyout" and the like).
    /// Signed in it starts right away; otherwise the reader signs in first and the trial
    /// starts once the sign-in is handed back.
    public static void StartTrial(string where)
    {
        if (Account is not { } account) { NoService(); return; }
        // Which trial was on offer, so the offers can be compared.
        AnalyticsFeature.Capture("trial clicked", new Dictionary<string, object?>
        {
            ["where"] = where, ["trial_variant"] = SwiftRawValue.Of(account.TrialVariantOnOffer)
        });
        if (!account.IsSignedIn)
        {
            // Only the latest place is kept. It is used, or cleared, when the next successful
            // sign-in is handed back.
            _trialAfterSignIn = where;
            Log.Info("account", $"trial asked for ({where}): signing in first");
            SignInInBrowser();
            return;
        }
        _ = StartTrialNow(account, where);
    }

    static async Task StartTrialNow(Account account, string where)
    {
        var result = await account.StartTrialAsync();
        Log.Info("account", $"trial ({where}): {result.GetType().Name}");
        Services.CurrentLicence = account.Licence;
        SayTrialStart(result);
        // A checkout opens in the browser and is watched until it settles.
        if (result is Account.TrialStart.Checkout checkout)
        {
            BrowserLinks.Open(checkout.Url);
            _ = WaitForTrial(account, where);
        }
    }

    /// Waits for the checkout to settle (or gives up), saying what it found. A newer trial
    /// attempt cancels it.
    static async Task WaitForTrial(Account account, string where)
    {
        // Only one checkout watch runs at a time: a newer trial attempt cancels the older watch
        // before replacing it.
        _trialWatch?.Cancel();
        var watch = _trialWatch = new CancellationTokenSource();
        var interval = TestSeconds("CLAP_TEST_TRIAL_WATCH_SECONDS") ?? TrialWatchSeconds;
        var result = await account.WaitForTrialAsync(TimeSpan.FromSeconds(interval),
            (int)(TrialWatchMinutes * 60 / interval), watch.Token);
        // A null result means nothing was found, for example because a newer attempt cancelled
        // this watch. In that case nothing is said.
        if (result == null) return;
        Log.Info("account", $"trial checkout ({where}): {result.GetType().Name}");
        Services.CurrentLicence = account.Licence;
        SayTrialStart(result);
    }

    /// What the outcome of starting a trial says: a notice when there's nothing to do,
    /// the prompt overlay when there are actions.
    static void SayTrialStart(Account.TrialStart result)
    {
        // When the prompt logic has nothing to say about this outcome, no notice and no overlay
        // appears.
        if (AllAccessPrompt.TrialStartSays(result) is not (var title, var line, var actions)) return;
        if (actions.Count == 0) Say.Notice(title, line, 6);
        else AllAccessPromptOverlay.Show(new AllAccessPrompt.Content(title, line, actions), LicenceFeature.Studio);
    }

    /// The trial-ending or trial-ended prompt, shown once for each trial.
    static void SayTrialMoment()
    {
        if (Account is not { IsSignedIn: true } account) return;
        var settings = Services.Settings;
        if (AllAccessPrompt.TrialMomentNow(account.Licence, DateTime.UtcNow,
                settings.TrialEndingSaidFor, settings.TrialEndedSaidFor) is not (var moment, var content)) return;
        // The date that was announced is stored, so each prompt shows once per trial. A new trial
        // has new dates and is announced again.
        if (moment == AllAccessPrompt.TrialMoment.Ending) settings.TrialEndingSaidFor = account.Licence.Until;
        else settings.TrialEndedSaidFor = account.Licence.Trial.Ends;
        Log.Info("account", $"trial: {content.Title}");
        AnalyticsFeature.Capture("upgrade shown", new Dictionary<string, object?>
        {
            ["feature"] = SwiftRawValue.Of(LicenceFeature.Studio),
            ["moment"] = moment == AllAccessPrompt.TrialMoment.Ending ? "trialEnding" : "trialEnded",
        });
        AllAccessPromptOverlay.Show(content, LicenceFeature.Studio);
    }

    /// A sign-out: the licence goes and the app says what happened.
    static void SignedOut(Account.SignedOutReason reason)
    {
        // The licence is cleared at once, so gated features lock even before the settings page
        // refreshes.
        Services.CurrentLicence = null;
        AccountSettings.Refresh();
        // Being replaced by another computer gets its own wording, because the account works on
        // only one computer at a time. When the other machine isn't named, the text uses a generic
        // phrase.
        if (reason is Account.SignedOutReason.Replaced r)
            Say.Notice("Signed out of Clap on this PC", $"Clap was signed in on {r.By ?? "another computer"} — it works on one computer at a time", 6);
        else
            Say.Notice("Signed out of Clap", "Choose Sign In in Clap’s menu to sign in again", 6);
    }

    /// Opens the sign-in page in the browser.
    public static void SignInInBrowser()
    {
        if (Account is not { } account) { NoService(); return; }
        BrowserLinks.Open(account.BeginSignIn());
        var (title, body, seconds) = Account.SignInNotice;
        Say.Notice(title, body, seconds);
    }

    /// The reaction when an account feature is asked for with no service configured.
    static void NoService()
        => Say.Notice("This build has no Clap service", "Accounts and sharing work in Clap’s releases", 4);

    /// A sign-in handed back (clap://auth?…), or clap://all-access — the All-Access upsell.
    static bool HandleLink(string link)
    {
        if (AuthCallback.FromUrl(link) is { } callback) { _ = SignInHandedBack(callback); return true; }
        var url = SwiftUrl.Parse(link);
        if (url.Scheme?.ToLowerInvariant() == "clap" && url.Host?.ToLowerInvariant() == "all-access")
            AllAccessPromptOverlay.Show(SwiftRawValue.Parse<LicenceFeature>(url.Query("feature")) ?? LicenceFeature.Studio);
        else
            return false;
        return true;
    }

    static async Task SignInHandedBack(AuthCallback callback)
    {
        if (Account is not { } account) return;
        switch (await account.CompleteAsync(callback))
        {
            case Account.SignInResult.SignedIn:
                Log.Info("account", "sign-in finished");
                CloudFeature.Cloud?.RefreshAsync();
                // A trial asked for before the sign-in starts now, when one is on offer.
                if (_trialAfterSignIn is { } place && account.Licence?.TrialDaysOnOffer > 0)
                {
                    _trialAfterSignIn = null;
                    await StartTrialNow(account, place);
                }
                else { _trialAfterSignIn = null; Say.Notice($"Signed in as {account.Email ?? "your Clap account"}", account.PlanSummary(), 4); }
                break;
            case Account.SignInResult.NotExpected:
                // A callback that arrives while a sign-in is already finishing is ignored without
                // showing the flyout, so it can't interrupt that sign-in.
                if (account.IsFinishing) return;
                if (!account.IsSignedIn) Say.Notice("That sign-in link has expired", "Choose Sign In in Clap’s menu", 4);
                break;
            case Account.SignInResult.Failed f:
                Say.Notice("Couldn’t sign in", f.Message!, 6);
                break;
        }
        // Every handled callback except an ignored duplicate ends by showing the flyout, so the
        // reader sees the new state.
        ShowFlyout();
    }

    /// Shows the flyout where the cursor is.
    static void ShowFlyout()
    {
        // Test runs can set this variable to "1" to stop the flyout from popping up.
        if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_FLYOUT") == "1") return;
        System.Drawing.Point cursor = default;
        PInvoke.GetCursorPos(out cursor);
        AppController.Shared.ShowFlyout(new System.Drawing.Point(cursor.X, cursor.Y));
    }

    public static async Task SignOut()
    {
        if (Account is not { } account) return;
        await account.SignOutAsync();
        Say.Notice("Signed out of Clap", null, 3);
    }

    /// The flyout's "Check Plan Again".
    public static async Task CheckPlan()
    {
        if (Account is not { } account) return;
        if (await account.RefreshLicenceAsync() is Account.Refresh.Unavailable)
            Say.Notice("Couldn’t check your plan", "Clap’s service can’t be reached right now; it will try again", 4);
    }

    /// Opens the subscription's management page, or says why it couldn't.
    public static async Task ManageSubscription()
    {
        if (Account is not { } account) return;
        switch (await account.ManageSubscriptionPageAsync())
        {
            case { } page: BrowserLinks.Open(page); break;
            case null:
                var (title, line, seconds) = Account.ManageSubscriptionFailedNotice;
                Say.Notice(title, line, seconds);
                break;
        }
    }

    /// Opens the Connect UI8 page.
    public static void ConnectUI8()
    {
        if (Account is not { } account) return;
        BrowserLinks.Open(account.ConnectUI8Page);
        var (title, body, seconds) = Account.ConnectUI8Notice;
        Say.Notice(title, body, seconds);
    }

    /// Opens the Studio checkout: per account when signed in, the plain checkout page otherwise.
    public static async Task GetStudio(StudioBilling billing)
    {
        // With no service there is no account-specific checkout, so the generic page for that
        // billing period opens instead.
        if (Account is not { } account) { BrowserLinks.Open(Gate.CheckoutPage(billing)); return; }
        BrowserLinks.Open(await account.CheckoutPageAsync(billing));
    }

    public static async Task SeeAllPlans()
    {
        if (Account is not { } account) { BrowserLinks.Open("https://shop.example/pricing"); return; }
        BrowserLinks.Open(await account.PlansPageAsync());
    }

    /// The flyout's Account submenu — built fresh each time: status first, then the
    /// actions that make sense for the state, then Sign Out. Signed out it's the one
    /// sign-in entry.
    public static FlyoutEntry MenuEntry()
    {
        if (Account is not { } account)
            return new FlyoutItem("signIn", "Sign In…", NoService);

        // While a sign-in is finishing, the entry stays visible but disabled, so it can't be
        // started a second time.
        if (!account.IsSignedIn)
            return new FlyoutItem("signIn", account.IsFinishing ? "Signing In…" : "Sign In…",
                SignInInBrowser, Enabled: !account.IsFinishing);

        // Building the menu can trigger a cloud refresh, which is throttled to one per minute.
        RefreshCloudIfStale();
        var children = new List<FlyoutEntry>
        {
            new FlyoutItem("planSummary", account.PlanSummary(), () => { }, Enabled: false),
            new FlyoutItem("thisPC", $"This PC: {account.DeviceName}", () => { }, Enabled: false),
        };
        // Cloud usage is shown if the plan allows the cloud, or if files are still stored after
        // losing it, so those files stay reachable.
        if (CloudFeature.Cloud is { } usageCloud && (Services.Gate.Allows(LicenceFeature.Cloud) || usageCloud.Files.Count > 0))
        {
            children.Add(new FlyoutSeparator());
            children.Add(new FlyoutItem("cloudUsage", $"Cloud: {Clap.Core.Cloud.Usage(usageCloud.Used, usageCloud.Quota)}", () => { }, Enabled: false));
            children.Add(new FlyoutItem("sharedLinks", "Show All Shared Links…", SharedLinksWindow.ShowWindow));
        }
        children.Add(new FlyoutSeparator());
        children.Add(new FlyoutItem("checkPlan", "Check Plan Again", () => _ = CheckPlan()));
        var licence = account.Licence;
        // Studio purchased through Clap and a billed All-Access trial both get a manage entry.
        // Both entries share the same id.
        if (licence is not null && licence.Tier.IsClapPurchase())
            children.Add(new FlyoutItem("manageSubscription", "Manage Subscription…", () => _ = ManageSubscription()));
        // A billed All-Access trial is managed like any paid subscription.
        if (licence is { Tier: LicenceTier.AllAccess, TrialVariant: TrialVariant.Card })
            children.Add(new FlyoutItem("manageSubscription", "Manage or Cancel Trial…", () => _ = ManageSubscription()));
        // A licence that isn't known yet (null) counts as not explicitly unlinked, so the menu
        // shows the UI8 management link.
        if (licence?.Ui8Linked == false)
            children.Add(new FlyoutItem("connectUI8", "Connect UI8 All-Access…", ConnectUI8));
        else
            children.Add(new FlyoutItem("manageUI8", "Manage Account on UI8…", () => BrowserLinks.Open(UI8AccountPage)));
        // The trial entry names the offered length, and is hidden when nothing is offered.
        if (licence?.TrialDaysOnOffer is > 0 and var offered)
            children.Add(new FlyoutItem("startTrial", $"Try Studio Free for {offered} Days…", () => StartTrial("flyout")));
        // Purchase offers appear on Free, and on an All-Access trial that won't renew. A null
        // licence shows neither.
        if (licence?.Tier == LicenceTier.Free || (licence is { Tier: LicenceTier.AllAccess, TrialRenews: false }))
        {
            children.Add(new FlyoutItem("getStudioMonthly", "Get Studio for $8/month…", () => GetStudio(StudioBilling.Monthly)));
            children.Add(new FlyoutItem("getStudioYearly", "Get Studio for $59/year (Save 38%)…", () => GetStudio(StudioBilling.Yearly)));
            children.Add(new FlyoutItem("allPlans", "See All Plans…", () => _ = SeeAllPlans()));
        }
        children.Add(new FlyoutSeparator());
        children.Add(new FlyoutItem("signOut", "Sign Out", () => _ = SignOut()));

        return new FlyoutSubmenu("account",
            $"{account.Email ?? "Clap account"} — {account.PlanName()}", children);
    }

    /// Keeps plan details fresh during a normal session — at most once a minute. Called
    /// when the flyout's Account menu is built.
    static void RefreshCloudIfStale()
    {
        // Signed out, nothing is fetched here. Repeated opens within 60 seconds of the last fetch
        // don't trigger another.
        if (Account?.IsSignedIn != true || (DateTime.UtcNow - _cloudRefreshed).TotalSeconds <= 60) return;
        // The timestamp is set before the refresh is awaited, so a failed refresh also waits a
        // full minute before the next try.
        _cloudRefreshed = DateTime.UtcNow;
        CloudFeature.Cloud?.RefreshAsync();
    }
}
