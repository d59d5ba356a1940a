namespace Clap.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

/// <summary>The settings that can be changed from outside Clap, each with its closed set of values.</summary>
public static class PublicSettings
{
    /// <summary>
    /// Only "on" sets true; Apply checks the value against Values first, so nothing else reaches
    /// here through it.
    /// </summary>
    static Setting OnOff(string name, string title, Func<Settings, bool> get, Action<Settings, bool> set)
        => new(name, title, ["on", "off"], s => get(s) ? "on" : "off", (s, v) => set(s, v == "on"));

    /// <summary>
    /// A value that fails to parse is dropped silently; Apply has already checked it against
    /// Values.
    /// </summary>
    static Setting Choice<T>(string name, string title, Func<Settings, T> get, Action<Settings, T> set) where T : struct, Enum
        => new(name, title,
            SwiftRawValue.AllCases<T>().Select(SwiftRawValue.Of).ToArray(),
            s => SwiftRawValue.Of(get(s)),
            (s, v) => { if (SwiftRawValue.Parse<T>(v) is { } c) set(s, c); });

    /// <summary>All of them. Also what <see cref="Json"/> writes.</summary>
    public static readonly IReadOnlyList<Setting> All =
    [
        OnOff("sound", "Sound after a capture", s => s.PlaySound, (s, v) => s.PlaySound = v),
        OnOff("flash", "Flash after a capture", s => s.FlashScreen, (s, v) => s.FlashScreen = v),
        Choice("video-quality", "Recording size", s => s.VideoQuality, (s, v) => s.VideoQuality = v),
        Choice("frame-rate", "Recording frame rate", s => s.RecordingFrameRate, (s, v) => s.RecordingFrameRate = v),
        Choice("audio", "Recording sound", s => s.AudioSource, (s, v) => s.AudioSource = v),
        OnOff("camera", "Record the camera", s => s.RecordsCamera, (s, v) => s.RecordsCamera = v),
        Choice("recording-limit", "Stop recording after", s => s.RecordingLimit, (s, v) => s.RecordingLimit = v),
        Choice("scroll-speed", "Scroll video speed", s => s.ScrollVideoSpeed, (s, v) => s.ScrollVideoSpeed = v),
        Choice("keep-editable", "Keep recordings editable", s => s.ProjectRetention, (s, v) => s.ProjectRetention = v),
    ];

    /// <summary>
    /// Name is the key in links and in the JSON; Values lists every word Set accepts.
    /// </summary>
    public sealed record Setting(string Name, string Title, IReadOnlyList<string> Values,
                                 Func<Settings, string> Get, Action<Settings, string> Set);

    /// <summary>Applies every name=value pair at once. Validated in full before anything's written: one bad pair changes nothing.</summary>
    public static LinkOutcome<IReadOnlyList<string>> Apply(Settings settings,
        IEnumerable<(string Name, string Value)> pairs, Action? changed = null)
    {
        var resolved = new List<(Setting Setting, string Value)>();
        foreach (var (name, value) in pairs)
        {
            // Names are matched lower-cased, so "Sound" and "SOUND" both find "sound".
            var setting = All.FirstOrDefault(s => s.Name == name.ToLowerInvariant());
            if (setting == null) return new LinkOutcome<IReadOnlyList<string>>.Failure(new LinkError.UnknownSetting(name));

            var word = value.ToLowerInvariant();
            // The error carries the value as given, not lowered, so it echoes what was typed.
            if (!setting.Values.Contains(word)) return new LinkOutcome<IReadOnlyList<string>>.Failure(new LinkError.BadValue(setting.Name, value, setting.Values));

            // A name given twice is applied twice, in order, so the last value wins.
            resolved.Add((setting, word));
        }

        // An empty list of pairs fails too, so a link that sets nothing says so instead of
        // reporting success.
        if (resolved.Count == 0) return new LinkOutcome<IReadOnlyList<string>>.Failure(new LinkError.NothingToSet());

        // Nothing is written until every pair has resolved, so one bad pair leaves all settings
        // untouched.
        foreach (var (setting, word) in resolved)
            setting.Set(settings, word);

        // Raised once for the whole batch, not once per setting.
        changed?.Invoke();
        return new LinkOutcome<IReadOnlyList<string>>.Success(resolved.Select(p => $"{p.Setting.Title}: {p.Value}").ToArray());
    }

    /// <summary>Every capture mode's shortcut and every public setting, with the version that wrote them, as one JSON file. Sorted keys and pretty-printed.</summary>
    public static string Json(Settings settings, Shortcuts shortcuts, string? version = null)
    {
        var shortcutsObject = new JsonObject();
        // Every mode that takes a shortcut is written, so one with none gets "none" rather than
        // being left out; the timers take none and share the pad's link name, so they are not.
        foreach (var kind in CaptureKindExtensions.AllCases.Where(Shortcuts.Defaults.ContainsKey))
            shortcutsObject[kind.LinkName()] = shortcuts.Combo(kind)?.Written ?? "none";

        var settingsObject = new JsonObject();
        foreach (var setting in All)
            settingsObject[setting.Name] = setting.Get(settings);

        // Sorted keys make the same settings always produce the same text, so two exports can be
        // compared line by line.
        return SwiftJson.Write(new JsonObject
        {
            ["shortcuts"] = shortcutsObject,
            ["settings"] = settingsObject,
            ["version"] = version ?? $"{ClapInfo.ShortVersion} ({ClapInfo.Build})",
        }, SwiftJsonFormatting.SortedKeys | SwiftJsonFormatting.PrettyPrinted);
    }
}
