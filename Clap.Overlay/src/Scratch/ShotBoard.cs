using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct2D1;
using Clap.Core;
using Clap.Media;
using Clap.Platform;

namespace Clap.Overlay.Scratch;

/// <summary>
/// The shot editor, as a board: the picture with marks on it, with its tools, picks, undo and crop.
/// The mark-specific parts (the redacted pictures and the Copy-Picture render) are this board's own.
/// </summary>
public sealed class ShotBoard : EditorBoard
{
    private readonly BgraImage _pixels;
    private readonly ScratchRedactions _redactions;
    private readonly string _folder;
    private ID2D1Bitmap? _dimMask;

    private static readonly ScratchTool[] EditorTools = new List<ScratchTool>
    {
        ScratchTool.Select, ScratchTool.Arrow, ScratchTool.Line,
        ScratchTool.Pen, ScratchTool.Marker, ScratchTool.Eraser, ScratchTool.Text, ScratchTool.Step,
        ScratchTool.Highlight, ScratchTool.Spotlight, ScratchTool.Pixelate, ScratchTool.Blur,
        ScratchTool.Measure
    }.Concat(ScratchTools.Shapes).ToArray();

    public AnnotationCanvasModel Model { get; }

    /// <summary>The marks or the crop changed; the window batches a page rewrite.</summary>
    public Action? OnEdit { get; set; }
    public Action? OnCopyAll { get; set; }
    public Action? OnHideSensitiveText { get; set; }
    public Action? OnCopyText { get; set; }

    /// <summary>Whether text is being picked out of the picture; the words aren't real until it's done.</summary>
    public bool Reading { get; set; }

    public ShotBoard(AnnotationCanvasModel model, BgraImage pixels)
        : this(model, pixels, Path.Combine(Path.GetTempPath(), "Clap Editor", Guid.NewGuid().ToString("N"))) { }

    //  A throwaway store: the marks and undo live here and go when the board is torn down.
    private ShotBoard(AnnotationCanvasModel model, BgraImage pixels, string folder)
        : base(new ScratchEditor(Array.Empty<ScratchItem>(), ScratchPad.Fonts), new ScratchStore(folder, WicScratchImageCodec.Shared))
    {
        Model = model;
        _pixels = pixels;
        _folder = folder;
        _redactions = new ScratchRedactions(pixels, model.PixelScale);
        MakeParts(ScratchChrome.Kind.Editor);
        // The canvas's own limits are effectively lifted, so any scale the model sets is accepted.
        Canvas.ZoomRange = (1e-6, 1e6);

        // The marks freeze against the picture: its own grid, and what the sizes and lines mean.
        Editor.NormalizeItem = item => ScratchPicture.Normalized(item, PictureArea, Model.PixelScale);
        Editor.NormalizePile = ScratchPicture.Ordered;

        // The crop stays in the undo with the marks and the frame changes, so ⌘Z takes it back too:
        // the whole outer state, in one restore instead of a special undo step for each part of it.
        Editor.ReadOutside = () => new Outside(Model.FrameSettings, Model.Crop);
        // Values that aren't an Outside are ignored, leaving the frame and crop as they are.
        Editor.WriteOutside = o => { if (o is Outside s) Model.RestoreOutside(s.Frame, s.Crop); };

        //  A model change is an undo step, after any text being typed is committed.
        Model.RecordStep = () => { Text.Commit(); Editor.RecordStep(); };

        //  The canvas changes by animation, fit on size, or its own zoom keys, so the scroll is resynced
        //  from the model rather than only watching for scrolls.
        Model.Invalidated += SyncViewport;

        //  Every edit is also reported to the window.
        var editChange = Editor.OnChange;
        Editor.OnChange = changed => { editChange?.Invoke(changed); OnEdit?.Invoke(); };
        Chrome.Refresh();
    }

