using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// What the Preset menu item says and does — the listing, naming, saving and deleting of
/// presets. Holds no state of its own beyond a cached <see cref="PresetStore"/> for the
/// current folder.
/// </summary>
public sealed class PresetsModel
{
    PresetStore? _store;

    public PresetsModel(string folder, Settings settings, Gate gate, BackgroundImages images)
    {
        this.Folder = folder;
        this.Settings = settings;
        this.Gate = gate;
        this.Images = images;
    }

    /// <summary>The folder the presets live in. Settable, so a test can swap in a fresh one —
    /// the store is a per-folder cache below this.</summary>
    public string Folder { get; set; }

    public Settings Settings { get; }

    /// <summary>Decides whether a preset's showcase may be applied.</summary>
    public Gate Gate { get; }

    /// <summary>The shared background images (copied in, referenced by name), so preset-apply and
    /// any picture-restore path resolve one.</summary>
    public BackgroundImages Images { get; }

    public PresetStore Store
    {
        get
        {
            var store = _store;
            // The cache is keyed on Folder, so setting Folder alone makes the next read load a
            // fresh store.
            if (store is not null && store.Folder == Folder) return store;
            _store = new PresetStore(Folder);
            return _store;
        }
    }

    /// <summary>Raised after every write, whether it worked or not, and on reload. The menu
    /// item listens and rebuilds.</summary>
    public event Action? Changed;

    /// <summary>
    /// Where a failure to write is surfaced, with a title and the reason.
    /// </summary>
    public Action<string, string>? Failed { get; set; }

    public IReadOnlyList<LookPreset> All => Store.Presets;

    /// <summary>
    /// Drops the cached store so the presets are read from disk again on the next ask.
    /// </summary>
    public void Reload()
    {
        _store = null;
        Changed?.Invoke();
    }

    public LookPreset? Save(string name, FrameSettings frame, VideoLook? video) =>
        Run("Couldn’t save the preset",
            () => Store.Add(name, BackgroundImages.Named(frame), video, Images.FileFor(BackgroundImages.Named(frame))));

    public LookPreset? Update(Guid id, FrameSettings frame, VideoLook? video) =>
        Run("Couldn’t update the preset", () => Store.Update(id, BackgroundImages.Named(frame), video ?? Store.Preset(id)?.Video, Images.FileFor(BackgroundImages.Named(frame))));

    public LookPreset? Rename(Guid id, string name) =>
        Run("Couldn’t rename the preset", () => Store.Rename(id, name));

    public void Delete(Guid id)
    {
        // A deleted preset can no longer be the one new captures start from.
        if (Settings.DefaultPreset == id) Settings.DefaultPreset = null;
        // A failed delete is reported (the alert) rather than thrown; Changed fires either way,
        // so the listing re-reads whatever is actually on disk.
        Run("Couldn’t delete the preset", () => { Store.Delete(id); return null; });
    }

    /// <summary>
    /// Writes a change to the store and tells the world — or surfaces why it didn't and tells the
    /// world that too, since <see cref="Changed"/> is how the listing learns to reread.
    /// </summary>
    LookPreset? Run(string failure, Func<LookPreset?> body)
    {
        try
        {
            var result = body();
            Changed?.Invoke();
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and permission failures are reported; any other exception passes up with no
            // Changed raised.
            Failed?.Invoke(failure, ex.Message);
            Changed?.Invoke();
            return null;
        }
    }

    /// <summary>
    /// A look chosen from the Preset menu, laid over the current frame. Its background picture
    /// is copied back in (see <see cref="BackgroundImages.Restore"/>) if it is missing. A
    /// showcase is dropped without Studio — asking for it only when <paramref name="ask"/> is set.
    /// </summary>
    public FrameSettings FrameOf(LookPreset preset, FrameSettings current, bool ask)
    {
        FrameSettings adopted = current.Adopting(preset.Frame);
        // Background -2 is the value this code treats as a custom picture; only then is the
        // picture restored.
        if (adopted.Background == -2)
        {
            if (preset.Frame.CustomImage is { } name && Store.ImagePath(preset) is { } file)
                Images.Restore(name, file);
        }
        if (adopted.Showcase != FrameSettings.ShowcaseKind.None
            && (ask ? !Gate.Check(LicenceFeature.Studio) : !Gate.Allows(LicenceFeature.Studio)))
            adopted.Showcase = FrameSettings.ShowcaseKind.None;
        return adopted;
    }

