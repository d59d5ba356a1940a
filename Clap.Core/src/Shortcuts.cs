/*
 * Keeps per-command capture hotkeys as overrides on top of a fixed default table, stored under the
 * "shortcuts" settings key. Every read decodes the stored JSON afresh through Current, so Combo,
 * All and Set each work on a new Stored copy; Set edits that copy and writes it back, which raises
 * Changed. Combo resolves a command by checking the removed list first, then the explicit combos,
 * then the default. An override equal to the command's default is never stored, so an all-default
 * setup keeps no key at all.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Clap.Core;

// User-remappable capture hotkeys.
public static class CaptureKindTitles
{
    /// <summary>
    /// Any kind not named in the switch falls to "Scratch Pad".
    /// </summary>
    public static string Title(this CaptureKind kind) => kind switch
    {
        CaptureKind.Screen => "Capture Full Screen",
        CaptureKind.Region => "Capture Region",
        CaptureKind.Window => "Capture Window",
        CaptureKind.ScrollingArea => "Capture Scrolling Area",
        CaptureKind.Text => "Copy Text from Screen",
        CaptureKind.RecordScreen => "Record Full Screen",
        CaptureKind.RecordRegion => "Record Region",
        CaptureKind.RecordWindow => "Record Window",
        CaptureKind.ScrollingVideo => "Record Scrolling Video",
        CaptureKind.RecentCaptures => "Show Recent Captures",
        _ => "Scratch Pad",
    };

    /// <summary>Capture commands in display order.</summary>
    public static readonly IReadOnlyList<CaptureKind> MenuOrder =
    [
        CaptureKind.Screen, CaptureKind.Region, CaptureKind.Window,
        CaptureKind.ScrollingArea, CaptureKind.Text,
        CaptureKind.RecordScreen, CaptureKind.RecordRegion, CaptureKind.RecordWindow,
        CaptureKind.ScrollingVideo,
    ];
}

/// <summary>
/// Defaults ⌃⇧1…9 per command in MenuOrder order, ⌃⇧0 Scratch Pad and ⌃⇧`
/// Recent Captures — all overridable here. The stored shape — "shortcuts":
/// {"combos": {command raw value -> combo}, "removed": [raw value of defaults
/// cleared outright]}.
/// </summary>
public sealed class Shortcuts
{
    public Shortcuts(Settings settings) => Settings = settings;

    public Settings Settings { get; }

    /// <summary>
    /// Raised after every write through Current, including RestoreDefaults and clearing a combo; a
    /// Set refused by a problem returns before writing and raises nothing.
    /// </summary>
    public event Action? Changed;

    public static readonly IReadOnlyDictionary<CaptureKind, KeyCombo> Defaults = new Dictionary<CaptureKind, KeyCombo>
    {
        [CaptureKind.Screen] = KeyCombo.ControlShift(1),
        [CaptureKind.Region] = KeyCombo.ControlShift(2),
        [CaptureKind.Window] = KeyCombo.ControlShift(3),
        [CaptureKind.ScrollingArea] = KeyCombo.ControlShift(4),
        [CaptureKind.Text] = KeyCombo.ControlShift(5),
        [CaptureKind.RecordScreen] = KeyCombo.ControlShift(6),
        [CaptureKind.RecordRegion] = KeyCombo.ControlShift(7),
        [CaptureKind.RecordWindow] = KeyCombo.ControlShift(8),
        [CaptureKind.ScrollingVideo] = KeyCombo.ControlShift(9),
        [CaptureKind.RecentCaptures] = new KeyCombo(192, KeyModifiers.Control | KeyModifiers.Shift),
        [CaptureKind.ScratchPad] = KeyCombo.ControlShift(0),
    };

    private sealed record Stored(
        Dictionary<string, KeyCombo> Combos,
        List<string> Removed)
    {
        public static Stored Empty => new([], []);
    }

    /// <summary>
    /// Absent or unreadable stored data reads as Stored.Empty, so corrupt settings behave as all
    /// defaults.
    /// </summary>
    private Stored Current
    {
        get => Decode(Settings.Store.Get("shortcuts")) ?? Stored.Empty;
        set
        {
            // An empty state stores null rather than an empty object, so a reset leaves the same
            // store as a fresh start.
            Settings.Store.Set("shortcuts",
                value.Combos.Count == 0 && value.Removed.Count == 0 ? null : Encode(value));
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Returns null for the whole value if either section is missing or has the wrong JSON type, if
    /// any combo is a JSON null or fails to deserialize, or if any removed entry reads as null;
    /// partial data is never kept.
    /// </summary>
    private static Stored? Decode(JsonNode? node)
    {
        if (node is not JsonObject o
            || o["combos"] is not JsonObject combosNode
            || o["removed"] is not JsonArray removedNode)
            return null;
        try
        {
            var combos = new Dictionary<string, KeyCombo>();
            foreach (var (key, value) in combosNode)
            {
                if (value is null) return null;
                combos[key] = value.Deserialize(CoreJsonContext.Default.KeyCombo);
            }
            var removed = new List<string>();
            foreach (var n in removedNode)
            {
                var raw = JsonRead.String(n);
                if (raw is null) return null;
                removed.Add(raw);
            }
            return new Stored(combos, removed);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonObject Encode(Stored s) => new()
    {
        ["combos"] = new JsonObject(s.Combos.Select(kv =>
            KeyValuePair.Create(kv.Key, JsonSerializer.SerializeToNode(
                kv.Value, CoreJsonContext.Default.KeyCombo)))),
        ["removed"] = new JsonArray(s.Removed.Select(r => (JsonNode)JsonValue.Create(r)!).ToArray()),
    };

    /// <summary>Combo that triggers the command, null when unassigned.</summary>
    public KeyCombo? Combo(CaptureKind kind)
    {
        var stored = Current;
        string raw = kind.RawValue();
        if (stored.Removed.Contains(raw)) return null;
        if (stored.Combos.TryGetValue(raw, out var combo)) return combo;
        // A command without a default has no combo here. A default also yields to any other
        // command that explicitly holds the same combo, so the explicit assignment wins over the
        // default it shadows.
        if (!Defaults.TryGetValue(kind, out var def)
            || stored.Combos.Any(kv => kv.Key != raw && kv.Value == def)) return null;
        return def;
    }

    /// <summary>All current command assignments.</summary>
    public IReadOnlyDictionary<CaptureKind, KeyCombo> All
    {
        get
        {
            var combos = new Dictionary<CaptureKind, KeyCombo>();
            foreach (var kind in CaptureKindExtensions.AllCases)
                if (Combo(kind) is { } combo) combos[kind] = combo;
            return combos;
        }
    }

    /// <summary>
    /// Assigns or clears the command's combo; null on success, otherwise the
    /// problem that refused the combo.
    /// </summary>
    public KeyCombo.Problem? Set(CaptureKind kind, KeyCombo? combo)
    {
        var stored = Current;
        string raw = kind.RawValue();
        // Any assignment first takes the command off the removed list, so it is never both removed
        // and assigned.
        stored.Removed.RemoveAll(r => r == raw);
        if (combo is { } combo2)
        {
            // The combo is checked against every other command's effective combo, each labelled
            // with its menu title.
            var problem = combo2.GetProblem(
                All.Where(kv => kv.Key != kind)
                    .Select(kv => (kv.Key.Title(), kv.Value)));
            if (problem is not null) return problem;
            // Setting a command back to its own default drops the override instead of storing a
            // copy, which keeps the stored state minimal and AreDefaults accurate.
            if (Defaults.TryGetValue(kind, out var def) && def == combo2)
                stored.Combos.Remove(raw);
            else
                stored.Combos[raw] = combo2;
        }
        else
        {
            // Clearing records the command in Removed so its default stays off; dropping the
            // explicit combo alone would bring the default back.
            stored.Combos.Remove(raw);
            stored.Removed.Add(raw);
        }
        Current = stored;
        return null;
    }

    /// <summary>True when nothing differs from the defaults.</summary>
    public bool AreDefaults
    {
        get => Current is { } c && c.Combos.Count == 0 && c.Removed.Count == 0;
    }

    /// <summary>Clears everything back to defaults.</summary>
    public void RestoreDefaults() => Current = Stored.Empty;
}
