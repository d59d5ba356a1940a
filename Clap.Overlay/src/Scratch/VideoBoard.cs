using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Clap.Core;
using Clap.Media;
using Clap.Platform;
using SharpGen.Runtime;
using Vortice.Direct2D1;

namespace Clap.Overlay.Scratch;

/// The recording editor's drawing pad: marks drawn over the video, with the editor's
/// own undo, picks and timeline wired in (`For`). Its image store lives in a
/// temporary folder that `TearDown` deletes.
public sealed class VideoBoard : EditorBoard
{
    private readonly string _folder;

    /// The footage in world coordinates, for the overlays and the picture's frame.
    private CGRect _picture;

    /// `Load`ing the editor's marks into the board raises `OnChange` like any other
    /// edit — and that one is a write-through to the editor, so while loading
    /// nothing is handed back to where it came from.
    private bool _loading;

    private static readonly ScratchTool[] VideoTools =
    [
        ScratchTool.Select, ScratchTool.Arrow, ScratchTool.Line, ScratchTool.Pen, ScratchTool.Marker,
        ScratchTool.Eraser, ScratchTool.Text, ScratchTool.Step, ScratchTool.Highlight,
        ScratchTool.Spotlight, ScratchTool.Pixelate, ScratchTool.Blur, .. ScratchTools.Shapes,
    ];

    private static readonly BgraImage Clear = new(1, 1, null, 0);

    /// Fires with the board's items whenever they change, and whether a gesture is
    /// still under way (the host's `RecordingEditor.MarksDrawn`).
    public Action<IReadOnlyList<ScratchItem>, bool>? OnItems { get; set; }

    /// A gesture just finished (`Changed`); the host's `RecordingEditor.MarksGestureEnded`.
    public Action? OnGestureEnd { get; set; }

    /// Ctrl+Z / Ctrl+Shift+Z reach the host's one undo, not the pad's own
    /// (`RecordingEditor.Undo`).
    public Action? OnUndo { get; set; }

    /// <summary>
    /// Undo and redo are handed to the host, so the pad only reports whether drawing is frozen.
    /// </summary>
    public override bool CanUndoNow => !Frozen;
    public override bool CanRedoNow => !Frozen;

    public override void Undo()
    {
        if (Frozen) return;
        // An open text edit is committed first so the host's undo sees it as a finished mark.
        Text.Commit();
        OnUndo?.Invoke();
    }

    public override void Redo()
    {
        if (Frozen) return;
        OnRedo?.Invoke();
    }

    public override void Changed()
    {
        // The base bookkeeping runs before the host hears that the gesture ended.
        base.Changed();
        OnGestureEnd?.Invoke();
    }

    public Action? OnRedo { get; set; }

    public Action? OnDone { get; set; }

    /// The selection moved; the host hands it to the timeline.
    public Action<IReadOnlySet<Guid>>? OnPicked { get; set; }

    public double PixelsPerPoint { get; }

    /// The time span a mark covers in the video, if it has one.
    public Func<Guid, (double, double)?>? SpanOf { get; set; }

    public bool Frozen { get; set; }

    /// The ids touched by the latest change.
    public IReadOnlySet<Guid>? LastChanged { get; private set; }

    public VideoBoard(double pixelsPerPoint)
        : this(pixelsPerPoint, Path.Combine(Path.GetTempPath(), "Clap Video Marks", Guid.NewGuid().ToString("N")))
    {
    }

    private VideoBoard(double pixelsPerPoint, string folder)
        : base(new ScratchEditor(Array.Empty<ScratchItem>(), ScratchPad.Fonts),
               new ScratchStore(folder, WicScratchImageCodec.Shared))
    {
        // Floors the density at 0.01 so a zero or negative value can't reach the normalizer.
        PixelsPerPoint = Math.Max(pixelsPerPoint, 0.01);
        _folder = folder;
        MakeParts(ScratchChrome.Kind.Editor);
        // Zoom is bounded only loosely, since Place sets it to whatever scale the footage needs.
        Canvas.ZoomRange = (1e-6, 1e6);
        // Every edited item is passed through the footage rect and pixel density, so _picture must
        // be set before marks are drawn.
        Editor.NormalizeItem = item => ScratchPicture.Normalized(item, _picture, PixelsPerPoint);
        Editor.NormalizePile = ScratchPicture.Ordered;

        // Chains onto whatever handler the base already installed instead of replacing it, so the
        // base's own reaction to changes still runs first.
        var onChange = Editor.OnChange;
        Editor.OnChange = changed =>
        {
            onChange?.Invoke(changed);
            // LastChanged is recorded even while loading; only the hand-back to the host is held
            // back.
            LastChanged = changed;
            if (!_loading)
                OnItems?.Invoke(Editor.Items, Editor.InGesture);
        };

        var onSelection = Editor.OnSelection;
        Editor.OnSelection = () =>
        {
            onSelection?.Invoke();
            if (!_loading)
                OnPicked?.Invoke(Editor.Selection);
        };

        Chrome.Refresh();
    }

