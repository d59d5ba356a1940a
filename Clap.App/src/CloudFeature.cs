using Microsoft.UI.Dispatching;
using Clap.Core;
using Clap.Overlay.Cards;
using L = Clap.Core.CloudFeedback.Feedback;

namespace Clap.App;

/// <summary>
/// Sharing into the account: the client is created when an account is supplied and
/// refreshed when it's signed in, and every consumer reads the live client.
/// </summary>
public static class CloudFeature
{
    public static Cloud? Cloud { get; private set; }

    /// <summary>The most recent outcome.</summary>
    public static Cloud.Outcome? LastOutcome { get; private set; }

    public static void Start(Account account)
    {
        // The gate is asked per call through the lambda, so licence changes apply without
        // recreating the client.
        Cloud = new Cloud(account, Services.Settings, f => Services.Gate.Allows(f))
        {
            Log = m => Clap.Platform.Log.Info("cloud", m),
            Track = (name, properties) => AnalyticsFeature.Capture(name, properties),
            MakeThumbnail = Thumbnails.MakeAsync,
            ThumbFolder = Path.Combine(Clap.Platform.AppPaths.Thumbnails, "Links"),
            OnChange = () => AppController.Shared.UI.TryEnqueue(() =>
            {
                SharedLinksWindow.Refresh();
                AccountSettings.Refresh();
            }),
        };
        // Only a signed-in account triggers a refresh; the task is not awaited, so Start returns
        // before it finishes.
        if (account?.IsSignedIn == true) Cloud.RefreshAsync();
        WireCards();
    }

    static void WireCards()
    {
        // Only a Shared outcome counts as success for the card; every other outcome, including a
        // missing client, returns false.
        CardStack.ShareFile = async (card, auto, progress) =>
            await ShareAsync(card.Item.File, OnUI(progress), auto: auto) is Cloud.Outcome.Shared;
        CardStack.HasLink = HasLink;
        CardStack.AutoShare = ShouldAutoShare;
    }

    /// <summary>The cloud fires its progress from a network thread; the cards set
    /// XAML properties, which are dispatcher-thread-only.</summary>
    static Action<double> OnUI(Action<double> progress) => p =>
    {
        var ui = AppController.Shared.UI;
        // Already on the dispatcher thread, the progress runs inline so the card updates without a
        // queued hop.
        if (ui.HasThreadAccess) progress(p);
        else ui.TryEnqueue(() => progress(p));
    };

    /// <summary>
    /// Answers false until a client exists.
    /// </summary>
    public static bool HasLink(string file) => Cloud?.Link(file) is not null;

    /// <summary>The share-every-capture toggle and All Access, both asked live at the
    /// moment of sharing.</summary>
    public static bool ShouldAutoShare() =>
        AutoShare.ShouldShare(
            Services.Settings.ShareEveryCapture,
            Services.Gate.Allows(LicenceFeature.Studio));

    public static AutoShare AutoShare { get; } = new()
    {
        Notice = (title, detail, seconds) => Say.Notice(title, detail, seconds),
    };

    /// <summary>
    /// Shares a file and tells the user the outcome. <paramref name="auto"/> marks a
    /// share that a capture, not a click, started: its result feeds
    /// <see cref="AutoShare"/>, which may pause sharing instead of showing it.
    /// </summary>
    public static async Task<Cloud.Outcome> ShareAsync(
        string file, Action<double>? progress = null, bool auto = false)
    {
        // Without a client (Start not yet called), sharing reports a failure rather than throwing.
        if (Cloud is not { } cloud) return new Cloud.Outcome.Failed();
        Clap.Platform.Log.Info("cloud", $"sharing a {Cloud.ContentType(file) ?? "file"}" + (auto ? " (1-click)" : ""));
        var outcome = await cloud.ShareAsync(file, progress);
        // Recorded before the outcome is shown, so it holds the result even of a paused auto
        // share.
        LastOutcome = outcome;
        Clap.Platform.Log.Info("cloud", $"share: {outcome.GetType().Name}");
        // An auto share whose outcome AutoShare chooses to pause on is not shown; a clicked share
        // is always shown.
        if (!auto || !AutoShare.Pause(outcome)) Show(outcome);
        return outcome;
    }

    /// <summary>The single place every outcome is told to the user.</summary>
    public static void Show(Cloud.Outcome outcome)
    {
        var account = AccountFeature.Account?.Licence;
        switch (CloudFeedback.For(
            outcome, account?.Plan == LicencePlan.AllAccess,
            Services.Gate.Allows(LicenceFeature.CloudVideo)))
        {
            case L.Copied p:
                // Stamped synchronously: the card's Link button reads it the instant
                // the share returns.
                CopyLink(p.Url);
                Say.Notice(p.Title, p.Detail, p.Seconds);
                break;
            // A failure is never a copy.
            case L.Notice p:
                Say.Notice(p.Title, p.Detail, p.Seconds);
                break;
            case L.Prompt p:
                AnalyticsFeature.Capture("upgrade shown", new Dictionary<string, object?> { ["feature"] = SwiftRawValue.Of(p.Feature), ["moment"] = "cloudLimit" });
                AllAccessPromptOverlay.Show(p.Content, p.Feature);
                break;
            case L.Locked p: AllAccessPromptOverlay.Show(p.Feature); break;
        }
    }

    public static string? LastCopied { get; private set; }

    static void CopyLink(string url)
    {
        LastCopied = url;
        // Tests set this to leave the clipboard untouched.
        if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_CLIPBOARD") == "1") return;
        // The clipboard write is queued to the UI thread, so it may land after LastCopied is
        // already set.
        AppController.Shared.UI.TryEnqueue(() => Clap.Platform.ClipboardService.SetText(url));
    }

    /// <summary>Signing out: whatever this process last heard about a link belongs to
    /// the signed-out account.</summary>
    internal static void ForgetLast()
    {
        // Both are cleared together so no link from the previous account survives sign-out.
        LastOutcome = null;
        LastCopied = null;
    }
}
