/*
 * Builds the contents of each settings pane as rows on a SettingsForm, picked by pane and filled
 * from the shared Settings, Shortcuts, Gate and a per-build SettingsContext snapshot. Each
 * control's callback either writes straight into Settings or calls a SettingsActions member.
 * Callbacks whose change alters other rows also call the supplied reload delegate, so the caller
 * can rebuild the pane from fresh state. The one piece of state kept between builds is a
 * refused-shortcut message: the shortcut callback stores it, and the next Shortcuts build shows it
 * and clears it. Static helpers format preset summaries and byte sizes for display.
 */
using System.Globalization;

namespace Clap.Core;

/// <summary>
/// One instance serves every pane; the constructor parameters are captured and shared by all
/// builds, so a control changed on one pane affects what the others show next time.
/// </summary>
public sealed class SettingsTabs(Settings settings, Shortcuts shortcuts, Gate gate, SettingsActions actions) {

    public const string ChromeStorePage =
        "https://chromewebstore.google.com/detail/pfmhdjmfmianiicjhfiidgbdhbigklem";

    /// <summary>
    /// Set only by a shortcut control's callback when Shortcuts.Set refuses a combo, and cleared at
    /// the start of the next Shortcuts build, so the message shows on exactly one rebuild.
    /// </summary>
    private (CaptureKind Kind, string Message)? shortcutProblem;

    public Settings Settings => settings;

    public Shortcuts Shortcuts => shortcuts;

    public Gate Gate => gate;

    public SettingsActions Actions { get; } = actions;

    /// <summary>
    /// Dispatches on the pane. Any value not matched, including an undefined one, falls through to
    /// About, so every call returns a filled form. Presets and Account take no reload because none
    /// of their controls need one.
    /// </summary>
    public SettingsForm Form(SettingsPane pane, SettingsContext c, Action reload) {
        var f = new SettingsForm();
        switch (pane) {
            case SettingsPane.General: General(f, c, reload); break;
            case SettingsPane.Shortcuts: ShortcutsTab(f, c, reload); break;
            case SettingsPane.Recording: Recording(f, c, reload); break;
            case SettingsPane.Presets: Presets(f, c); break;
            case SettingsPane.Sharing: Sharing(f, c, reload); break;
            case SettingsPane.Account: AccountTab(f, c); break;
            default: About(f, c, reload); break;
        }

        return f;
    }

    /// <summary>
    /// Maps typed options to index-based choice options, marking those in disabled as not
    /// selectable. A selected value missing from options gives IndexOf -1, clamped to 0, so the
    /// first option shows as selected. The index callback ignores out-of-range indexes before
    /// looking up the typed value.
    /// </summary>
    private static SettingsControl.Choice Choice<T>(string id, IReadOnlyList<(string Title, T Value)> options,
            T selected, Action<T> changed, IReadOnlyCollection<T>? disabled = null, bool enabled = true) =>
        new(id, options.Select(o => new ChoiceOption(o.Title, disabled is null || !disabled.Contains(o.Value))).ToArray(),
            Math.Max(options.Select(o => o.Value).ToList().IndexOf(selected), 0), i => {
                if (i >= 0 && i < options.Count) changed(options[i].Value);
            }, enabled);

    /// <summary>
    /// Lists every case in the order SwiftRawValue.AllCases gives it, each paired with the title
    /// from label, so an enum's choices follow that order.
    /// </summary>
    private static IReadOnlyList<(string Title, T Value)> Cases<T>(Func<T, string> label) where T : struct, Enum =>
        SwiftRawValue.AllCases<T>().Select(v => (label(v), v)).ToArray();

    // ---------------- General ----------------