    /// Makes the board for a recording editor and wires the two together.
    public static VideoBoard For(RecordingEditor editor)
    {
        var board = new VideoBoard(editor.Model.Document.PixelsPerPoint)
        {
            OnItems = editor.MarksDrawn,
            OnGestureEnd = editor.MarksGestureEnded,
            OnUndo = editor.Undo,
            OnRedo = editor.Redo,
            OnDone = editor.EndDrawing,
            OnPicked = ids => editor.Timeline.PickedMarks = ids,
            SpanOf = id => editor.Model.Edit.Marks
                .Where(m => m.Id == id)
                .Select(m => ((double, double)?)((double)m.Start, (double)m.End))
                .FirstOrDefault(),
        };
        board.Editor.NumberSteps = editor.NumberDrawnSteps;
        // The host reads the board's state through these callbacks instead of keeping its own
        // copy.
        editor.CopiedFrom = () => board.Editor.CopiedFrom;
        editor.ClipboardSpans = () => CopiedSpans();
        editor.DrawnSelection = () => board.Editor.Selection;
        editor.LastDrawnChange = () => board.LastChanged;
        editor.OnDrawnMarks = board.Show;
        editor.OnPickMarks = ids =>
        {
            board.Choose(ScratchTool.Select);
            board.Editor.Selection = ids;
        };
        editor.OnSelectMarks = ids =>
            board.Editor.Selection = ids.Where(id => board.Editor.Items.Any(i => i.Id == id)).ToHashSet();
        // Assigned last, after the callbacks are wired, so the overlay refresh sees a fully set up
        // board.
        board.PictureWorld = editor.PictureWorld;
        return board;
    }

    public override bool FixedViewport => true;

    public override bool IsFrozen => Frozen;

    public override string EventNoun => "video editor";

    public override string CopyAllTitle => "";

    public override CGRect? DimArea => _picture;

    /// The marks can't leave the footage.
    public override ScratchPath ClipPath => ScratchPath.Rect(_picture);

    public override IReadOnlyList<CGRect> SnapBoxes => [_picture];

    public override bool ZoomHome() => true;

    public override void ZoomToActualSize(CGPoint anchor)
    {
    }

    /// <summary>
    /// Kind is ignored; every point is held inside the footage rect.
    /// </summary>
    public override CGPoint Clamp(CGPoint w, ScratchKind kind)
    {
        return new CGPoint(
            Math.Clamp(w.X, _picture.MinX, _picture.MaxX),
            Math.Clamp(w.Y, _picture.MinY, _picture.MaxY)
        );
    }

    /// <summary>
    /// Redactions never sample underlying pixels here; they get a 1×1 empty image.
    /// </summary>
    public override BgraImage RedactionPicture(ScratchItem item) => Clear;

    private void Show(IReadOnlyList<ScratchItem> items) => Load(items);

    /// The footage's place in the canvas; assigning it refreshes the overlay.
    public CGRect PictureWorld
    {
        get => _picture;
        set
        {
            // An equal rect returns early, so no overlay refresh or redraw is triggered.
            if (_picture == value) return;
            _picture = value;
            Canvas.RefreshOverlay();
            Host?.Invalidate();
        }
    }

    /// Replaces the marks with the editor's, keeping whatever picks still exist,
    /// without handing them back.
    public void Load(IReadOnlyList<ScratchItem> items)
    {
        // Identical contents return early, so an echo of the board's own edit doesn't reset
        // selection or view.
        if (items.SequenceEqual(Editor.Items)) return;
        // The picks are snapshotted before Load, which may clear them.
        var picked = Editor.Selection.ToHashSet();
        _loading = true;
        // The finally resets the flag even if loading throws, or every later edit would stop
        // reaching the host.
        try { Text.Commit(); Editor.Load(items); }
        finally { _loading = false; }
        Editor.Selection = picked.Where(id => items.Any(i => i.Id == id)).ToHashSet();
        // The surviving picks are sent on explicitly, since the flag suppressed the change notices
        // during the load.
        OnPicked?.Invoke(Editor.Selection);
        Canvas.Sync(false);
    }

    /// Moves the viewport to the footage's scale and origin. Compared coarsely,
    /// so nothing redraws for a tiny wobble.
    public void Place(double scale, CGPoint origin)
    {
        // Written as a negated comparison so NaN is rejected along with zero and negatives.
        if (!(scale > 0))
            return;

        if (Math.Abs(Canvas.Zoom - scale) < 0.000000001
            && Canvas.Origin.DistanceTo(origin) * scale < 0.001)
            return;
        Canvas.SetViewport(origin, scale, byOrigin: true);
    }

