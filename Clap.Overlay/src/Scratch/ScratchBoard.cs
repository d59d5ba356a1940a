using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Clap.Core;
using Clap.Media;
using Vortice.Direct2D1;

namespace Clap.Overlay.Scratch;

/// <summary>
/// Interactions on a canvas, shared by the capture overlay and the dock's pad; differences are
/// member overrides, not flags.
/// </summary>
public abstract class ScratchBoard
{
    private bool _colorGesture;

    /// <summary>The window, or null before it exists.</summary>
    public abstract IPadHost Host { get; }

    /// <summary>The tool picked. Per-board — each window has its own.</summary>
    public ScratchTool Tool { get; protected set; } = ScratchTool.Pen;

    /// <summary>The shape tool last picked.</summary>
    public ScratchTool LastShape { get; protected set; } = ScratchTool.Rectangle;

    /// <summary>The last drawing tool.</summary>
    public ScratchTool LastDrawingTool { get; protected set; } = ScratchTool.Pen;

    /// <summary>Each tool's last style, per board.</summary>
    private readonly Dictionary<string, ScratchStyle> _toolStyles = new();

    protected ScratchBoard(ScratchEditor editor, ScratchStore store)
    {
        Editor = editor;
        Store = store;
        Images = new(store);
    }

    /// <summary>
    /// The canvas, text editor and chrome all take the board, so they are built after the
    /// constructor, and callbacks are wired after all three exist.
    /// </summary>
    protected void MakeParts(ScratchChrome.Kind dock = ScratchChrome.Kind.Pad)
    {
        Text = new ScratchTextEditing(this);
        Canvas = new ScratchCanvas(this);
        Chrome = new(this, dock);
        // A null change means the whole canvas resyncs; otherwise only the changed items do.
        Editor.OnChange = changed =>
        {
            if (changed is null) Canvas.Sync(false); else Canvas.Sync(changed);
            Chrome.SetNeedsRefresh();
        };
        Editor.OnSelection = () =>
        {
            Canvas.RefreshOverlay();
            Chrome.SelectionChanged();
        };
        // Zoom or pan moves the bar's zoom display and keeps the text editor on its item.
        Canvas.OnViewport = () => { Chrome.ZoomChanged(); Text.Follow(); };
    }

    public ScratchStore Store { get; }
    public ScratchEditor Editor { get; }
    public ScratchImages Images { get; }
    public ScratchCanvas Canvas { get; private set; } = null!;
    public ScratchTextEditing Text { get; private set; } = null!;
    public ScratchChrome Chrome { get; private set; } = null!;

    public void Invalidate() => Host?.Invalidate();

    /// <summary>Keep the window presenting at vblank until this time.</summary>
    public void AnimateUntil(double until) => Host?.AnimateUntil(until);

    public double PixelScale => Host?.Scale ?? 1;

    public bool CanDraw => true;

    public void SetCursor(nint cursor)
    {
        if (Host is { } host) host.Cursor = cursor;
    }

    public void Beep() => PadServices.Beep.Invoke();

    /// <summary>One anonymous usage event; an empty set where no properties are given.</summary>
    public void Analytics(string name, Dictionary<string, object>? props = null) =>
        PadServices.Analytics.Invoke(name, props ?? new Dictionary<string, object>());

    public virtual bool HoldsCanvas => false;

    public virtual void Changed() => Chrome.Refresh();

    public virtual void ViewportMoved()
    {
    }

    public virtual void Close()
    {
    }

    public virtual bool ToolsStayAfterUse => false;

    public virtual bool LinesStick => true;

    /// <summary>The style a tool's next shape takes — one stored style per tool.</summary>
    public virtual ScratchStyle? StoredStyle(string key) =>
        _toolStyles.TryGetValue(key, out var style) ? style : null;
    public virtual void StoreStyle(ScratchStyle style, string key) => _toolStyles[key] = style;

    public virtual void CopyPicture(bool imageOnly = false, bool quietly = false) => Beep();

    public virtual void BeginCopyArea() => Beep();

    public virtual void CopyPicture(CGRect area) => Beep();

    public virtual string? Save()
    {
        Beep();
        return null;
    }

    public virtual void DragOut() { }

    public virtual void ClearAll()
    {
    }