    private void General(SettingsForm f, SettingsContext c, Action reload) {
        // NeedsApproval still shows the toggle as on, because the item is registered and only
        // blocked by Windows; the toggle is disabled only when the state is Unavailable. Changing
        // it reloads so the notes and the extra row below follow the new state.
        var openAtLogin = new SettingsRow("general.openAtLogin", "Open Clap at login", null,
            new SettingsControl.Toggle("general.openAtLogin",
                On: c.LoginItem is LoginItemState.On or LoginItemState.NeedsApproval,
                Changed: on => { Actions.SetOpenAtLogin(on); reload(); },
                Enabled: c.LoginItem != LoginItemState.Unavailable));
        // SettingsRow is a record, so the note is attached through a with-copy rather than a
        // mutation. At most one of the two notes applies because the states are exclusive.
        if (c.LoginItem == LoginItemState.NeedsApproval)
            openAtLogin = openAtLogin with { Note = "Windows has it turned off: turn Clap on in Settings › Apps › Startup." };
        if (c.LoginItem == LoginItemState.Unavailable)
            openAtLogin = openAtLogin with { Note = "Only an installed Clap opens at login." };

        // The spread adds the Startup apps row only in the NeedsApproval state; in every other
        // state the spread list is empty and the group holds just the toggle.
        f.Group([openAtLogin, .. c.LoginItem == LoginItemState.NeedsApproval
            ? new List<SettingsRow> {
                new("general.startupApps", "Startup apps", null,
                    new SettingsControl.Button("general.startupApps", "Open Windows Settings…", () => Actions.Open("ms-settings:startupapps"))),
            }
            : []]);

        f.Header("While you select");
        f.Group([new("general.windowShadow", "Window shadow", WindowShadowNote,
            new SettingsControl.Toggle("general.windowShadow", settings.WindowShadow, on => settings.WindowShadow = on))]);

        f.Header("After a capture");
        f.Group([
            new("general.sound", "Play a sound", null,
                new SettingsControl.Toggle("general.sound", settings.PlaySound, on => {
                    settings.PlaySound = on;
                    if (on) Actions.PlaySound();
                })),
            new("general.flash", "Flash the screen", null,
                new SettingsControl.Toggle("general.flash", settings.FlashScreen, on => {
                    settings.FlashScreen = on;
                    Actions.Flash();
                })),
        ]);

        f.Header("Other apps");
        f.Group([new("general.commands", "Start menu commands",
            "Every capture as a command in Start, PowerToys Run or your launcher.",
            new SettingsControl.Button("general.commands", "Set Up…", () => Actions.SetUpCommands()))]);

        f.Header("Files");
        f.Group([
            new("general.folder", "Captures are saved in", c.CapturesFolder,
                new SettingsControl.Button("general.folder", "Show in Explorer", () => Actions.ShowCapturesFolder())),
            new("general.keepEditable", "Keep recordings editable",
                "After that, its clicks and pointer path go; the video stays.",
                Choice("general.keepEditable", Cases<ProjectRetention>(r => r.Label()), settings.ProjectRetention,
                    r => settings.ProjectRetention = r)),
        ]);

        f.Header("Privacy");
        f.Group([new("general.usageData", "Share anonymous usage data",
            "Which features are used, and how often — never what you capture.",
            new SettingsControl.Toggle("general.usageData", settings.SharesUsageData, on => {
                settings.SharesUsageData = on;
                if (!on) Actions.OptedOut();
            }))]);
    }

    // ---------------- Shortcuts ----------------

    public static readonly IReadOnlyList<(string Group, IReadOnlyList<CaptureKind> Kinds)> ShortcutList = [
        ("Recent captures & Scratch Pad", [CaptureKind.RecentCaptures, CaptureKind.ScratchPad]),
        ("Screenshots", CaptureKindTitles.MenuOrder.Take(5).ToArray()),
        ("Screen recordings", CaptureKindTitles.MenuOrder.TakeLast(4).ToArray()),
    ];