    /// <summary>
    /// The preset that new captures start from — null when none is chosen (or the chosen
    /// one is gone).
    /// </summary>
    public LookPreset? ForNewCaptures => Settings.DefaultPreset is { } id ? Store.Preset(id) : null;

    /// <summary>
    /// What a new screenshot arrives with — the defaulted preset if there is one (adapted
    /// like one chosen from the menu), otherwise the frame the editor was last left on.
    /// </summary>
    public FrameSettings NewScreenshotFrame =>
        ForNewCaptures is { } preset ? FrameOf(preset, FrameSettingsSaved.Frame(Settings), ask: false) : FrameSettingsSaved.Frame(Settings);

    /// <summary>
    /// What a new recording look arrives with — the defaulted preset if there is one.
    /// </summary>
    public (FrameSettings Frame, VideoLook WebcamStyle) NewVideoLook =>
        ForNewCaptures is { } preset
            ? (FrameOf(preset, FrameSettingsSaved.Frame(Settings), ask: false),
                preset.Video ?? new VideoLook(FrameSettingsSaved.RecordingPointerOrDefault(Settings), Settings.RecordingMotionBlur, VideoShape.Original, null))
            : (FrameSettingsSaved.Frame(Settings), new VideoLook(FrameSettingsSaved.RecordingPointerOrDefault(Settings), Settings.RecordingMotionBlur, VideoShape.Original, null));

    /// <summary>
    /// The preset the current editor state corresponds to — the last applied one if it
    /// still matches, else the first matching preset, whose name is shown as the Preset
    /// item's status. <paramref name="frame"/> is the screenshot look; the recording look
    /// travels with presets too but needs no status of its own.
    /// </summary>
    public LookPreset? Matching(FrameSettings frame, VideoLook? video, Guid? active)
    {
        var named = BackgroundImages.Named(frame);
        // All reads the store, so a Folder change here reloads the presets first.
        var matches = All.Where(p => p.Matches(named, video)).ToList();
        // The active preset wins even when an earlier one also matches, so the status keeps the
        // name the person chose.
        foreach (var current in matches)
            if (current.Id == active)
                return current;
        return matches.Count > 0 ? matches[0] : null;
    }

    /// <summary>
    /// A suggestion for saving the current styling: its short description, made unique by
    /// the store.
    /// </summary>
    public string SuggestedName(FrameSettings frame) =>
        Store.UniqueName(Describe(frame, short_: true));

    /// <summary>
    /// The recipe in words for the preset detail screen — the frame settings, then what
    /// else the preset carries if anything.
    /// </summary>
    public static string Summary(LookPreset p)
    {
        string summary = Describe(p.Frame, short_: false);
        if (p.Video != null) summary += " · Pointer, motion blur, shape";
        return summary;
    }

    public static string ShowcaseLabel(FrameSettings.ShowcaseKind s) => s switch
    {
        FrameSettings.ShowcaseKind.None => "None",
        FrameSettings.ShowcaseKind.Window => "Window",
        FrameSettings.ShowcaseKind.Browser => "Browser",
        FrameSettings.ShowcaseKind.Macbook => "MacBook",
        FrameSettings.ShowcaseKind.Imac => "iMac",
        FrameSettings.ShowcaseKind.Ipad => "iPad",
        FrameSettings.ShowcaseKind.Iphone => "iPhone",
        _ => "Android Phone",
    };

    static string Describe(FrameSettings f, bool short_)
    {
        // Nothing else is described when the frame is off.
        if (!f.Enabled) return "No Frame";  // no style, no showcase, no background

        var parts = new List<string>();
        if (f.Showcase != FrameSettings.ShowcaseKind.None)
            parts.Add(ShowcaseLabel(f.Showcase));
        if (FrameBackground.Describe(f.Background) is { } bg)
            parts.Add(bg);
        // Padding is cut to a whole number: 12.8 shows as 12.
        if (!short_) parts.Add($"Padding {(int)f.Padding}");
        return string.Join(" · ", parts);
    }
}

/// <summary>
/// One entry in the Preset menu.
/// </summary>
public sealed record PresetMenuItem(string Title, bool IsSeparator = false, bool Destructive = false)
{
    public static readonly PresetMenuItem Separator = new("", IsSeparator: true);
}
