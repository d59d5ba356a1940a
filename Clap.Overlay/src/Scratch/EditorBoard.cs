/*
 * Configures a scratch board for the editor overlay with a fixed palette, behavior flags, and tool
 * styles that persist in a static settings object. Tools in the ink group share one color and
 * size, and so do the highlight tools. StoredStyle lays these shared values over any stored or
 * default style, and StoreStyle updates them. Styles load from KeptIn in the constructor and are
 * re-serialized after every Choose or Changed call. Choosing Text remembers the previous tool so
 * ToolUsed can switch back to it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Clap.Core;

namespace Clap.Overlay.Scratch;

public abstract class EditorBoard : ScratchBoard
{
    private IPadHost? _host;

    /// <summary>
    /// Static, so every board shares it. While it is null, LoadStyles and SaveStyles return at
    /// once, so it must be set before construction for saved styles to load.
    /// </summary>
    public static Settings? KeptIn { get; set; }

    protected EditorBoard(ScratchEditor editor, ScratchStore store) : base(editor, store)
    {
        Tool = ScratchTool.Arrow;
        LastDrawingTool = ScratchTool.Arrow;
        LoadStyles();
    }

    public void Attach(IPadHost host)
    {
        _host = host;
        Chrome.Overlay.Host = host;
    }

    public override IPadHost? Host => _host;

    public virtual void SyncViewport() { }

    public virtual bool IsFrozen => false;

    #region Palette and style persistence

    public static readonly IReadOnlyList<(string Name, ScratchColor Color)> EditorPalette = new[]
    {
        ("Red", new ScratchColor(0xFF453A)),
        ("Yellow", new ScratchColor(0xFFD60A)),
        ("Green", new ScratchColor(0x30D158)),
        ("Blue", new ScratchColor(0x0A84FF)),
        ("White", new ScratchColor(0xFFFFFF)),
        ("Black", new ScratchColor(0x000000)),
    };

    public override IReadOnlyList<(string Name, ScratchColor Color)>? Palette => EditorPalette;

    public override bool ExactInk => true;

    public override bool PressPicksItems => true;

    public override bool ToolsStayAfterUse => true;

    public override bool LinesStick => false;

    public override bool CanvasIsOpaque => false;

    public override bool TakesWindowKeys => false;

    public override string CopyAllTitle => "Copy Screenshot";

    public override string EventNoun => "editor";

    private static readonly HashSet<string> InkKeys = new() { "arrow", "line", "shape", "pen", "text", "step", "measure" };
    private static readonly HashSet<string> HighlightKeys = new() { "highlight", "marker" };

    /// <summary>
    /// The tool to return to once a text item has been placed.
    /// </summary>
    private ScratchTool _toolBeforeText = ScratchTool.Arrow;

    public override void Choose(ScratchTool t)
    {
        // This is recorded only when entering Text from another tool, so choosing Text again does
        // not overwrite the remembered tool with Text.
        if (t == ScratchTool.Text && Tool != ScratchTool.Text) _toolBeforeText = Tool;
        base.Choose(t);
        SaveStyles();
    }

    public override void ToolUsed()
    {
        if (Tool != ScratchTool.Text) return;
        // The selection is copied here and reassigned after Choose, so the switch away from Text
        // leaves the selection as it was.
        var sel = Editor.Selection.ToHashSet();
        Choose(_toolBeforeText == ScratchTool.Text ? ScratchTool.Arrow : _toolBeforeText);
        Editor.Selection = sel;
    }

    public override void Changed()
    {
        base.Changed();
        SaveStyles();
    }

    private (ScratchColor Color, ScratchSize Size) _ink = (new(0xFF453A), ScratchSize.M);
    private (ScratchColor Color, ScratchSize Size) _highlightInk = (new(0xFFD60A), ScratchSize.M);

    // A tool with no style of its own still gets picked up by the shared ink.
    public override ScratchStyle? StoredStyle(string? key)
    {
        // Falling back to DefaultStyle means the result is never null. A null key matches neither
        // set.
        var s = base.StoredStyle(key) ?? DefaultStyle(key);
        // For example, storing Blue for "pen" sets _ink, so "arrow" and "shape" then also read
        // back Blue.
        if (InkKeys.Contains(key!)) { s.Color = _ink.Color; s.Size = _ink.Size; }
        if (HighlightKeys.Contains(key!)) { s.Color = _highlightInk.Color; s.Size = _highlightInk.Size; }
        return s;
    }

    public override void StoreStyle(ScratchStyle style, string? key)
    {
        base.StoreStyle(style, key);
        if (key != null && InkKeys.Contains(key)) _ink = (style.Color, style.Size);
        if (key != null && HighlightKeys.Contains(key)) _highlightInk = (style.Color, style.Size);
    }

    private static ScratchStyle DefaultStyle(string? key)
    {
        var s = ScratchTools.FromRaw(key) is { } t ? t.DefaultStyle : new ScratchStyle();
        // Text starts with the plain look instead of the tool's own default look.
        if (key == "text") s.TextLook = ScratchTextLook.Plain;
        return s;
    }

    private void LoadStyles()
    {
        if (KeptIn?.EditorToolStyles is not JsonObject json) return;
        // On malformed JSON, loading stops where it failed and keeps any entries already stored.
        try
        {
            using var doc = JsonDocument.Parse(json.ToJsonString());
            if (doc.RootElement.TryGetProperty("styles", out var styles) && styles.ValueKind == JsonValueKind.Object)
                foreach (var entry in styles.EnumerateObject())
                    base.StoreStyle(ScratchStyleJsonConverter.FromJson(entry.Value), entry.Name);
            if (doc.RootElement.TryGetProperty("ink", out var ink))
            {
                var s = ScratchStyleJsonConverter.FromJson(ink);
                _ink = (s.Color, s.Size);
            }
            if (doc.RootElement.TryGetProperty("highlight", out var hl))
            {
                var s = ScratchStyleJsonConverter.FromJson(hl);
                _highlightInk = (s.Color, s.Size);
            }
        }
        catch (JsonException) { }
    }

    private void SaveStyles()
    {
        if (KeptIn is not { } settings) return;
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms))
        {
            w.WriteStartObject();
            w.WritePropertyName("styles");
            w.WriteStartObject();
            // StoredStyle never returns null, so every tool gets an entry that carries the current
            // shared ink.
            foreach (var tool in ScratchTools.All)
                if (StoredStyle(tool.StyleKey) is { } s)
                {
                    w.WritePropertyName(tool.StyleKey);
                    ScratchStyleJsonConverter.WriteTo(w, s);
                }
            w.WriteEndObject();
            w.WritePropertyName("ink");
            ScratchStyleJsonConverter.WriteTo(w, new ScratchStyle { Color = _ink.Color, Size = _ink.Size });
            w.WritePropertyName("highlight");
            ScratchStyleJsonConverter.WriteTo(w, new ScratchStyle { Color = _highlightInk.Color, Size = _highlightInk.Size });
            w.WriteEndObject();
        }
        var saved = JsonNode.Parse(ms.ToArray());
        // The two are compared as strings, so the setting is only assigned when the content
        // actually differs.
        if (saved?.ToJsonString() != settings.EditorToolStyles?.ToJsonString())
            settings.EditorToolStyles = saved;
    }

    #endregion
}