    /// <summary>
    /// Builds one header and group per ShortcutList entry. Recent captures and Scratch Pad form the
    /// first group; the first five and last four entries of CaptureKindTitles.MenuOrder form the
    /// other two. The pane ends with the Chrome section, whose rows depend on whether Chrome is
    /// installed.
    /// </summary>
    private void ShortcutsTab(SettingsForm f, SettingsContext c, Action reload) {
        // A refused shortcut, told once under its row.
        var problem = shortcutProblem;
        // Clearing before the rows are built means a refusal made during this build's callbacks is
        // not lost: the callback sets the field again and calls reload, and the next build reads
        // it.
        shortcutProblem = null;
        foreach (var (group, kinds) in ShortcutList) {
            f.Header(group);
            f.Group(kinds.Select(kind => {
                var link = "shortcuts." + CaptureKindLinkNames.LinkName(kind);
                var taken = c.TakenHotKeys.Contains(kind);
                // A null combo clears the shortcut. A refusal is kept for display only when a
                // combo was actually pressed, so clearing never produces a message or a reload.
                var button = new SettingsControl.Shortcut(link, kind, shortcuts.Combo(kind), taken, combo => {
                    var refusal = shortcuts.Set(kind, combo);
                    if (refusal is not null && combo is { } pressed) {
                        shortcutProblem = (kind, $"{pressed.Display}: {refusal.Message}");
                        reload();
                    }
                });
                // A pending refusal for this kind takes priority over the taken-by-another-app
                // note. Other rows fall back to TakenNote, or to no note when their combo is free.
                var note = problem is { } p && p.Kind == kind ? p.Message
                    : taken ? TakenNote : null;
                return new SettingsRow(link, kind.Title(), note, button);
            }).ToArray<SettingsRow>());
        }

        // Restore Defaults is disabled while the shortcuts already match the defaults. Its
        // callback does not call reload.
        f.Aside(ShortcutsHint, new SettingsControl.Button("shortcuts.restore", "Restore Defaults",
            shortcuts.RestoreDefaults, Enabled: !shortcuts.AreDefaults));

        f.Header("In Chrome");
        // Without Chrome the section offers only the extension store page and returns early. The
        // combo rows below need the extension's shortcuts from the context.
        if (!c.ChromeInstalled) {
            f.Group([new("shortcuts.chrome", "Clap for Chrome",
                "Captures a whole scrolling page, as one tall screenshot or a video.",
                new SettingsControl.Button("shortcuts.chrome", "Add to Chrome…", () => Actions.Open(ChromeStorePage)))]);
            return;
        }

        // If Chrome's page shortcut has the same display text as one of the app's own combos,
        // pageKind is that capture kind. For example, a page combo matching the Scrolling Area
        // combo's display makes pageKind ScrollingArea.
        var page = c.ChromeShortcuts.GetValueOrDefault("capture-page");
        var pageKind = page is null ? null
            : shortcuts.All.Where(kv => kv.Value.Display == page).Select(kv => (CaptureKind?)kv.Key).FirstOrDefault();
        var video = c.ChromeShortcuts.GetValueOrDefault("record-video");
        // The video row carries a note only when the page combo clashes. The note names the combo
        // for Capture Scrolling Area, or its title when that kind has no combo, and says which
        // capture kind owns the page combo.
        SettingsRow recording = new("shortcuts.chromeVideo", "Record Scrolling Video",
            pageKind is { } kind ? $"In Chrome, {shortcuts.Combo(CaptureKind.ScrollingArea)?.Display ?? "Capture Scrolling Area"} captures the page ({page} is Clap’s {kind.Title()})" : null,
            new SettingsControl.Keys("shortcuts.chromeVideo", video ?? "Not set", video is null));
        // When the page combo clashes, its own row is left out and only the video row shows.
        // Otherwise both Chrome combos are listed, each reading "Not set" when Chrome reports
        // none.
        f.Group(pageKind is not null
            ? [
                recording,
              ]
            : [
                new("shortcuts.chromePage", "Capture Scrolling Page", "Chrome keeps these: chrome://extensions/shortcuts",
                    new SettingsControl.Keys("shortcuts.chromePage", page ?? "Not set", page is null)),
                recording,
              ]);
    }

    // ---------------- Recording ----------------

    private void Recording(SettingsForm f, SettingsContext c, Action reload) {
        // Without the recording licence, an upsell row comes first, but the recording settings
        // below are still built and editable.
        if (!gate.Allows(LicenceFeature.Recording)) {
            var a = c.Account;
            // A null account or a TrialDays of zero or less gives trial 0, which picks the buy
            // buttons instead of the trial button. The a! below is reached only when trial > 0,
            // which needs a non-null account.
            var trial = a is { TrialDays: > 0 } ? a.TrialDays : 0;
            f.Group([new("recording.studio", "Screen recording comes with Clap Studio",
                trial > 0
                    ? a!.TrialVariant == TrialVariant.Card
                        ? $"Try it free for {trial} days, then $59/year. Cancel anytime. Screenshots and the screenshot editor stay free."
                        : $"Try it free for {trial} days, no card needed. Screenshots and the screenshot editor stay free."
                    : $"Yearly saves 38%. Screenshots and the screenshot editor stay free.",
                trial > 0
                    ? new SettingsControl.Button("recording.studio", "Try Free…", () => Actions.StartTrial())
                    : BuyStudio("recording.studio"))]);
        }

        f.Header("Screen recordings");
        var rows = new List<SettingsRow>();
        rows.Add(new("recording.quality", "Quality", null,
            Choice("recording.quality", Cases<VideoQuality>(q => q.Label()), settings.VideoQuality, q => settings.VideoQuality = q)));
        // On a display that can't show 120 fps, the 120 option is passed in the disabled set, so
        // it shows but can't be picked. A stored Fps120 stays selected in the list until changed.
        rows.Add(new("recording.frameRate", "Frame rate",
            c.Can120 ? "120 fps makes slow motion smooth; 4K recordings stay at 60." : "120 fps needs a display that shows 120 frames a second (120 Hz).",
            Choice("recording.frameRate", [("60 fps", RecordingFrameRate.Fps60), ("120 fps", RecordingFrameRate.Fps120)],
                settings.RecordingFrameRate, r => settings.RecordingFrameRate = r,
                c.Can120 ? [] : [RecordingFrameRate.Fps120])));
        // Changing the source reloads because both the note on this row and whether the microphone
        // rows appear depend on the source.
        rows.Add(new("recording.sound", "Sound",
            settings.AudioSource == AudioSource.Both ? "Each has its own level in the editor." : null,
            Choice("recording.sound", Cases<AudioSource>(a => a.Label()), settings.AudioSource, a => {
                settings.AudioSource = a;
                reload();
            })));
        // May add nothing. The camera and limit rows that follow are always added.
        rows.AddRange(MicrophoneRows(c));
        rows.Add(CameraRow(c, reload));
        rows.Add(new("recording.limit", "Stop recording after", "An hour fills about 4.5 GB at 1080p, about 13.5 GB at 4K.",
            Choice("recording.limit", Cases<RecordingLimit>(l => l.Label()), settings.RecordingLimit, l => settings.RecordingLimit = l)));
        f.Group(rows);

        f.Header("Scrolling videos");
        f.Group([new("recording.scrollSpeed", "Scroll speed", null,
            Choice("recording.scrollSpeed", Cases<ScrollVideoSpeed>(s => s.Label()), settings.ScrollVideoSpeed, s => settings.ScrollVideoSpeed = s))]);
    }