    public virtual bool CanUndoNow => Editor.CanUndo;
    public virtual bool CanRedoNow => Editor.CanRedo;

    public virtual void Undo()
    {
        Editor.Undo();
        Changed();
        Chrome.SelectionChanged();
    }

    public virtual void Redo()
    {
        Editor.Redo();
        Changed();
        Chrome.SelectionChanged();
    }

    public virtual bool TakesWindowKeys => true;

    public virtual string CopyAllTitle => "Copy Picture of the Pad";

    public virtual string EventNoun => "scratch pad";

    public virtual IReadOnlyList<(string Name, ScratchColor Color)> Palette => ScratchPalette.Colors;

    public virtual void ToggleCropTool()
    {
    }

    public virtual bool IsCroppingTool => false;
    public virtual bool OffersCrop => false;
    public virtual bool OffersRedact => false;

    public virtual void HideSensitiveText()
    {
    }

    public virtual bool IsReadingText => false;

    /// <summary>The tools offered, and their order.</summary>
    public virtual IReadOnlyList<ScratchTool> Tools => ScratchTools.PadTools;

    /// <summary>The key that picks each tool.</summary>
    public virtual char? Key(ScratchTool t) => t.Key;

    public virtual bool ExactInk => false;

    public virtual bool CanvasIsOpaque => true;

    public virtual bool ZoomHome() => false;

    public virtual bool FixedViewport => false;

    public virtual bool PressPicksItems => false;

    public virtual BgraImage? RedactionPicture(ScratchItem item) => null;

    public virtual CGRect? DimArea => null;
    public virtual ID2D1Bitmap? DimMask => null;
    public virtual CGRect? DimMaskArea => DimArea;
    public virtual ScratchPath? ClipPath => null;
    public virtual IReadOnlyList<CGRect> SnapBoxes => [];

    public virtual CGPoint Clamp(CGPoint w, ScratchKind kind) => w;

    public virtual bool MouseDown(CanvasMouse m, CGPoint w) => false;
    public virtual bool MouseDragged(CanvasMouse m, CGPoint w) => false;
    public virtual bool MouseUp(CanvasMouse m, CGPoint w) => false;

    public virtual bool KeyDown(PadKey k) => false;

    public virtual nint? CursorAt(CGPoint v) => null;

    public virtual void AddPictureMenuItems(PadMenu menu)
    {
    }

    public virtual void ZoomToActualSize(CGPoint anchor) => Canvas.GlideZoom(1, anchor);

    /// <summary>Escape cancels one step: text, else a crop, else an area copy, else a gesture,
    /// else a selection, else the board closes.</summary>
    public virtual void Escape()
    {
        // Each press undoes one layer, checked from the most transient state outward; only with
        // nothing to cancel does the board close.
        if (Text.IsEditing) { Text.Commit(); return; }
        if (Cropping is not null) { EndCrop(apply: false); return; }
        if (Canvas.CopyAreaMode)
        {
            Canvas.CopyAreaMode = false;
            Canvas.CopyArea = null;
            Canvas.RefreshOverlay();
            Canvas.UpdateCursor(Canvas.LastPointer);
            return;
        }
        if (Editor.InGesture) { Editor.Cancel(); Canvas.Gesture = new CanvasGesture.None(); Canvas.RefreshOverlay(); return; }
        if (Editor.Selection.Count > 0) { Editor.SelectNone(); return; }
        Close();
    }

    /// <summary>Engage a tool — per-board state, so each window picks its own.</summary>
    public virtual void Choose(ScratchTool t)
    {
        // Any text edit is committed and an open crop is applied before the tool changes, so
        // neither is left dangling under the new tool.
        Text.Commit();
        if (Cropping is not null) EndCrop(apply: true);
        Tool = t;
        if (t.IsShape) LastShape = t;
        if (t.Kind is not null) LastDrawingTool = t;
        // The selection survives only when switching to the select tool.
        if (t != ScratchTool.Select) Editor.SelectNone();
        Canvas.Hovered = null;
        Canvas.HoverHandle = null;
        Canvas.CopyAreaMode = false;
        Canvas.RefreshOverlay();
        Canvas.UpdateCursor(Canvas.LastPointer);
        Chrome.Refresh();
        Chrome.Tooltip.HideNow();
    }

