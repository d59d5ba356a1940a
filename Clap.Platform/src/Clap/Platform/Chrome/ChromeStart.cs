using Clap.Core;

namespace Clap.Platform.Chrome;

/// <summary>
/// Starting a capture from Clap's toolbar while Chrome has focus: press the shortcut the extension exposes for that
/// capture. Pure decisions.
/// </summary>
public static class ChromeStart
{
    // The extension's default shortcuts.
    public const string DefaultPageShortcut = "Ctrl+Shift+0";
    /// <summary>
    /// Alt+Shift+0 starts a video, Ctrl+Shift+0 a scrolling page capture; a learned binding for the
    /// command replaces these.
    /// </summary>
    public const string DefaultVideoShortcut = "Alt+Shift+0";

    /// <summary>What to do when the extension isn't connected.</summary>
    public const string SwitchedOffFix = "Chrome may have switched it off: chrome://extensions → Clap → turn it on";

    /// <summary>
    /// What to say and press for a capture kind. The shortcut is the learned binding (<c>learned</c>, keyed by the
    /// extension's command name), else the default.
    /// </summary>
    public static (string shortcut, string button, string thing) For(CaptureKind kind,
        IReadOnlyDictionary<string, string> learned) =>
        kind == CaptureKind.ScrollingVideo
            ? (learned.GetValueOrDefault("record-video") ?? DefaultVideoShortcut, "Video", "Scroll videos")
            : (learned.GetValueOrDefault("capture-page") ?? DefaultPageShortcut, "Screenshot", "Scrolling captures");

    public static Say NotInChrome(string what) =>
        new($"{what} happen in Google Chrome", "Bring a Chrome window to the front, then use Clap’s toolbar button");

    /// <summary>
    /// A click while a capture is running cancels it.
    /// </summary>
    public static Step Decide(CaptureKind kind, IReadOnlyDictionary<string, string> learned, bool running, bool chromeInFront,
        IEnumerable<KeyCombo> clapShortcuts)
    {
        // Checked before the Chrome test, so a running capture can be cancelled from any window.
        if (running) return new Step.CancelRunning();
        var (shortcut, button, thing) = For(kind, learned);
        // The thing comes from For so the notice names the capture kind the user asked for.
        if (!chromeInFront) return new Step.Tell(NotInChrome(thing));
        // An empty learned binding means the user cleared the shortcut in Chrome; it is not
        // replaced by the default.
        if (shortcut.Length == 0)
            return new Step.Tell(new("Clap’s Chrome extension has no shortcut for this",
                $"Set one at chrome://extensions/shortcuts, or click its toolbar button → {button}", Seconds: 6));
        var key = KeyShortcut.Parse(shortcut);
        // A shortcut string that does not parse cannot be pressed, so the user is told to press it
        // instead.
        if (key is null)
            return new Step.Tell(new($"Start it in Chrome: press {shortcut}",
                $"or click Clap’s toolbar button → {button}", Seconds: 4));
        // The same key code with the same modifiers as one of Clap's own shortcuts
        var asideFor = clapShortcuts.Any(c => c.KeyCode == key.KeyCode && c.Modifiers == key.Flags);
        // StepAside is true when pressing the key would also fire one of Clap's own shortcuts, so
        // the caller can get out of the way first.
        return new Step.Press(key, shortcut, button, asideFor);
    }

    /// <summary>What the toolbar announces after the shortcut was pressed and nothing started; null once it did.</summary>
    public static Say? AfterPress(string before, string now, bool running, string shortcut, string button, bool connected = true) =>
        now != before || running ? null
        : connected ? new("Chrome didn’t start it: press " + shortcut + " in Chrome", $"or click Clap’s toolbar button → {button}", Seconds: 5)
        : new("Clap for Chrome isn’t connected", SwitchedOffFix, Seconds: 6);

    public sealed record Say(string Title, string Detail, double? Seconds = null);

    public abstract record Step
    {
        public sealed record CancelRunning : Step;
        public sealed record Tell(Say Notice) : Step;
        public sealed record Press(KeyShortcut Key, string Shortcut, string Button, bool StepAside) : Step;
    }

    /// <summary>
    /// How long to wait after pressing before judging with AfterPress whether the capture started.
    /// </summary>
    public static readonly TimeSpan NoticeDelay = TimeSpan.FromSeconds(2);
}
