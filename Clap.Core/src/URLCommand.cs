using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>What one decoded `clap://` link asks. Every home and every
/// transport reads these cases instead of its own copy of the vocabulary.</summary>
public abstract record URLCommand
{
    // The vocabulary, exactly once: `Parse` reads these tables by name and
    // `Link` writes them back.

    /// <summary>`clap://capture` kinds, by name. Order is the Capture Mode menu's order.</summary>
    public static readonly IReadOnlyList<(string Name, CaptureKind Kind)> Captures =
    [
        ("screen", CaptureKind.Screen), ("region", CaptureKind.Region), ("window", CaptureKind.Window),
        ("scrolling", CaptureKind.ScrollingArea), ("text", CaptureKind.Text),
    ];

    /// <summary>`clap://record` kinds, by name.</summary>
    public static readonly IReadOnlyList<(string Name, CaptureKind Kind)> Recordings =
    [
        ("screen", CaptureKind.RecordScreen), ("region", CaptureKind.RecordRegion), ("window", CaptureKind.RecordWindow),
        ("scrolling", CaptureKind.ScrollingVideo),
    ];

    /// <summary>The link that fires one kind — the inverse of `Parse`.</summary>
    public static string Link(CaptureKind kind)
    {
        // Captures is searched first, so a kind listed in both tables links as a capture; the name
        // always round-trips through Parse.
        foreach (var (name, k) in Captures)
            if (k == kind) return $"clap://capture/{name}";
        foreach (var (name, k) in Recordings)
            if (k == kind) return $"clap://record/{name}";
        return kind switch
        {
            CaptureKind.RecentCaptures => "clap://recent",
            CaptureKind.ScratchPad => "clap://scratch",
            _ => "clap://",
        };
    }

    /// <summary>The kind one table gives a link name, or null.</summary>
    static CaptureKind? Find(IReadOnlyList<(string Name, CaptureKind Kind)> table, string? name)
    {
        // Plain ordinal comparison; a null name never matches, so a link with no path gives null.
        foreach (var (n, kind) in table)
            if (n == name) return kind;
        return null;
    }

    /// Parses `clap://...`; every other URL scheme is not ours.
    public static URLCommand? Parse(string url)
    {
        var parsed = SwiftUrl.Parse(url);
        if (parsed.Scheme?.ToLowerInvariant() != "clap" || parsed.Host?.ToLowerInvariant() is not { } verb)
            return null;
        // Only the first path component matters; any further ones are ignored. It is lowercased,
        // so link names in the tables must be lowercase to match.
        var first = parsed.PathComponents.Count > 0 ? parsed.PathComponents[0].ToLowerInvariant() : null;
        switch (verb)
        {
            case "capture":
                if (Find(Captures, first) is not { } kind) return null;
                return new Capture(kind);
            case "record":
                // "stop" is checked before the table, so no recording kind may ever be named
                // "stop".
                if (first == "stop") return new StopRecording();
                if (Find(Recordings, first) is not { } video) return null;
                return new Capture(video);
            case "settings":
                SettingsPane? pane = null; // no pane named opens the window as it was left
                // A pane that is named but unknown rejects the whole link instead of falling back
                // to opening the window as it was left.
                if (first is not null)
                    if (SwiftRawValue.Parse<SettingsPane>(first) is not { } named) return null;
                    else pane = named;
                return new OpenSettings(pane);
            case "folder":
                return new Folder();
            case "recent":
                return new Capture(CaptureKind.RecentCaptures);
            case "scratch":
                if (first == "copy") return new CopyScratchPad();
                // Anything after scratch other than "copy" rejects the link, so a typo never opens
                // the pad by accident.
                if (first is not null) return null;
                return new Capture(CaptureKind.ScratchPad);
            case "set":
                // Every query item is a preference assignment; applying
                // them is `Change` below.
                var items = parsed.QueryItems ?? Array.Empty<(string Name, string? Value)>();
                // A query item with no value becomes an empty string, so "set?x" still reaches
                // PublicSettings as an assignment of "". Duplicate names are kept, in order.
                return new Set(items.Select(i => new Pair(i.Name, i.Value ?? "")).ToArray());
            case "shortcut":
                // Both the name and a keys item are required; the name is only checked against
                // capture kinds later, in Change.
                if (first is null || parsed.Query("keys") is not { } keys) return null;
                return new Shortcut(first, keys);
            case "shortcuts":
                if (first != "reset") return null;
                return new ResetShortcuts();
            case "raycast":
                return new Raycast();
            default:
                return null;
        }
    }

