using System.Text.Json.Nodes;
using Clap.App.Flyout;
using Clap.App.SettingsUI;
using Clap.Core;
using Clap.Platform;
using Velopack;

namespace Clap.App.Updates;

/// <summary>
/// Keeps an installed copy up to date with Velopack: looks at the feed the copy was built for
/// shortly after launch and then every <see cref="UpdateCard.CheckEvery"/>, downloads a new
/// version when allowed to, and offers it (the flyout's restart item, the update window, the
/// Settings page's About section). A development copy, or one built with no feed, never updates.
/// </summary>
public static class UpdateService
{
    /// <summary>The stored settings of this feature, beside the app's own.</summary>
    const string ChecksKey = "updatesCheckAutomatically", InstallsKey = "updatesInstallAutomatically",
        LaterForKey = "updateLaterFor", LaterAtKey = "updateLaterAt", LastRunKey = "lastRunVersion";

    static UpdateManager? _manager;
    static UpdateInfo? _available;
    static VelopackAsset? _downloaded;
    static Timer? _timer;
    static bool _checking;

    static bool ChecksAutomatically
    {
        get => JsonRead.Bool(Services.Store.Get(ChecksKey)) ?? true;
        set => Services.Store.Set(ChecksKey, value);
    }

    static bool InstallsAutomatically
    {
        get => JsonRead.Bool(Services.Store.Get(InstallsKey)) ?? true;
        set => Services.Store.Set(InstallsKey, value);
    }

    static string? AvailableVersion => _available?.TargetFullRelease.Version.ToString();
    static string? DownloadedVersion => _downloaded?.Version.ToString();

    public static void Start()
    {
        // A launch running another version than the last one reports the update it came from.
        var current = ClapInfo.ShortVersion;
        if (UpdateCard.InstalledEvent(JsonRead.String(Services.Store.Get(LastRunKey)), current) is { } installed)
            AnalyticsFeature.Capture(installed);
        Services.Store.Set(LastRunKey, current);

        SettingsHooks.Updates = () => (_manager is not null, ChecksAutomatically, AvailableVersion!, InstallsAutomatically, DownloadedVersion!);
        SettingsHooks.CheckForUpdates = CheckNow;
        SettingsHooks.SetChecksAutomatically = on => { ChecksAutomatically = on; Schedule(); };
        SettingsHooks.SetInstallsAutomatically = on => InstallsAutomatically = on;

        // The feed baked into this build (-p:UpdateFeed=… at publish), or null for a build made without one.
        var feed = StoredSignIn.BakedFeed(typeof(UpdateService).Assembly);
        if (feed is null || !Services.IsInstalled)
        {
            Log.Info("updates", feed is null ? "no feed in this build: not updating" : "not an installed copy: not updating");
            return;
        }
        try { _manager = new UpdateManager(feed); }
        catch (Exception e) { Log.Error("updates", "couldn't set up updates", e); return; }
        if (!_manager.IsInstalled) { Log.Info("updates", "Velopack doesn't know this copy: not updating"); _manager = null; return; }

        // A version downloaded in an earlier run waits for a restart: offer it now.
        if (_manager.UpdatePendingRestart is { } pending) Downloaded(pending, announce: false);
        Schedule();
    }

    /// <summary>The timer follows the setting: first look soon after launch, then every few hours.</summary>
    static void Schedule()
    {
        _timer?.Dispose();
        _timer = null;
        if (_manager is null || !ChecksAutomatically) return;
        _timer = new Timer(_ => Ui(() => _ = CheckAsync(asked: false)), null, UpdateCard.FirstCheck, UpdateCard.CheckEvery);
    }

    /// <summary>The Settings button: restart into a downloaded version, offer a found one, or look now.</summary>
    static void CheckNow()
    {
        if (_manager is null) { Say.Notice("This copy of Clap doesn’t update itself"); return; }
        if (_downloaded is not null || _available is not null) Offer();
        else _ = CheckAsync(asked: true);
    }