    /// <summary>After a tool has been used, switch to selection unless the tool stays, keeping
    /// what is selected.</summary>
    public virtual void ToolUsed()
    {
        if (Tool.StaysAfterUse || ToolsStayAfterUse) return;
        // Choosing the select tool clears the selection, so it is copied first and put back
        // afterwards.
        var keep = Editor.Selection.ToHashSet();
        Choose(ScratchTool.Select);
        Editor.Selection = keep;
    }

    /// <summary>Copy the edited style onto the tool that would reproduce each edited item, so the
    /// next shape is what the user just made.</summary>
    private void KeepForNextOnes(IReadOnlySet<Guid> ids, Mutation<ScratchStyle> change)
    {
        // Tools are gathered once per style key, so ten edited rectangles store the rectangle
        // style once rather than ten times.
        List<ScratchTool> tools = [];
        // The current tool wins when it draws the item's kind; otherwise the item's style key
        // picks the first drawing tool with that key, and items with no matching tool are skipped.
        foreach (var id in ids)
            if (Editor.Item(id) is { } item
                && (Tool.Kind == item.Kind
                    ? (ScratchTool?)Tool
                    : StyleKeyFor(item) is { } key
                        ? ScratchTools.All.Cast<ScratchTool?>().FirstOrDefault(x => x!.Value.Kind is not null && x.Value.StyleKey == key)
                        : null) is { } found
                && !tools.Any(x => x.StyleKey == found.StyleKey))
                tools.Add(found);
        foreach (var tool in tools)
        {
            var s = Style(tool);
            change(ref s);
            if (!ArrowLostItsHeads(s, tool)) StoreStyle(s, tool.StyleKey);
        }
    }

    /// <summary>An arrow style without heads is stored as the plain line's, and the arrow tool
    /// becomes the line tool.</summary>
    private bool ArrowLostItsHeads(ScratchStyle s, ScratchTool t)
    {
        if (t is not ScratchTool.Arrow || s.StartHead != ScratchHead.None || s.EndHead != ScratchHead.None) return false;
        // A headless arrow is indistinguishable from a plain line, so its style is kept under the
        // line's key rather than the arrow's.
        StoreStyle(s, ScratchTool.Line.StyleKey);
        // If the arrow is the active tool it becomes the line tool, so the next drawing matches
        // the style just stored; the cursor and bar are refreshed to show it.
        if (Tool is ScratchTool.Arrow) { Tool = ScratchTool.Line; LastDrawingTool = ScratchTool.Line; Canvas.UpdateCursor(Canvas.LastPointer); Chrome.Refresh(); }
        else if (LastDrawingTool is ScratchTool.Arrow) LastDrawingTool = ScratchTool.Line;
        // True tells the caller the style was already stored under the line's key and must not
        // also be stored under the arrow's.
        return true;
    }

    /// <summary>The style key of the tool whose style keeps this item's appearance: the arrow's for
    /// a headed line, the plain line's for one without heads, else the first tool of its kind.</summary>
    public static string? StyleKeyFor(ScratchItem item)
    {
        if (item.Kind == ScratchKind.Line)
            return item.Style.StartHead == ScratchHead.None && item.Style.EndHead == ScratchHead.None
                ? ScratchTool.Line.StyleKey : ScratchTool.Arrow.StyleKey;
        foreach (var t in ScratchTools.All)
            if (t.Kind == item.Kind) return t.StyleKey;
        return null;
    }

    /// <summary>The next gesture's style: what the tool last used, else its defaults.</summary>
    public ScratchStyle Style(ScratchTool t)
    {
        var stored = StoredStyle(t.StyleKey);
        var style = stored ?? t.DefaultStyle;
        // An arrow always draws with at least an end head; a stored or default style with no heads
        // gets one, since a headless arrow is stored as the line's style.
        if (t == ScratchTool.Arrow && style.EndHead == ScratchHead.None && style.StartHead == ScratchHead.None) style.EndHead = ScratchHead.Arrow;
        // A line with no stored style never has heads, whatever its default carries.
        if (t == ScratchTool.Line && stored == null) style.EndHead = ScratchHead.None;
        return style;
    }