    /// Applies a URL command that changes the world rather than asking
    /// for a capture: `Set` through `PublicSettings`, `Shortcut` and
    /// `ResetShortcuts` through `Shortcuts`. Null for every command that
    /// isn't a change. `changed` is handed on to `PublicSettings.Apply`.
    public LinkOutcome<string>? Change(Settings settings, Shortcuts shortcuts, Action? changed = null)
    {
        switch (this)
        {
            case Set(var pairs):
                // Applied names are joined into one line, e.g. ["delay", "sound"] gives "delay ·
                // sound".
                return PublicSettings.Apply(settings, pairs.Select(p => (p.Name, p.Value)), changed) switch
                {
                    LinkOutcome<IReadOnlyList<string>>.Success (var applied) => new LinkOutcome<string>.Success(string.Join(" · ", applied)),
                    LinkOutcome<IReadOnlyList<string>>.Failure (var error) => new LinkOutcome<string>.Failure(error),
                    _ => null,
                };
            case Shortcut(var name, var keys):
                if (CaptureKindLinkNames.FromLinkName(name) is not { } shortcutKind)
                    return new LinkOutcome<string>.Failure(new LinkError.UnknownCapture(name));
                // "none", in any case, clears the shortcut before any key parsing, so it can never
                // be read as a key combo.
                if (keys.ToLowerInvariant() == "none")
                {
                    shortcuts.Set(shortcutKind, null);
                    return new LinkOutcome<string>.Success(CaptureKindTitles.Title(shortcutKind) + ": no shortcut");
                }
                if (KeyCombo.Parse(keys) is not { } combo)
                    return new LinkOutcome<string>.Failure(new LinkError.BadKeys(keys));
                // Set returns a problem, such as a clash, instead of throwing; a null result means
                // the shortcut took effect.
                if (shortcuts.Set(shortcutKind, combo) is { } problem)
                    return new LinkOutcome<string>.Failure(new LinkError.Shortcut(problem));
                return new LinkOutcome<string>.Success(CaptureKindTitles.Title(shortcutKind) + ": " + combo.Display);
            case ResetShortcuts:
                shortcuts.RestoreDefaults();
                return new LinkOutcome<string>.Success("Shortcuts back to Ctrl+Shift+1–9");
            default:
                return null;
        }
    }

    /// The one-line note a change-from-a-link leaves behind: its title, body,
    /// and seconds before it goes away. Null for an outcome that is neither
    /// a success nor a failure.
    public static (string Title, string Body, double DismissAfter)? Notice(LinkOutcome<string> outcome) => outcome switch
    {
        LinkOutcome<string>.Success (var value) => ("Clap: " + value, "Changed by a clap:// link", 4),
        LinkOutcome<string>.Failure (var error) => ("Clap didn’t change that", error.Message, 5),
        _ => null,
    };

    public sealed record Capture(CaptureKind Kind) : URLCommand;   // capture/<kind>, record/<video-kind>, recent, scratch
    public sealed record StopRecording : URLCommand;               // record/stop
    public sealed record CopyScratchPad : URLCommand;              // scratch/copy
    // null ⇒ open as the window was left; a pane ⇒ that pane.
    public sealed record OpenSettings(SettingsPane? Pane) : URLCommand; // settings, settings/<pane>
    public sealed record Folder : URLCommand;                      // folder
    public sealed record Set(IReadOnlyList<Pair> Pairs) : URLCommand // set?key=value…
    {
        /// <summary>
        /// Compares the pairs by value and in order, so Set(a=1,b=2) differs from Set(b=2,a=1); a
        /// record would otherwise compare only list references.
        /// </summary>
        public bool Equals(Set? other) => other is not null && Pairs.SequenceEqual(other.Pairs);

        /// <summary>
        /// Only the count goes into the hash, so two Sets with equal pairs always hash alike;
        /// records would otherwise hash the list reference and break Equals.
        /// </summary>
        public override int GetHashCode() => Pairs.Count;
    }
    public sealed record Shortcut(string Name, string Keys) : URLCommand; // shortcut/<name>?keys=<keys|none>
    // Back to Ctrl+Shift+1–9.
    public sealed record ResetShortcuts : URLCommand;              // shortcuts/reset
    public sealed record Raycast : URLCommand;                     // raycast

    /// One settable preference, as a URL asks for it—what `clap://set` parses out.
    public sealed record Pair(string Name, string Value);
}

/// <summary>Display names for video codec four-character codes.</summary>
public static class VideoCodecs
{
    /// <summary>The name for a codec code packed into four bytes, high byte first.</summary>
    public static string Name(uint subtype) =>
        Name(new string(new[] { 24, 16, 8, 0 }.Select(shift => (char)((subtype >> shift) & 0xFF)).ToArray()));

    /// <summary>The name for a four-character codec code; an unknown code
    /// comes back as itself, without its padding spaces.</summary>
    public static string Name(string code) => code switch
    {
        "avc1" or "avc3" => "H.264",
        "hvc1" or "hev1" => "HEVC",
        "vp08" => "VP8",
        "vp09" => "VP9",
        "av01" => "AV1",
        "apcn" or "apch" or "ap4h" or "apcs" or "apco" or "ap4x" => "ProRes",
        _ => code.Trim(' '),
    };
}