    /// <summary>Drops the dim mask and everything it wrote to disk: the throwaway store.</summary>
    public void TearDown()
    {
        // Stops the zoom glide and commits the text before the mask and folder go away.
        Canvas.StopZoomGlide();
        Text.Commit();
        _dimMask?.Dispose();
        _dimMask = null;
        // Deletion failures are ignored, so teardown always finishes.
        try { Directory.Delete(_folder, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private CGSize ImageSize => Model.ImageSize;

    /// <summary>The picture in picture coordinates: the top-left at zero.</summary>
    public CGRect PictureArea => new(CGPoint.Zero, ImageSize);

    /// <summary>A rectangle flipped from picture coords into canvas-world coords (y-up, origin bottom-left).</summary>
    public CGRect World(CGRect r) => new(r.MinX, ImageSize.Height - r.MaxY, r.Width, r.Height);

    /// <summary>A canvas-world rectangle flipped back into picture coords (captions, redactions).</summary>
    public CGRect ImageRect(CGRect w) => new(w.MinX, ImageSize.Height - w.MaxY, w.Width, w.Height);

    private CGRect ShownWorld => World(Model.Shown);

    public override void SyncViewport()
    {
        double zoom = Model.Scale;
        // Written as !(zoom > 0) so that NaN is caught along with zero and negatives.
        if (!(zoom > 0)) return;     //  before the first layout there's no size to speak of
        //  Scroll origin (offset from the top-left) implied by the canvas pan and zoom.
        var tl = Model.ToView(new CGPoint(0, ImageSize.Height));
        // The scroll origin is the top-left's view position, negated and divided by the zoom. For
        // example, with zoom 2, the top-left at view (100, 500) and a canvas height of 600, the
        // origin is (-50, -50).
        var origin = new CGPoint(-tl.X / zoom, -(Canvas.Size.Height - tl.Y) / zoom);
        // Returns early when the zoom is within 1e-9 and the origin is within a thousandth of a
        // view point, so a resync set off by the canvas's own change doesn't set the same viewport
        // again.
        if (Math.Abs(Canvas.Zoom - zoom) < 1e-9 && Canvas.Origin.DistanceTo(origin) * zoom < 0.001) return;
        Canvas.SetViewport(origin, zoom, byOrigin: true);
    }

    /// <summary>There's no plain pointer tool on this surface: the grab is a pick, the first tool picked.</summary>
    public override IReadOnlyList<ScratchTool> Tools => EditorTools;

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
        ScratchTool.Measure => 'm',
        _ => null
    };

    /// <summary>The shot, in world space: what the spotlight dims around.</summary>
    public override CGRect? DimArea => ShownWorld;

    /// <summary>
    /// The mask is built on first use and reused until TearDown. It is null whenever the picture
    /// has no transparent edges.
    /// </summary>
    public override ID2D1Bitmap? DimMask => Model.HasTransparentEdges ? _dimMask ??= ScratchPictureRenderer.CreateBitmap(_pixels) : null;

    public override CGRect? DimMaskArea => PictureArea;

    /// <summary>The picture: its frame's own edges, or its rectangle.</summary>
    public override ScratchPath ClipPath
    {
        get
        {
            var shown = Model.Shown;
            // An unframed picture clips to its shown rectangle. A framed one clips to the frame's
            // outline at scale 1.
            if (!Model.Framed) return ScratchPath.Rect(World(shown));
            var path = ShowcaseLayout.ScreenPath(Model.FrameSettings, shown, 1);
            return WorldPath(path);
        }
    }

    /// <summary>
    /// Picture coordinates are top-left down, the canvas is bottom-left up: a path flipped across.
    /// </summary>
    private ScratchPath WorldPath(ShowcasePath p) => p switch
    {
        ShowcasePath.Rect r => ScratchPath.Rect(World(r.R)),
        ShowcasePath.RoundedRect r => ScratchPath.RoundedRect(World(r.R), r.Radius, r.Radius),
        ShowcasePath.Oval o => Round(World(o.R)),
        ShowcasePath.RoundedTop t => Rounded(World(t.R), t.Radius, top: true),
        ShowcasePath.RoundedBottom b => Rounded(World(b.R), b.Radius, top: false),
        ShowcasePath.WithHole h => WorldPath(h.Outer),
        _ => ScratchPath.Rect(ShownWorld)
    };

    private static ScratchPath Round(CGRect r)
    {
        var p = new ScratchPath();
        p.AddEllipse(r);
        return p;
    }

    private static ScratchPath Rounded(CGRect r, double radius, bool top)
    {
        // The radius is capped at half the shorter side so the two corners can't overlap. For
        // example, a 10×30 rect asked for radius 8 gets 5.
        radius = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
        var p = new ScratchPath();
        if (top)
        {
            p.MoveTo(new CGPoint(r.MinX, r.MaxY));
            p.AddLine(new CGPoint(r.MinX, r.MinY + radius));
            p.AddCurve(new CGPoint(r.MinX + radius, r.MinY), new CGPoint(r.MinX, r.MinY + radius * 0.4477), new CGPoint(r.MinX + radius * 0.4477, r.MinY));
            p.AddLine(new CGPoint(r.MaxX - radius, r.MinY));
            p.AddCurve(new CGPoint(r.MaxX, r.MinY + radius), new CGPoint(r.MaxX - radius * 0.4477, r.MinY), new CGPoint(r.MaxX, r.MinY + radius * 0.4477));
            p.AddLine(new CGPoint(r.MaxX, r.MaxY));
        }
        else
        {
            p.MoveTo(new CGPoint(r.MinX, r.MinY));
            p.AddLine(new CGPoint(r.MaxX, r.MinY));
            p.AddLine(new CGPoint(r.MaxX, r.MaxY - radius));
            p.AddCurve(new CGPoint(r.MaxX - radius, r.MaxY), new CGPoint(r.MaxX, r.MaxY - radius * 0.4477), new CGPoint(r.MaxX - radius * 0.4477, r.MaxY));
            p.AddLine(new CGPoint(r.MinX + radius, r.MaxY));
            p.AddCurve(new CGPoint(r.MinX, r.MaxY - radius), new CGPoint(r.MinX + radius * 0.4477, r.MaxY), new CGPoint(r.MinX, r.MaxY - radius * 0.4477));
        }
        p.CloseSubpath();
        return p;
    }

    /// <summary>Only the shot to snap against.</summary>
    public override IReadOnlyList<CGRect> SnapBoxes => new[] { ShownWorld };

    /// <summary>Whole pixels only for measuring, since what it reads is counted pixel by pixel.</summary>
    public override CGPoint Clamp(CGPoint w, ScratchKind kind)
    {
        var s = ShownWorld;
        var inside = new CGPoint(Math.Clamp(w.X, s.MinX, s.MaxX), Math.Clamp(w.Y, s.MinY, s.MaxY));
        return kind == ScratchKind.Measure ? ScratchPicture.OnPixel(inside, Model.PixelScale) : inside;
    }

    /// <summary>What's under the mark: the picture itself, whole or (for the rest) as now.</summary>
    public override BgraImage? RedactionPicture(ScratchItem item) => _redactions.Picture(item);

    /// <summary>The pictures behind the redactions.</summary>
    public ScratchRedactions Redactions => _redactions;

    public override void Choose(ScratchTool t)
    {
        // Picking a tool while cropping applies the pending crop.
        if (Model.IsCropping) Model.ApplyCrop();
        base.Choose(t);
    }

    public override void Changed()
    {
        base.Changed();
        OnEdit?.Invoke();
    }

    public override void Escape()
    {
        // While cropping, Escape cancels the crop and goes no further.
        if (Model.IsCropping) { Model.CancelCrop(); return; }
        base.Escape();
    }

    /// <summary>Resets the zoom to the whole picture.</summary>
    public override bool ZoomHome()
    {
        Text.Commit();
        Model.ResetZoom(animated: true);
        return true;
    }

    /// <summary>Whether the picture is frozen: no edits go through.</summary>
    public override bool IsFrozen => Model.IsFrozen;

    /// <summary>Whether the crop tool is up, for the button.</summary>
    public override bool IsCroppingTool => Model.IsCropping;

    /// <summary>The crop is the surface's own.</summary>
    public override bool OffersCrop => true;

    /// <summary>Turn the crop tool on, or off keeping what's been set: the same one keys the button.</summary>
    public override void ToggleCropTool()
    {
        // Frozen: the crop tool can't be turned on or off.
        if (Model.IsFrozen) return;
        Text.Commit();
        if (Model.IsCropping) Model.ApplyCrop();
        else Model.BeginCrop();
    }

    /// <summary>A shot has the redaction tools (the window wires <see cref="HideSensitiveText"/>).</summary>
    public override bool OffersRedact => true;

    public override void HideSensitiveText() => OnHideSensitiveText?.Invoke();

    /// <summary>Whether text is being read, for the busy indicator.</summary>
    public override bool IsReadingText => Reading;

    /// <summary>The reading is the surface's own hook, so its command sits where any other board's would.</summary>
    public override void AddPictureMenuItems(PadMenu menu)
    {
        //  An item goes grey when it can't fire instead of leaving the menu.
        var busy = !Reading && !Model.IsFrozen;
        menu.Add("Copy Text in the Picture", () => OnCopyText?.Invoke(), enabled: busy);
        menu.Add("Hide Emails, Keys and Numbers", () => OnHideSensitiveText?.Invoke(), "Ctrl+Shift+R", enabled: busy);
    }

    /// <summary>Zooms to one picture point per view point, around the middle of the view.</summary>
    public override void ZoomToActualSize(CGPoint anchor)
    {
        // A factor of 1/Scale brings the scale to 1. For example, at scale 0.5 the factor is 2.
        // The Max keeps a zero scale from dividing by zero.
        Model.ZoomBy(1 / Math.Max(Model.Scale, 1e-6), new CGPoint(Model.Area.MidX, Model.Area.MidY), animated: true);
    }

    /// <summary>C is the crop, on the shot itself: a letter with no other meaning there.</summary>
    public override bool KeyDown(PadKey k)
    {
        //  Frozen: every key is swallowed here.
        if (Model.IsFrozen) return true;
        // Only a bare C toggles the crop. With Ctrl, Alt or Shift it falls through.
        if (!k.Ctrl && !k.Alt && !k.Shift && k.Vk == Vk.Letter('c'))
        {
            ToggleCropTool();
            return true;
        }
        return false;
    }

    /// <summary>Whether there's anything to keep or copy: a mark or a framed crop.</summary>
    public bool HasMarks => Editor.Items.Count > 0 || Text.IsEditing || Model.Crop is not null || Model.CropDraft is { } d && d != Model.FullRect;

    public override bool CanUndoNow => !Model.IsFrozen && (Editor.CanUndo || Text.IsEditing || Model.IsCropping);

    public override bool CanRedoNow => !Model.IsFrozen && !Model.IsCropping && Editor.CanRedo;

    public override void Undo()
    {
        //  A backstop so a caller that doesn't gate on IsFrozen can't reach the undo
        //  pipeline, even though CanUndoNow already keeps the menu item greyed out.
        if (Model.IsFrozen) return;
        // While cropping, undo cancels the crop instead of popping an undo step.
        if (Model.IsCropping) { Model.CancelCrop(); return; }
        // An open text edit is committed so that undo takes back the typing as a step.
        if (Text.IsEditing) Text.Commit();
        base.Undo();
    }

    public override void Redo()
    {
        // Redo is refused while cropping, matching CanRedoNow.
        if (Model.IsFrozen || Model.IsCropping) return;
        base.Redo();
    }

    //  Clears every mark in one undo step, so ⌘Z brings them all back.
    public override void ClearAll()
    {
        // An empty board returns without recording an undo step or showing the toast.
        if (Editor.Items.Count == 0) return;
        Text.Commit();
        Editor.Perform(items => items.Clear());
        Editor.SelectNone();
        Changed();
        Chrome.ShowToast("Cleared — Ctrl+Z brings it back", 2.4);
    }

    //  Pixel redactions for whole runs of text: skips anything outside the picture or already
    //  covered by one; one undo takes them all back. Returns how many.
    public int AddRedactions(IEnumerable<CGRect> pixelBoxes)
    {
        //  Frozen: nothing is added.
        if (Model.IsFrozen) return 0;
        Text.Commit();
        double scale = Model.PixelScale;
        var existing = Editor.Items.Where(i => i.Kind == ScratchKind.Pixelate).Select(i => i.Box).ToList();
        var added = new List<ScratchItem>();
        foreach (var pixels in pixelBoxes)
        {
            // Boxes are clipped to the picture in pixels, and anything under one pixel on a side
            // is dropped.
            var clipped = pixels.Intersection(new CGRect(0, 0, Model.PixelWidth, Model.PixelHeight));
            if (clipped.IsNull || clipped.Width < 1 || clipped.Height < 1) continue;
            //  Back to the shot's points, so it lands where the words are.
            var box = new CGRect(clipped.X / scale, clipped.Y / scale, clipped.Width / scale, clipped.Height / scale);
            // A box is skipped only when one existing pixelate mark fully contains it.
            if (existing.Any(e => e.Contains(box))) continue;
            added.Add(new ScratchItem(ScratchKind.Pixelate, default, box, 0, Style(ScratchTool.Pixelate), "", 0, false, null));
        }
        // With nothing added, no undo step is recorded.
        if (added.Count == 0) return 0;
        // All the boxes go in through one Perform call, so one undo removes them all.
        Editor.Perform(items => items.AddRange(added));
        Editor.SelectNone();
        Changed();
        return added.Count;
    }

    /// <summary>Puts marks in, fitted as pasted ones are.</summary>
    public void PlaceForTests(IEnumerable<ScratchItem> items)
    {
        Editor.Perform(list => list.AddRange(items.Select(Editor.Fitted)));
        Canvas.Sync(false);
    }

    public override void CopyPicture(bool imageOnly = false, bool quietly = false)
    {
        Text.Commit();
        // With nothing picked, the whole copy is left to the window.
        if (Editor.Selection.Count == 0) { OnCopyAll?.Invoke(); return; }
        // Items carried by the picked containers are copied with them, so a picked container keeps
        // its contents.
        var ids = new HashSet<Guid>(Editor.Selection.Union(ScratchContainers.Carried(Editor.Selection, Editor.Items)));
        var picks = Editor.Items.Where(i => ids.Contains(i.Id)).ToList();
        var union = picks.Select(i => i.Bounds).Aggregate(CGRect.Null, (u, b) => u.Union(b));
        // A 12-point margin is added on every side, then the area is rounded out to whole points.
        union = union.InsetBy(-12, -12);
        var area = new CGRect(union.X, union.Y, union.Width, union.Height).Integral;
        // Rendered at scale 2, and the PNG below is tagged with the same scale, so the two must
        // change together.
        var pixels = Picture(picks, area, 2);
        // A failed render beeps and leaves the pasteboard untouched.
        if (pixels is null) { Beep(); return; }
        var png = ScratchPad.Png(pixels, 2);
        if (imageOnly) ScratchPasteboard.Board.WritePicture(png, pixels);
        else ScratchPasteboard.Board.WriteItems(ScratchPasteboard.ItemsJson(picks), png, pixels);
        Chrome.ShowToast("Copied what’s picked", 1.6);
    }

    /// <summary>Copying a drawn area isn't offered on a shot.</summary>
    public override void CopyPicture(CGRect area) => Beep();

    /// <summary>The marks drawn into a picture of the area at the scale; null when drawing fails.</summary>
    public BgraImage? Picture(IReadOnlyList<ScratchItem> items, CGRect area, double scale)
    {
        // Bitmaps made for redactions and assets are kept here and disposed in the finally block
        // after the render returns, whether or not it succeeds.
        var made = new List<ID2D1Bitmap1>();
        try
        {
            return ScratchPictureRenderer.Render(items, area, scale, background: null, dark: Canvas.Dark, fonts: Editor.Fonts,
                picture: item =>
                {
                    // A redaction draws the picture under it. Any other item with an asset loads
                    // that asset, capped at 4096. Everything else gets no bitmap.
                    var picture = item.Kind.IsRedaction ? _redactions.Picture(item) : item.Asset is { } a ? Images.ImageNow(a, 4096) : null;
                    if (picture is null) return null;
                    var bitmap = ScratchPictureRenderer.CreateBitmap(picture);
                    made.Add(bitmap);
                    return bitmap;
                });
        }
        catch (Exception x) when (x is COMException or SharpGenException or OutOfMemoryException or InvalidOperationException)
        {
            Log.Error("editor", "couldn't draw the marks: " + x.Message);
            return null;
        }
        finally { foreach (var b in made) b.Dispose(); }
    }

    /// <summary>The state outside the marks that undo restores with them: the frame and the crop.</summary>
    public sealed record Outside(FrameSettings Frame, CGRect? Crop);
}