    /// <summary>The tool whose style the bar edits: the last drawing tool while a non-drawing tool
    /// is current.</summary>
    private ScratchTool StyledTool => Tool.Kind is not null ? Tool : LastDrawingTool;

    /// <summary>What the style bar shows: the text being edited, else the selection's, else the
    /// tool's stored style.</summary>
    public ScratchStyle? ShownStyle
    {
        get
        {
            if (Text.EditingId is { } id && Editor.Item(id) is { } i) return i.Style;
            if (Editor.Selected is { Count: >= 1 } items) return items[0].Style;
            return Style(StyledTool);
        }
    }

    /// <summary>Whether the size group applies: with no selection it does, otherwise when any
    /// selected item is not a picture.</summary>
    public bool SizeApplies =>
        Editor.Selected is not { Count: > 0 } items || items.Any(i => i.Kind != ScratchKind.Image);

    /// <summary>Which bar groups the current state calls for — per kind of what is edited,
    /// selected or about to be drawn.</summary>
    public StyleTarget StyleTargetNow
    {
        get
        {
            ScratchChrome.StyleGroup[] order =
            [
                ScratchChrome.StyleGroup.Fill, ScratchChrome.StyleGroup.Dash, ScratchChrome.StyleGroup.Corners,
                ScratchChrome.StyleGroup.StartHead, ScratchChrome.StyleGroup.EndHead, ScratchChrome.StyleGroup.TextLook,
                ScratchChrome.StyleGroup.Font, ScratchChrome.StyleGroup.Align, ScratchChrome.StyleGroup.Shadow,
                ScratchChrome.StyleGroup.Opacity,
            ];
            HashSet<ScratchChrome.StyleGroup> groups = [];
            var items = Editor.Selected;
            if (Text.EditingId is { } eid && Editor.Item(eid) is { } i)
            {
                Groups(i.Kind, ref groups);
                // Shapes and lines being text-edited also show the font group, since they are
                // holding text.
                if (i.Kind.IsShape || i.Kind is ScratchKind.Line) groups.Add(ScratchChrome.StyleGroup.Font);
            }
            else if (items.Count > 0)
            {
                foreach (var item in items) Groups(item.Kind, ref groups);
                // For a selection, shapes and lines add the font group only when every selected
                // item holds text.
                if (items.All(x => (x.Kind.IsShape || x.Kind is ScratchKind.Line) && !string.IsNullOrEmpty(x.Text)))
                    groups.Add(ScratchChrome.StyleGroup.Font);
            }
            else if (Tool.Kind is { } k) Groups(k, ref groups);
            // Groups always come out in the fixed bar order, whichever kinds added them.
            return new([.. order.Where(groups.Contains)],
                items is [{ Kind: ScratchKind.Image }]);

            static void Groups(ScratchKind kind, ref HashSet<ScratchChrome.StyleGroup> groups)
            {
                switch (kind)
                {
                    case ScratchKind.Freehand or ScratchKind.Bubble:
                        groups.UnionWith([ScratchChrome.StyleGroup.Fill, ScratchChrome.StyleGroup.Dash, ScratchChrome.StyleGroup.Corners, ScratchChrome.StyleGroup.Opacity]);
                        break;
                    case ScratchKind.Rectangle or ScratchKind.Ellipse or ScratchKind.Diamond or ScratchKind.Step:
                        groups.UnionWith([ScratchChrome.StyleGroup.Fill, ScratchChrome.StyleGroup.Dash, ScratchChrome.StyleGroup.Opacity]);
                        break;
                    case ScratchKind.Line:
                        groups.UnionWith([ScratchChrome.StyleGroup.Dash, ScratchChrome.StyleGroup.StartHead, ScratchChrome.StyleGroup.EndHead, ScratchChrome.StyleGroup.Opacity]);
                        break;
                    case ScratchKind.Text:
                        groups.UnionWith([ScratchChrome.StyleGroup.TextLook, ScratchChrome.StyleGroup.Font, ScratchChrome.StyleGroup.Align, ScratchChrome.StyleGroup.Opacity]);
                        break;
                    case ScratchKind.Image:
                        groups.UnionWith([ScratchChrome.StyleGroup.Font, ScratchChrome.StyleGroup.Align]);
                        groups.UnionWith([ScratchChrome.StyleGroup.Corners, ScratchChrome.StyleGroup.Shadow, ScratchChrome.StyleGroup.Opacity]);
                        break;
                }
            }
        }
    }