    private IEnumerable<SettingsRow> MicrophoneRows(SettingsContext c) {
        // Yields no row when the source doesn't record the microphone or no microphone is present.
        if (!settings.AudioSource.RecordsMicrophone() || c.Microphones.Count == 0) yield break;
        // A remembered microphone that went away shows as the default, without forgetting the choice.
        var id = c.Microphones.Any(m => m.Id == settings.MicrophoneDevice) ? settings.MicrophoneDevice : "";
        // The empty string stands for System Default both in the list and in the stored setting,
        // so picking it writes "" to MicrophoneDevice.
        yield return new SettingsRow("recording.microphone", "Microphone", null,
            Choice("recording.microphone", [("System Default", ""), .. c.Microphones.Select(m => (m.Name, m.Id))],
                id, id => settings.MicrophoneDevice = id));
    }

    private SettingsRow CameraRow(SettingsContext c, Action reload) {
        // With the camera on, the stored device wins if it is still connected; otherwise
        // c.ChosenCamera is used, then CameraOff. A ChosenCamera id not in the list matches no
        // option, so Choice shows the first option, Off.
        var selected = settings.RecordsCamera
            ? c.Cameras.FirstOrDefault(d => d.Id == settings.CameraDevice)?.Id ?? c.ChosenCamera ?? CameraOff
            : CameraOff;
        return new SettingsRow("recording.camera", "Camera",
            c.Cameras.Count == 0 ? "No camera found." : CameraNote,
            Choice("recording.camera", [("Off", CameraOff), .. c.Cameras.Select(d => (d.Name, d.Id))], selected,
                id => {
                    // Off only turns recording off and doesn't reload. Picking a device stores it
                    // first, so SetRecordsCamera(true) sees it, then reloads from the callback.
                    if (id == CameraOff) { Actions.SetRecordsCamera(false, _ => { }); return; }
                    settings.CameraDevice = id;
                    Actions.SetRecordsCamera(true, _ => reload());
                }, enabled: c.Cameras.Count > 0));
    }

    // ---------------- Presets ----------------

    private void Presets(SettingsForm f, SettingsContext c) {
        f.Header("New captures");
        // The null id is the Last Look Used option, listed first. The presets follow in context
        // order, so a DefaultPreset id not among them shows as Last Look Used.
        f.Group([new("presets.default", "Open in the editors with",
            "The look new screenshots and recordings start with.",
            Choice("presets.default",
                new List<(string, Guid?)> { ("Last Look Used", null) }.Concat(c.Presets.Select(p => (p.Name, (Guid?)p.Id))).ToArray(),
                c.DefaultPreset, id => settings.DefaultPreset = id))]);

        f.Header("Your presets");
        if (c.Presets.Count == 0) {
            f.Group([new("presets.none", "No presets yet",
                "Save a look in either editor: Frame › Presets › Save as Preset…")]);
            return;
        }

        // Row and button ids use the preset's position in the list, not its id, so they shift when
        // an earlier preset is deleted. The rename and delete callbacks capture the preset itself.
        f.Group(c.Presets.Select((p, i) => new SettingsRow($"presets.{i}", p.Name, PresetSummary(p),
            new SettingsControl.Several($"presets.{i}.actions", [
                new SettingsControl.Button($"presets.{i}.rename", "Rename…", () => Actions.RenamePreset(p)),
                new SettingsControl.Button($"presets.{i}.delete", "Delete…", () => Actions.DeletePreset(p), Destructive: true),
            ])))
            .ToArray<SettingsRow>());
        f.Note("A preset keeps the frame: background, padding, corners, shadow and showcase (Clap Studio). Saved from a video, its pointer, motion blur and shape too.");
    }