    static async Task CheckAsync(bool asked)
    {
        if (_manager is null || _checking) return;
        _checking = true;
        try
        {
            var found = await _manager.CheckForUpdatesAsync();
            if (found is null)
            {
                if (asked) Say.Notice("Clap is up to date", "You have Clap " + ClapInfo.ShortVersion);
                return;
            }
            if (found.TargetFullRelease.Version.ToString() == DownloadedVersion) return;
            _available = found;
            Log.Info("updates", "found " + AvailableVersion);
            // Asked for, the window offers it and downloads it with a progress bar; otherwise it
            // downloads in the background when the user lets it.
            if (asked) Offer();
            else if (InstallsAutomatically)
            {
                await _manager.DownloadUpdatesAsync(found, _ => { });
                Downloaded(found.TargetFullRelease, announce: true);
            }
        }
        catch (Exception e)
        {
            Log.Warn("updates", "check failed: " + e.Message);
            if (asked) Say.Notice("Couldn’t check for updates", e.Message);
        }
        finally { _checking = false; }
    }

    /// <summary>A version on disk, waiting for a restart: the flyout offers it, and the card shows.</summary>
    static void Downloaded(VelopackAsset asset, bool announce)
    {
        _downloaded = asset;
        var version = asset.Version.ToString();
        Log.Info("updates", "downloaded " + version);
        AppController.Shared.UpdatesMenu = () => new FlyoutItem("update", UpdateCard.MenuTitle(version), Offer);
        if (announce) AnalyticsFeature.Capture(UpdateCard.DownloadedEvent(version));
        ShowCard();
    }

    /// <summary>The launch-time surface: not while a capture is under way, not within a day of a "later".</summary>
    static void ShowCard()
    {
        if (DownloadedVersion is not { } version) return;
        if (Coordinator.IsBusy)
        {
            _ = Task.Delay(UpdateCard.BusyRetry).ContinueWith(_ => Ui(ShowCard), TaskScheduler.Default);
            return;
        }
        var laterAt = JsonRead.Number(Services.Store.Get(LaterAtKey)) is { } seconds ? DateTime.UnixEpoch.AddSeconds(seconds) : (DateTime?)null;
        if (!UpdateCard.ShouldShow(version, false, JsonRead.String(Services.Store.Get(LaterForKey)), laterAt, DateTime.UtcNow)) return;
        Say.Notice(UpdateCard.Title(version), UpdateCard.Message, 5);
        Offer();
    }

    /// <summary>
    /// The update window. Being shown counts as the "later" for its version until the user
    /// installs, so closing it keeps it away for a day.
    /// </summary>
    static void Offer()
    {
        if (_manager is null || (DownloadedVersion ?? AvailableVersion) is not { } version) return;
        Services.Store.Set(LaterForKey, version);
        Services.Store.Set(LaterAtKey, (DateTime.UtcNow - DateTime.UnixEpoch).TotalSeconds);
        UpdateWindow.Show(version, ClapInfo.ShortVersion, InstallAsync);
    }

    /// <summary>Downloads what isn't on disk yet (reporting 0–100), then restarts into it.</summary>
    static async Task InstallAsync(Action<int> progress)
    {
        var manager = _manager!;
        if (_downloaded is null)
        {
            var available = _available ?? throw new InvalidOperationException("no update to install");
            await manager.DownloadUpdatesAsync(available, progress);
            _downloaded = available.TargetFullRelease;
        }
        progress(100);
        AnalyticsFeature.Capture(UpdateCard.PromptEvent(restart: true));
        await AnalyticsFeature.Flush();
        Services.Store.Set(LaterForKey, null);
        Services.Store.Set(LaterAtKey, null);
        Services.Store.Save();
        Log.Info("updates", "restarting into " + DownloadedVersion);
        manager.ApplyUpdatesAndRestart(_downloaded, []);
    }

    static void Ui(Action a) => AppController.Shared.UI.TryEnqueue(() => a());
}