    /// <summary>The bar's colour: restyles the selection and the tool's next drawing.</summary>
    public void SetColor(ScratchColor c, bool continuing = false)
    {
        ApplyStyle(continuing, (ref ScratchStyle s) => s.Color = c);
        if (!continuing)
            Analytics(EventNoun + " color chosen",
                new Dictionary<string, object>
                { ["palette"] = ScratchPalette.Colors.Any(p => p.Item2 == c) });
    }

    public void SetSize(ScratchSize size) =>
        ApplyStyle(false, (ref ScratchStyle s) => { s.Size = size; s.FontSize = null; });

    public void Restyle(Mutation<ScratchStyle> change) => ApplyStyle(false, change);

    /// <summary>Style edit across the selection and the tool's next drawing. Continuing edits
    /// fold into one undo step.</summary>
    private void ApplyStyle(bool continuing, Mutation<ScratchStyle> change)
    {
        // locked items resist edits
        var selected = Editor.Selection.Where(id => Editor.Item(id) is { Locked: false }).ToHashSet();
        // While text is being edited only that item is restyled, even if other items are selected.
        if (Text.EditingId is { } editing) selected = [editing];
        if (selected.Count > 0)
        {
            // The first continuing edit opens one editor gesture; later continuing edits update
            // inside it, so a whole colour drag undoes in one step.
            if (continuing && !_colorGesture) { Editor.Begin(); _colorGesture = true; }
            if (_colorGesture)
            {
                Editor.Update(items =>
                {
                    for (var i = 0; i < items.Count; i++)
                        if (selected.Contains(items[i].Id)) items[i] = Editor.Restyled(items[i], change);
                });
                // A non-continuing edit that arrives while a gesture is open applies the last
                // change and closes the gesture.
                if (!continuing) { Editor.End(); _colorGesture = false; }
            }
            else Editor.Restyle(selected, change);
            Text.Restyled();
            // Selected items' new style is also remembered for their tools, so the next one drawn
            // matches.
            KeepForNextOnes(selected, change);
        }
        else
        {
            var tool = StyledTool;
            var s = Style(tool);
            change(ref s);
            // With nothing selected the edit only changes the style the tool will draw with next.
            if (!ArrowLostItsHeads(s, tool)) StoreStyle(s, tool.StyleKey);
            Canvas.UpdateCursor(Canvas.LastPointer); // the outline takes what was set
        }
        Changed();
    }

    /// <summary>Paste items, else pictures, else text, centred on <paramref name="w"/>.</summary>
    public void Paste(ScratchClipboardContents contents, CGPoint w, string from = "paste")
    {
        Text.Commit();
        var items = ScratchPasteboard.Items(contents.ItemsJson);
        if (items is { Count: > 0 })
        {
            // The union of all item bounds gives the group's centre; each copy is shifted by the
            // same amount so the group keeps its layout, centred on the point.
            var bounds = items.Select(i => i.Bounds).Aggregate(CGRect.Null, (u, b) => u.Union(b));
            var copies = ScratchEditor.Copies(items, new CGPoint(w.X - bounds.MidX, w.Y - bounds.MidY));
            Editor.NoteCopies(items, copies);
            Editor.Perform(list => list.AddRange(copies));
            var ids = copies.Select(c => c.Id).ToHashSet();
            // Items carried by a pasted container are left out of the selection; only the
            // outermost copies are selected.
            var carried = ScratchContainers.Carried(ids, Editor.Items);
            Choose(ScratchTool.Select);
            Editor.Selection = ids.Except(carried).ToHashSet();
            Canvas.FadeIn(ids);
            Changed();
            return;
        }
        var pictures = ScratchPasteboard.Pictures(contents);
        if (pictures.Count > 0) { InsertPictures(pictures, w, from); return; }
        var t = contents.Text?.Trim();
        if (!string.IsNullOrEmpty(t))
        {
            // at most 5000 text elements, counted as the eye sees them
            if (new StringInfo(t) is { LengthInTextElements: > 5000 } seen)
                t = seen.SubstringByTextElements(0, 5000);
            // The item starts with an empty box at the point; fitting gives it its size, then it
            // is re-centred on the point.
            var item = Editor.Fitted(new ScratchItem(ScratchKind.Text, default,
                new CGRect(w.X, w.Y, 0, 0), 0, Style(ScratchTool.Text), t));
            item.Box = new CGRect(w.X - item.Box.Width / 2, w.Y - item.Box.Height / 2, item.Box.Width, item.Box.Height);
            Editor.Add(item);
            Choose(ScratchTool.Select);
            Editor.Select(item.Id);
            Canvas.FadeIn([item.Id]);
            Changed();
        }
    }