    /// Deletes the board's store folder once the editor is gone for good.
    public void TearDown()
    {
        Text.Commit();
        // Cleanup is best effort: a folder that is already gone or locked is left as it is.
        try { Directory.Delete(_folder, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public override IReadOnlyList<ScratchTool> Tools => VideoTools;

    public override char? Key(ScratchTool t) => t switch
    {
        ScratchTool.Select => 'v',
        ScratchTool.Arrow => 'a',
        ScratchTool.Line => 'l',
        ScratchTool.Rectangle => 'r',
        ScratchTool.Ellipse => 'o',
        ScratchTool.Pen => 'p',
        ScratchTool.Eraser => 'e',
        ScratchTool.Text => 't',
        ScratchTool.Step => 'n',
        ScratchTool.Highlight => 'h',
        ScratchTool.Spotlight => 's',
        ScratchTool.Pixelate => 'x',
        ScratchTool.Blur => 'b',
        _ => null,
    };

    public override void Close() => OnDone?.Invoke();

    public override void ClearAll()
    {
        // Nothing to clear, or frozen, returns without an undo step or toast.
        if (Editor.Items.Count == 0 || Frozen) return;
        Text.Commit();
        Editor.Perform(items => items.Clear());
        Editor.SelectNone();
        Changed();
        Chrome.ShowToast("Cleared — Ctrl+Z brings it back", 2.4);
    }

    public override void CopyPicture(bool imageOnly = false, bool quietly = false)
    {
        Text.Commit();
        if (Editor.Selection.Count == 0)
        {
            Beep();
            return;
        }

        // Marks carried by picked containers are copied as well.
        var extra = ScratchContainers.Carried(Editor.Selection, Editor.Items);
        var ids = Editor.Selection.Union(extra).ToHashSet();
        var items = Editor.Items.Where(i => ids.Contains(i.Id)).ToList();

        // A 12-point margin on every side, then rounded out to whole points; at scale 2 a 100×50
        // union becomes a 248×148 pixel image.
        var bounds = items.Select(i => i.Bounds).Aggregate(CGRect.Null, (u, b) => u.Union(b))
            .InsetBy(-12, -12);
        var target = bounds.Integral;

        BgraImage image;
        try
        {
            image = ScratchPictureRenderer.Render(
                items, target, scale: 2, background: null, dark: Canvas.Dark,
                fonts: Editor.Fonts, picture: _ => null, exactInk: true);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
                                  or SharpGenException or OutOfMemoryException
                                  or InvalidOperationException)
        {
            Log.Error("editor", $"couldn't draw the marks: {e.Message}");
            Beep();
            return;
        }

        var png = ScratchPad.Png(image, 2);

        if (imageOnly)
            ScratchPasteboard.Board.WritePicture(png, image);
        else
        {
            var spans = new Dictionary<Guid, (double, double)>();
            foreach (var i in items)
            {
                var span = SpanOf?.Invoke(i.Id);
                // Only marks with a known span are listed; the spans are left out entirely when
                // none is known.
                if (span is { } v) spans[i.Id] = v;
            }
            ScratchPasteboard.Board.WriteItems(ScratchPasteboard.ItemsJson(items), png, image,
                spansJson: spans.Count > 0 ? SpansJson(spans) : null);
        }
        Chrome.ShowToast("Copied what’s picked", 1.6);
    }

    /// The time span each copied mark covers, written beside the items on the
    /// pasteboard as a flat array of id and span pairs.
    public static string SpansJson(IReadOnlyDictionary<Guid, (double Start, double End)> spans)
    {
        var array = new JsonArray();
        foreach (var (id, span) in spans)
        {
            // Ids are written upper-case with hyphens; Guid.TryParse on read accepts either case.
            array.Add(id.ToString("D").ToUpperInvariant());
            array.Add(new JsonObject { ["start"] = span.Start, ["end"] = span.End });
        }
        return array.ToJsonString();
    }

    public static Dictionary<Guid, (double Start, double End)> Spans(string? json)
    {
        var spans = new Dictionary<Guid, (double, double)>();
        if (string.IsNullOrEmpty(json)) return spans;
        // Legacy writers wrote a key/value object — keep reading so an old pasteboard still pastes.
        void Add(string? key, JsonNode? value)
        {
            if (!Guid.TryParse(key, out var id)) return;
            if (value is not JsonObject o) return;
            // A missing or non-numeric start or end drops the entry instead of failing the whole
            // paste.
            if (o["start"]?.GetValue<double>() is not { } s || o["end"]?.GetValue<double>() is not { } e)
                return;
            // Only finite spans with end after start are kept, so a zero-length or reversed span
            // is dropped.
            if (!double.IsFinite(s) || !double.IsFinite(e) || e <= s) return;
            spans[id] = (s, e);
        }
        try
        {
            switch (JsonNode.Parse(json))
            {
                case JsonArray flat:
                    // Read in id/value pairs; a trailing unpaired element is ignored.
                    for (var i = 0; i + 1 < flat.Count; i += 2)
                        Add(flat[i]?.GetValue<string>(), flat[i + 1]);
                    break;
                case JsonObject legacy:
                    foreach (var (key, value) in legacy) Add(key, value);
                    break;
            }
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { }
        return spans;
    }

    public static Dictionary<Guid, (double Start, double End)> CopiedSpans()
        => Spans(ScratchPasteboard.Board.ReadSpans());

    /// <summary>
    /// Copying an arbitrary area isn't offered on this board; it only beeps.
    /// </summary>
    public override void CopyPicture(CGRect area) => Beep();
}