    /// <summary>
    /// Any showcase value not listed, including undefined ones, is labelled Android Phone.
    /// </summary>
    public static string ShowcaseLabel(FrameSettings.ShowcaseKind s) => s switch {
        FrameSettings.ShowcaseKind.None => "None",
        FrameSettings.ShowcaseKind.Window => "Window",
        FrameSettings.ShowcaseKind.Browser => "Browser",
        FrameSettings.ShowcaseKind.Macbook => "MacBook",
        FrameSettings.ShowcaseKind.Imac => "iMac",
        FrameSettings.ShowcaseKind.Ipad => "iPad",
        FrameSettings.ShowcaseKind.Iphone => "iPhone",
        _ => "Android Phone",
    };

    /// <summary>
    /// The frame is described in full, with its padding. The pointer, motion blur and shape note is
    /// added only when the preset was saved with video settings.
    /// </summary>
    public static string PresetSummary(LookPreset p) {
        var parts = Describe(p.Frame, brief: false);
        if (p.Video is not null) parts += " · Pointer, motion blur, shape";
        return parts;
    }

    /// <summary>
    /// A disabled frame is "No Frame" whatever brief says. Otherwise the parts are showcase,
    /// background and, unless brief, padding. For example, Browser, background 3 and padding 64.7
    /// give "Browser · Ocean · Padding 64", because the int cast truncates.
    /// </summary>
    public static string Describe(FrameSettings f, bool brief) {
        if (!f.Enabled) return "No Frame";
        var parts = new List<string>();
        if (f.Showcase != FrameSettings.ShowcaseKind.None) parts.Add(ShowcaseLabel(f.Showcase));
        // 0 to 9 index BackgroundNames, -1 and -2 are the custom colour and user image, and 100 to
        // 104 become Image 1 to Image 5 (102 gives "Image 3"). Any other value adds no background
        // part.
        if (f.Background >= 0 && f.Background < BackgroundNames.Count) parts.Add(BackgroundNames[f.Background]);
        else if (f.Background == -1) parts.Add("Custom Colour");
        else if (f.Background == -2) parts.Add("Your Image");
        else if (f.Background is >= 100 and < 105) parts.Add($"Image {f.Background - 100 + 1}");
        if (!brief) parts.Add($"Padding {(int)f.Padding}");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Indexed by FrameSettings.Background values from 0 up, so the order matters.
    /// </summary>
    public static readonly IReadOnlyList<string> BackgroundNames =
        ["Sunset", "Candy", "Violet", "Ocean", "Mint", "Graphite", "White", "Light grey", "Dark grey", "Black"];

    // ---------------- Sharing ----------------

    private void Sharing(SettingsForm f, SettingsContext c, Action reload) {
        var account = c.Account;
        // The sign-in button is disabled while sign-in is finishing. It is also disabled when the
        // account is null, because the pattern needs a non-null account with Finishing false.
        if (account is null || !account.SignedIn) {
            f.Group([new("sharing.signIn", "Share captures as links",
                "Sign in: images free (100 MB); videos and up to 1 TB with Studio.",
                new SettingsControl.Button("sharing.signIn", c.Account?.Finishing == true ? "Signing In…" : "Sign In…",
                    () => Actions.SignIn(), Enabled: c.Account is { Finishing: false }))]);
            return;
        }

        f.Header("Cloud");
        // The fill fraction divides by at least 1, so a zero quota gives used/1 rather than a
        // division by zero. Links uses the singular wording only for exactly 1.
        f.Group([
            new("sharing.used", "Space used", null,
                new SettingsControl.Meter("sharing.used",
                    (double)c.CloudUsed / Math.Max(c.CloudQuota, 1), Usage(c.CloudUsed, c.CloudQuota))),
            new("sharing.links", "Shared links",
                c.Links == 1 ? "1 link: its views, password and end date." : $"{c.Links} links: their views, passwords and end dates.",
                new SettingsControl.Button("sharing.links", "Show All…", () => Actions.ShowSharedLinks?.Invoke(), Enabled: Actions.ShowSharedLinks is not null)),
        ]);
        // The free-tier note shows only when the account is not paid.
        if (!account.Paid)
            f.Note("Free: images up to 25 MB, 50 a day, with “Shared with Clap” on the page. Studio: videos too, up to 1 TB, no badge.");

        // The header's locked flag and the toggle's shown state both use gate.Allows, so the
        // toggle reads as off without Studio even when ShareEveryCapture is stored as true.
        f.Header("Clap Studio", locked: !gate.Allows(LicenceFeature.Studio));
        f.Group([
            new("sharing.everyCapture", "Copy a link after every capture",
                "Each capture is shared as it’s taken, and its link goes on the clipboard.",
                new SettingsControl.Toggle("sharing.everyCapture", settings.ShareEveryCapture && gate.Allows(LicenceFeature.Studio),
                    on => {
                        // When switching on is refused, the setting is left unchanged and the pane
                        // reloads so the toggle goes back to off. Accepted changes store the
                        // setting before resetting auto-share. Only switching on shows a notice,
                        // for 3 seconds.
                        if (on && !gate.Check(LicenceFeature.Studio)) { reload(); return; }
                        settings.ShareEveryCapture = on;
                        Actions.ResetAutoShare();
                        if (on) Actions.Notice("Every capture gets a link", "It’s on the clipboard a moment after the capture", 3);
                    })),
            new("sharing.branding", "Share page branding", "Your name, website, color and logo on your share pages.",
                new SettingsControl.Button("sharing.branding", "Edit…", () => Actions.EditBranding?.Invoke(), Enabled: Actions.EditBranding is not null)),
        ]);
    }

    /// <summary>
    /// Formats both values with the same culture, such as "1.5 MB of 1 TB".
    /// </summary>
    public static string Usage(long used, long quota, CultureInfo? culture = null) => $"{Size(used, culture)} of {Size(quota, culture)}";

    /// <summary>
    /// Below 1024 in magnitude the count is shown in bytes, with "1 byte" as the only singular.
    /// Larger values are divided by 1024 until under 1024 or at EB. KB shows no decimals, MB one
    /// and larger units two, rounded half to even, with trailing zeros dropped. For example, 1536
    /// becomes 1.5 KB and rounds to "2 KB"; 5,000,000 becomes 4.77 MB, shown as "4.8 MB"; and
    /// 1,073,741,824 is "1 GB".
    /// </summary>
    public static string Size(long bytes, CultureInfo? culture = null) {
        culture ??= CultureInfo.CurrentCulture;
        if (Math.Abs(bytes) < 1024) return bytes == 1 ? "1 byte" : bytes.ToString(culture) + " bytes";
        string[] units = ["KB", "MB", "GB", "TB", "PB", "EB"];
        var size = (double)bytes;
        var unit = -1;
        // unit starts at -1 so the first division lands on KB at index 0. The cap stops at EB, so
        // sizes above 1024 EB keep EB with a larger number.
        while (Math.Abs(size) >= 1024 && unit < units.Length - 1) { size /= 1024; unit++; }
        var decimals = unit < 1 ? 0 : unit == 1 ? 1 : 2;
        var rounded = Math.Round(size, decimals, MidpointRounding.ToEven);
        return rounded.ToString("0." + new string('#', decimals), culture) + " " + units[unit];
    }

    // ---------------- Account ----------------

    private void AccountTab(SettingsForm f, SettingsContext c) {
        var account = c.Account;
        // A null account means the build has no accounts at all, which is different from a
        // signed-out account.
        if (account is null) {
            f.Group([new("account.none", "Accounts aren’t part of this build",
                "Development builds have no account: everything is unlocked.")]);
            return;
        }

        // The trial offer is added to the text only when TrialDays is positive. While sign-in is
        // finishing, the button is relabelled and disabled.
        if (!account.SignedIn) {
            f.Group([new("account.signIn", "Sign in to Clap",
                "With your email, or with QUAVITIX (All-Access members: Studio is included). Share captures as links." +
                    (account.TrialDays > 0 ? $" Try Studio free for {account.TrialDays} days." : ""),
                new SettingsControl.Button("account.signIn", account.Finishing ? "Signing In…" : "Sign In…",
                    () => Actions.SignIn(), Enabled: !account.Finishing))]);
            return;
        }

        // The avatar initial is the email's first character upper-cased invariantly, or "?" when
        // the email is null or empty. The title falls back to a generic label in the same case.
        f.Group([
            new("account.email", account.Email ?? "Clap account", account.PlanSummary,
                null,
                new SettingsIcon.Initial(account.Email is { Length: > 0 } email
                    ? email[..1].ToUpperInvariant() : "?"),
                true),
            new("account.device", "This PC", "One computer at a time: signing in on another signs this one out.",
                new SettingsControl.Value("account.device", account.Device)),
        ]);

        List<SettingsRow> plan = [new("account.plan", "Your plan", "Clap checks it every hour.",
            new SettingsControl.Button("account.plan", "Check Again", () => _ = CheckPlanAsync()))];
        // The plan group is assembled in order: check, billing for direct purchases, the
        // linked-account row, an optional trial offer, then one of the paid or unpaid rows.
        if (account.Tier.IsClapPurchase())
            plan.Add(new SettingsRow("account.billing", "Subscription and billing",
                "Cancel, change your card, or see invoices.",
                new SettingsControl.Button("account.billing", "Manage…", () => Actions.ManageSubscription())));
        plan.Add(account.Ui8Linked
            ? new SettingsRow("account.quavitix", "Your QUAVITIX account", null,
                new SettingsControl.Button("account.quavitix", "Manage on QUAVITIX…", () => Actions.Open("https://store.example/account")))
            : new SettingsRow("account.quavitix", "QUAVITIX All-Access", "Already a member? Connect your QUAVITIX account: Studio comes with your pass.",
                new SettingsControl.Button("account.quavitix", "Connect QUAVITIX…", () => Actions.ConnectUI8())));

        // The trial offer needs both the Trial tier and days left, so an expired trial doesn't
        // offer it again.
        if (account.Tier == LicenceTier.Trial && account.TrialDays > 0)
            plan.Add(new SettingsRow("account.trial", "Try Clap Studio free",
                account.TrialVariant == TrialVariant.Card
                    ? $"{account.TrialDays} days of recording, video editing, scrolling capture and Copy Text, then $59/year. Cancel anytime."
                    : $"{account.TrialDays} days of recording, video editing, scrolling capture and Copy Text. No card needed.",
                new SettingsControl.Button("account.trial", "Start Free Trial", () => Actions.StartTrial())));

        // Exactly one of these branches adds a row. Unpaid gets the buy buttons. A paid
        // Card-variant trial gets the renew-or-cancelled row. Any other paid trial gets Keep Clap
        // Studio. Paid tiers that aren't Trial add nothing here.
        if (!account.Paid)
            plan.Add(new SettingsRow("account.studio", "Clap Studio",
                "Recording, video editing, scrolling capture, Copy Text, showcases and 1 TB of links. Yearly saves 38%.",
                BuyStudio("account.studio")));
        else if (account is { Tier: LicenceTier.Trial, TrialVariant: TrialVariant.Card } trial) {
            // The trial end is converted to local time before formatting in the current culture.
            // Without an end date, a generic phrase is used in the sentence instead.
            var until = trial.TrialUntil is { } u ? Account.LongDate(u.ToLocalTime(), CultureInfo.CurrentCulture)
                : "the end of your trial";
            // TrialRenews picks between the renewing wording, which names the date charging
            // starts, and the cancelled wording. Both open subscription management.
            plan.Add(trial.TrialRenews
                ? new SettingsRow("account.billing", "Your trial becomes Clap Studio",
                    $"$59/year from {until}, on your card. Cancel before then and you won’t be charged.",
                    new SettingsControl.Button("account.billing", "Manage or Cancel…", () => Actions.ManageSubscription()))
                : new SettingsRow("account.billing", "Your trial is cancelled",
                    $"Studio ends with it on {until}. Nothing will be charged.",
                    new SettingsControl.Button("account.billing", "Manage…", () => Actions.ManageSubscription())));
        } else if (account.Tier == LicenceTier.Trial)
            plan.Add(new SettingsRow("account.studio", "Keep Clap Studio",
                "After your trial: recording, video editing, scrolling capture, Copy Text, showcases and 1 TB of links. Yearly saves 38%.",
                BuyStudio("account.studio")));
        f.Group(plan);
        f.Group([new("account.signOut", "Sign out on this PC", null,
            new SettingsControl.Button("account.signOut", "Sign Out", () => _ = SignOutAsync()))]);
    }

    /// <summary>
    /// The update rows show only when the context says updates are supported. Otherwise a single
    /// row says the build doesn't update itself.
    /// </summary>
    private void About(SettingsForm f, SettingsContext c, Action reload) {
        f.Hero("Clap", c.Version, "Screenshots and screen recordings, by QUAVITIX");
        if (c.Updates) {
            // A downloaded update takes priority over an available one for the title, note and
            // button text. The note is empty while an update is only available. The button always
            // calls CheckForUpdates, whatever its label.
            f.Group([
                new("about.updates", c.UpdateDownloaded is { } ready ? $"Clap {ready} has been downloaded" : c.UpdateAvailable is { } version ? $"Clap {version} is available" : "Updates",
                    c.UpdateDownloaded is not null ? "Restart Clap to finish installing the update." :
                        c.UpdateAvailable is not null ? null :
                        c.UpdatesAutomatically && c.UpdatesInstallAutomatically ? "Clap downloads new versions by itself and installs them when it restarts." : "Clap looks for new versions and installs them when you say.",
                    new SettingsControl.Button("about.updates", c.UpdateDownloaded is not null ? "Restart to Update" : c.UpdateAvailable is null ? "Check Now" : "Update…", () => Actions.CheckForUpdates())),
                new("about.autoUpdates", "Check for updates automatically", null,
                    new SettingsControl.Toggle("about.autoUpdates", c.UpdatesAutomatically, on => {
                        // Reloads because the install toggle below is enabled only while automatic
                        // checks are on.
                        Actions.SetChecksAutomatically(on);
                        reload();
                    })),
                new("about.autoInstall", "Install updates automatically", "Downloads them in the background, then asks to restart.",
                    new SettingsControl.Toggle("about.autoInstall", c.UpdatesInstallAutomatically, on => {
                        // Reloads so the updates row's note, which depends on both flags, is
                        // rebuilt.
                        Actions.SetInstallsAutomatically(on);
                        reload();
                    }, Enabled: c.UpdatesAutomatically)),
            ]);
        }
        else f.Group([new("about.updates", "Updates", "A development build: it doesn’t update itself.")]);

        f.Group([
            new("about.welcome", "Welcome", "Your first screenshot, keeping the tray icon visible, signing in, the Chrome extension.",
                new SettingsControl.Button("about.welcome", "Show Welcome…", () => Actions.ShowWelcome())),
            new("about.privacy", "Privacy", null,
                new SettingsControl.Button("about.privacy", "Read…", () => Actions.Open(PrivacyPage))),
            new("about.terms", "Terms", "QUAVITIX’s terms cover Clap and what you share with it.",
                new SettingsControl.Button("about.terms", "Read…", () => Actions.Open(TermsPage))),
            new("about.help", "Help", "help@studio.example", new SettingsControl.Button("about.help", "Email Us…", () => Actions.Open(HelpMail))),
        ]);
    }

    /// <summary>
    /// Shared texts and ids used by the rows above. CameraOff is the camera option value that means
    /// recording without a camera.
    /// </summary>
    public const string WindowShadowNote = "Hold Alt as you click a window to flip it. Recordings never have one.";
    public const string TakenNote = "Another app uses this shortcut: use Clap’s menu instead.";
    public const string ShortcutsHint = "Click one and press new keys (with Ctrl, Alt or Win); Backspace removes it.";
    /// <summary>
    /// CameraRow compares picked ids against this value, so it must not match a real device id.
    /// </summary>
    public const string CameraOff = "off";
    public const string CameraNote = "A bubble you place in the editor.";
    public const string PrivacyPage = "https://studio.example/privacy";
    public const string TermsPage = "https://store.example/terms";
    public const string HelpMail = "mailto:help@studio.example?subject=Clap";

    /// <summary>
    /// Builds a pair of monthly and yearly purchase buttons whose ids extend the row id, such as
    /// "account.studio.monthly".
    /// </summary>
    private SettingsControl.Several BuyStudio(string id) => new(id, [
        new SettingsControl.Button(id + ".monthly", "$8/month", () => Actions.BuyStudio(StudioBilling.Monthly)),
        new SettingsControl.Button(id + ".yearly", "$59/year", () => Actions.BuyStudio(StudioBilling.Yearly)),
    ]);

    /// <summary>
    /// Started fire-and-forget from the Check Again button. A notice shows only when the refresh
    /// reports the service unreachable; other results rely on the account state the pane is
    /// reloaded from.
    /// </summary>
    private async Task CheckPlanAsync() {
        if (await Actions.CheckPlan() is Account.Refresh.Unavailable)
            Actions.Notice("Couldn’t check your plan", "Clap’s service can’t be reached right now; it will try again", 4);
    }

    /// <summary>
    /// The notice waits until SignOut completes, so it never shows before the sign-out finishes.
    /// Like the plan check, it is started without awaiting from the button.
    /// </summary>
    private async Task SignOutAsync() {
        await Actions.SignOut();
        Actions.Notice("Signed out of Clap", null, 3);
    }
}