    /// <summary>
    /// Place each picture at <paramref name="w"/>, offset so several don't stack exactly.
    /// </summary>
    public void InsertPictures(IReadOnlyList<ScratchPasteboard.Picture> pictures, CGPoint w, string from)
    {
        var offset = 0d;
        foreach (var picture in pictures)
        {
            var at = new CGPoint(w.X + offset, w.Y + offset);
            // Each later picture moves 28 view pixels down and right, divided by zoom so the step
            // looks the same at any zoom; at zoom 2 that is 14 world units.
            offset += 28 / Canvas.Zoom;
            switch (picture)
            {
                case ScratchPasteboard.Picture.Data d:
                    AddPicture(d.Bytes, d.Dpi, at, from);
                    break;
                case ScratchPasteboard.Picture.File f when ScratchPasteboard.IsVideo(f.Path):
                    // frame decoding is slow, so it runs off the UI thread
                    LaterOnUi<byte[]?>(() =>
                        {
                            var frame = VideoFrames.First(f.Path, 2400);
                            return frame is null ? null : ImageCodec.EncodePng(frame, 1d, null, null, true);
                        },
                        png => { if (png is not null) AddPicture(png, 192, at, from); });
                    break;
                case ScratchPasteboard.Picture.File f:
                    byte[] bytes;
                    // An unreadable or forbidden file beeps and skips that picture; the others
                    // still go in.
                    try { bytes = File.ReadAllBytes(f.Path); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                    { Beep(); break; }
                    AddPicture(bytes, ScratchPasteboard.DpiOf(bytes), at, from);
                    break;
                case ScratchPasteboard.Picture.Web w2:
                    LaterOnUi<byte[]?>(() =>
                        {
                            // A failed or timed-out download yields null and the picture is
                            // silently skipped.
                            try { return Web.GetByteArrayAsync(w2.Url).GetAwaiter().GetResult(); }
                            catch (Exception e) when (e is HttpRequestException
                                or TaskCanceledException or InvalidOperationException) { return null; }
                        },
                        data => { if (data is not null) AddPicture(data, ScratchPasteboard.DpiOf(data), at, "web"); });
                    break;
            }
        }
    }

    /// <summary>
    /// Run work off the current thread and hand the result back to the UI context; without one,
    /// run it inline.
    /// </summary>
    private static void LaterOnUi<T>(Func<T> work, Action<T> done)
    {
        // Without a synchronization context, work and completion run inline on the calling thread.
        if (SynchronizationContext.Current is not { } ui) { done(work()); return; }
        // A failed or faulted task still posts back, with the default result, so the completion
        // always runs on the UI context.
        _ = Task.Run(work).ContinueWith(t => ui.Post(_ => done(t.IsCompletedSuccessfully ? t.Result! : default!), null),
            TaskScheduler.Default);
    }

    public void AddPicture(byte[] data, double dpi, CGPoint w, string from)
    {
        (string Asset, CGSize Pixels) stored;
        // A failed store beeps and adds nothing.
        try { stored = Store.AddAsset(data); }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        { Beep(); return; }
        // Dpi below 96 counts as 96, so pictures are never enlarged; a 192 dpi picture of 800 by
        // 600 pixels becomes 400 by 300 points.
        var inPoints = Math.Max(dpi, 96) / 96;
        var size = new CGSize(stored.Pixels.Width / inPoints, stored.Pixels.Height / inPoints);
        var visible = Canvas.VisibleWorld;
        // The picture is shrunk, never grown, to at most 60% of the visible width and height;
        // sizes below 1 are treated as 1 to avoid dividing by zero.
        var fit = Math.Min(1, Math.Min(visible.Width * 0.6 / Math.Max(size.Width, 1),
                                       visible.Height * 0.6 / Math.Max(size.Height, 1)));
        size = new CGSize(CGMath.Rounded(size.Width * fit), CGMath.Rounded(size.Height * fit));
        // The box is rounded and centred on the point, so the image lands on whole units.
        var item = ScratchItem.Image(stored.Asset, stored.Pixels,
            new CGRect(CGMath.Rounded(w.X - size.Width / 2), CGMath.Rounded(w.Y - size.Height / 2),
                size.Width, size.Height));
        Editor.Add(item);
        Choose(ScratchTool.Select);
        Editor.Select(item.Id);
        Canvas.FadeIn([item.Id]);
        Changed();
        Analytics(EventNoun + " image added", new Dictionary<string, object> { ["from"] = from });
    }

    /// <summary>Insert a capture file at the centre of the view.</summary>
    public void InsertCapture(string path) =>
        InsertPictures([new ScratchPasteboard.Picture.File(path)], Canvas.Center, "dock");

    /// <summary>The picture being cropped, while the crop panel is open.</summary>
    public Guid? Cropping { get; private set; }

    /// <summary>Open the inline crop panel on an unlocked picture.</summary>
    public void BeginCrop(Guid id)
    {
        // Only unlocked pictures can be cropped; any other id is ignored.
        if (Editor.Item(id) is not { Kind: ScratchKind.Image, Locked: false } item) return;
        Text.Commit();
        Cropping = id;
        Canvas.BeginCrop(item);
        Chrome.ShowToast("Drag the edges to crop · Enter to keep it", 2.4);
    }

    /// <summary>Leave the crop panel, keeping the framed part when applying.</summary>
    public void EndCrop(bool apply)
    {
        // Ending a crop with none open does nothing, so Escape and Choose can call it freely.
        if (Cropping is null) return;
        Cropping = null;
        Canvas.EndCrop(apply);
        Changed();
    }

    /// <summary>Show a menu under the anchor, or over it.</summary>
    public void ShowMenu(PadMenu menu, PadView anchor, bool below = false)
    {
        Chrome.Tooltip.HideNow();
        // The anchor's own window is preferred, since the anchor may live in another window than
        // the board.
        if ((anchor.Root.Host ?? Host) is not { } host) return;
        var r = anchor.FrameIn(null);
        // The menu opens 6 units below the anchor's bottom edge, or 4 units above its top.
        var p = host.ToScreen(new CGPoint(r.MinX, below ? r.MaxY + 6 : r.MinY - 4));
        menu.Show(host.Handle, p);
        Invalidate();
    }

    /// <summary>Right-click menu at a view point.</summary>
    public void ShowContextMenu(CGPoint v)
    {
        if (Host is not { } host) return;
        Canvas.ContextMenu(v).Show(host.Handle, host.ToScreen(v));
        Invalidate();
    }

    /// <summary>The swatch popover, placed by the anchor's top and bottom edges.</summary>
    public void ShowColorPicker(ScratchColor current, PadView anchor)
    {
        // Placement uses the anchor's window, but scale and owner come from the board's own
        // window; both must exist.
        if ((anchor.Root.Host ?? Host) is not { } host || Host is not { } board) return;
        var r = anchor.FrameIn(null);
        ColorPicker.Show(current,
            host.ToScreen(new CGPoint(r.MinX, r.MinY)), host.ToScreen(new CGPoint(r.MinX, r.MaxY)),
            board.Scale, board.Handle, SetColor);
    }

    public virtual void TextPlaced()
    {
    }

    /// <summary>Whether the window handle is this board's window or the open colour picker.</summary>
    public bool Owns(nint hwnd) =>
        Host is { } host && hwnd == host.Handle
        || ColorPicker.Current is { } picker && hwnd == picker.Handle;

    private static readonly HttpClient Web = new() { Timeout = TimeSpan.FromSeconds(20) };

    public sealed record StyleTarget(IReadOnlyList<ScratchChrome.StyleGroup> Groups, bool SingleImage);
}
