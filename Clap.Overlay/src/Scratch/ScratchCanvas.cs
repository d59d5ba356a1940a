using System;
using System.Collections.Generic;
using System.Linq;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Drawer;

namespace Clap.Overlay.Scratch;

/// <summary>The view: which part of the desk is on screen, and how big the drawing is drawn.</summary>
/// <remarks>
/// Coordinates come in two flavours:
/// • desk - the world. Items live here.
/// • view - points on screen, origin at the surface's top-left. Mouse positions arrive here.
/// </remarks>
public sealed partial class ScratchCanvas
{
    /// <summary>The height at the top of the view that the drawable band leaves free.</summary>
    private double _topInset;
    private ScratchColor? _surface;

    /// <summary>The margins around the drawable band — top, left, bottom, right in view points.</summary>
    private (double Top, double Left, double Bottom, double Right) _sideInsets;

    public const double EraserRadius = 7;

    public const double EraserFaint = 0.22;

    private Guid? _lastEditing;
    private IDisposable? _sharpen;
    private bool _laserLinked;
    private CGPoint _lastHoldPoint;
    private Guid? _dropTarget;
    private double _pressReach;
    private CGPoint _handleGrab;
    private (double, CGPoint?, CGPoint?)? _zoomTarget;
    private double _lastZoomStep;
    private bool _zoomLinked;

    /// <summary>
    /// The box a rotated image's frame should take so the picture on screen doesn't move: the
    /// offset between the two centres is turned by the item's rotation, and the box moved by however
    /// far that swings it.
    /// </summary>
    public static CGRect Relocated(CGRect rect, ScratchItem original)
    {
        // With no rotation the frame and the picture share their centre, so the box can be used as
        // given.
        if (original.Rotation == 0)
            return rect;
        // The frame turns about its own centre. Moving the box moves that centre, so the unturned
        // offset between the old and new centres lands somewhere else once turned; the box is
        // shifted by the difference to make up for it.
        var from = original.Box.Center;
        var next = rect.Center;
        var swing = new CGPoint(next.X - from.X, next.Y - from.Y);
        var turned = ScratchGeometry.Rotated(swing, original.Rotation, CGPoint.Zero);
        return rect.OffsetBy(turned.X - swing.X, turned.Y - swing.Y);
    }

    /// <summary>Start a crop: show the picture at its full, uncropped frame, with its current box as the crop's draft.</summary>
    public void BeginCrop(ScratchItem item)
    {
        // With no crop the UV rectangle is the whole picture. For a crop of (0.25, 0, 0.5, 1) over
        // a box 100 wide, the full frame is 200 wide and starts 50 left of the box.
        var crop = item.Crop ?? new CGRect(0, 0, 1, 1);
        var width = item.Box.Width / crop.Width;
        var height = item.Box.Height / crop.Height;
        var full = new CGRect(item.Box.MinX - crop.MinX * width, item.Box.MinY - crop.MinY * height, width, height);
        Crop = new ScratchCrop(item.Id, item, full, item.Box);
        // The selection is cleared so selection handles don't draw over the crop handles.
        Editor.SelectNone();
        // This step stays open for the crop: ending it applies the cropped box, cancelling it puts
        // the picture back as it was.
        Editor.Begin();
        // The item is a value, so changing `shown` leaves `item` untouched. The crop keeps `item`
        // as the original to restore or measure against.
        var shown = item;
        // The full frame is moved so the uncropped picture stays where it was on screen under the
        // item's rotation.
        shown.Box = Relocated(full, item);
        shown.Crop = null;
        Editor.Update(items =>
        {
            var i = items.FindIndex(x => x.Id == item.Id);
            if (i >= 0)
                items[i] = shown;
        });
        RefreshOverlay();
    }

    /// <summary>Finish a crop. <paramref name="apply"/> writes the cropped box and UV rectangle as one step; false puts the picture back exactly as it was.</summary>
    public void EndCrop(bool apply)
    {
        var crop = Crop;
        if (crop is null) return;
        Crop = null;
        // A crop closed untouched over an uncropped picture leaves nothing to undo, so its step is
        // cancelled like a discarded one.
        if (apply && (crop.Draft != crop.Original.Box || crop.Original.Crop is not null))
        {
            var draft = crop.Draft; var full = crop.Full;
            var item = crop.Original;
            var uv = new CGRect(
                (draft.MinX - full.MinX) / full.Width,
                (draft.MinY - full.MinY) / full.Height,
                draft.Width / full.Width,
                draft.Height / full.Height);
            // Within 0.0005 of the whole picture counts as uncropped and stores null, so a crop
            // dragged back to the edges leaves no near-identity UV behind.
            item.Crop = Math.Abs(uv.MinX) < 0.0005 && Math.Abs(uv.MinY) < 0.0005 &&
                        Math.Abs(uv.Width - 1) < 0.0005 && Math.Abs(uv.Height - 1) < 0.0005 ? null : uv;
            // Relocated is measured against the original box, so the cropped part stays in place
            // on screen when the item is rotated.
            item.Box = Relocated(draft, crop.Original);
            Editor.Update(items =>
            {
                var i = items.FindIndex(x => x.Id == item.Id);
                if (i >= 0) items[i] = item;
            });
            Editor.End();
        }
        else
        {
            Editor.Cancel();
        }
        // Selection is restored on both paths, since BeginCrop cleared it.
        Editor.Select(new[] { crop.Id });
        // Zeroing the width makes LoadPicture treat the bitmap as too coarse and fetch a fresh one
        // for the new crop.
        if (Visuals.TryGetValue(crop.Id, out var v)) { v.PictureWidth = 0; LoadPicture(v); }
        RefreshOverlay();
    }

    /// <summary>The crop's eight handles, in view space.</summary>
    public List<(ScratchHandle Handle, CGPoint Point)> CropHandles()
    {
        var crop = Crop;
        if (crop is null) return new();
        var r = crop.Draft;
        // Corners go in order top-left, top-right, bottom-right, bottom-left, in picture space
        // mapped through the item's rotation. The handle indices below depend on this order.
        var corners = new[] { new CGPoint(r.MinX, r.MinY), new CGPoint(r.MaxX, r.MinY), new CGPoint(r.MaxX, r.MaxY), new CGPoint(r.MinX, r.MaxY) }
            .Select(p => ToView(crop.Original.World(p))).ToArray();
        var list = new List<(ScratchHandle, CGPoint)>();
        for (var i = 0; i < 4; i++) list.Add((new ScratchHandle.Corner(i), corners[i]));
        // Edge i lies between corner i and corner i+1: 0 is the top, 1 the right, 2 the bottom and
        // 3 the left. Each edge handle sits at that edge's midpoint.
        for (var i = 0; i < 4; i++)
        {
            var a = corners[i]; var b = corners[(i + 1) % 4];
            list.Add((new ScratchHandle.Edge(i), new CGPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2)));
        }
        return list;
    }

    /// <summary>The crop rectangle's four corners in view space.</summary>
    public CGPoint[] CropPolygon(CGRect r)
    {
        var crop = Crop;
        return new[] { new CGPoint(r.MinX, r.MinY), new CGPoint(r.MaxX, r.MinY), new CGPoint(r.MaxX, r.MaxY), new CGPoint(r.MinX, r.MaxY) }
            .Select(p => ToView(crop!.Original.World(p))).ToArray();
    }

    // The drag happens in the picture's own space, so rotation doesn't tilt the frame under it.
    private bool CropMouseDown(CGPoint v)
    {
        var crop = Crop;
        if (crop is null) return false;
        var local = crop.Original.Local(ToWorld(v));
        // A press within 8 view points of a handle grabs it. Handles come before the body, so a
        // handle on the draft's border wins.
        var handle = CropHandles().FirstOrDefault(h => h.Point.DistanceTo(v) <= 8);
        if (handle.Handle is not null) crop.Drag = (handle.Handle, local, crop.Draft);
        else if (crop.Draft.Contains(local)) crop.Drag = (null, local, crop.Draft);
        else { Board.EndCrop(true); return true; }
        return true;
    }

    private void CropMouseDragged(CGPoint v, bool shift)
    {
        if (Crop is not { Drag: { } drag } crop) return;
        var item = crop.Original;
        var local = item.Local(ToWorld(v));
        // The delta is always taken from the press point against the draft at press time, not
        // added step by step, so clamping in one step never builds up drift.
        var delta = new CGPoint(local.X - drag.Point.X, local.Y - drag.Point.Y);
        var r = drag.Start;
        var full = crop.Full;
        // The smallest crop side is in desk points and is never below 8. Zoomed out it grows to
        // keep 12 view points: at zoom 0.5 it is 24, and at zoom 3 it stays 8.
        var g = Math.Max(8, 12 / Zoom);
        switch (drag.Handle)
        {
            case null:
                // Moving the whole draft is clamped per axis so it never leaves the full frame,
                // and its size never changes.
                r = r.OffsetBy(
                    CGMath.Clamp(delta.X, full.MinX - r.MinX, full.MaxX - r.MaxX),
                    CGMath.Clamp(delta.Y, full.MinY - r.MinY, full.MaxY - r.MaxY));
                break;
            case ScratchHandle.Corner { Index: var i }:
                var (l, t, ri, b) = (r.MinX, r.MinY, r.MaxX, r.MaxY);
                // Corners 0 and 3 move the left side, and 0 and 1 move the top. Each side is held
                // inside the full frame and at least g from the opposite side.
                if (i is 0 or 3) l = Math.Min(Math.Max(r.MinX + delta.X, full.MinX), ri - g);
                else ri = Math.Max(Math.Min(r.MaxX + delta.X, full.MaxX), l + g);
                if (i < 2) t = Math.Min(Math.Max(r.MinY + delta.Y, full.MinY), b - g);
                else b = Math.Max(Math.Min(r.MaxY + delta.Y, full.MaxY), t + g);
                r = new CGRect(l, t, ri - l, b - t);
                // Shift keeps the proportions the crop had when the drag began.
                if (shift && drag.Start.Height > 0)
                {
                    var ratio = drag.Start.Width / drag.Start.Height;
                    var h2 = r.Width / ratio;
                    // The top corners keep the bottom edge fixed and the bottom corners keep the
                    // top edge fixed. The width wins, and intersecting with the full frame can
                    // then cut the ratio at the frame's edge.
                    r = i < 2 ? new CGRect(r.MinX, r.MaxY - h2, r.Width, h2) : new CGRect(r.MinX, r.MinY, r.Width, h2);
                    r = r.Intersection(full);
                }
                break;
            case ScratchHandle.Edge { Index: var i }:
                switch (i)
                {
                    // Each edge handle moves only its own side, with the same full-frame and
                    // minimum-size limits as the corners.
                    case 0: { var top = Math.Min(Math.Max(r.MinY + delta.Y, full.MinY), r.MaxY - g); r = new CGRect(r.MinX, top, r.Width, r.MaxY - top); }
                        break;
                    case 1: r = new CGRect(r.MinX, r.MinY, Math.Max(Math.Min(r.MaxX + delta.X, full.MaxX), r.MinX + g) - r.MinX, r.Height); break;
                    case 2: r = new CGRect(r.MinX, r.MinY, r.Width, Math.Max(Math.Min(r.MaxY + delta.Y, full.MaxY), r.MinY + g) - r.MinY); break;
                    default: { var left = Math.Min(Math.Max(r.MinX + delta.X, full.MinX), r.MaxX - g); r = new CGRect(left, r.MinY, r.MaxX - left, r.Height); }
                        break;
                }
                break;
        }
        crop.Draft = r;
        RefreshOverlay();
    }

    private void CropMouseUp()
    {
        // Only the drag ends here; the crop stays open until EndCrop.
        if (Crop is not null) Crop.Drag = null;
    }

    /// <summary>The visual of each item on the desk, by item id.</summary>
    private readonly Dictionary<Guid, ItemVisual> _visuals = new();

    /// <summary>Visuals in item order (bottom → top), rebuilt on structural changes.</summary>
    private List<ItemVisual> _inOrder = new();

    /// <summary>The surface's size in view points; the default is only what it is before the surface reports one.</summary>
    public CGSize Size { get; private set; } = new(1440, 900);

    /// <summary>View points per desk point. 1 is actual size.</summary>
    public double Zoom { get; private set; } = 1.0;
    public bool Dark { get; private set; } = true;
    public ScratchColor Background { get; private set; } = ScratchPalette.Background(true);
    /// <summary>The zoom range to allow.</summary>
    public (double Min, double Max) ZoomRange { get; set; } = ScratchViewport.Zooms;

    private HashSet<Guid> _lastErasing = new();

    /// <summary>Pictures decoded while the board holds the canvas, kept to be applied later.</summary>
    private readonly List<(ItemVisual, BgraImage)> _heldPictures = [];

    /// <summary>Outlines flashed by erasures, in desk points, still fading until their end time (UI thread).</summary>
    public List<(CGRect Rect, double End)> Flashes { get; } = [];

    private CanvasGesture _gesture = new CanvasGesture.None();

    /// <summary>Snapping guides to draw for the in-progress drag.</summary>
    public List<ScratchSnapping.Guide> Guides { get; set; } = new();

    public List<CGPoint> Lasso { get; set; } = new();

    public List<CGPoint> EraserPath { get; } = new();

    /// <summary>
    /// Items the current eraser gesture has passed through: each keeps drawing faintly until the
    /// gesture ends.
    /// </summary>
    public HashSet<Guid> Erasing { get; } = [];

    public List<(CGPoint Point, double Time)> Laser { get; } = new();

    private string _lastGuidesKey = "";

    public Tween DropFade { get; private set; } = Tween.At(1.0);

    public ScratchCanvas(ScratchBoard board)
    {
        Board = board;
        ApplyAppearance();
    }

    public ScratchBoard Board { get; }

    public ScratchEditor Editor => Board.Editor;

    public IReadOnlyDictionary<Guid, ItemVisual> Visuals => _visuals;

    public IReadOnlyList<ItemVisual> InOrder => _inOrder;

    /// <summary>Ask the board to repaint.</summary>
    public void Invalidate() => Board.Invalidate();

    public CGRect Bounds => new(CGPoint.Zero, Size);

    /// <summary>The desk point at the view's top-left corner.</summary>
    public CGPoint Origin { get; private set; }

    /// <summary>The least distance from the view's top to the drawable band.</summary>
    public double TopInset
    {
        get => _topInset;
        set
        {
            if (_topInset == value) return;
            _topInset = value;
            ViewportChanged();
        }
    }

    /// <summary>Called whenever the view moves or zooms.</summary>
    public Action? OnViewport { get; set; }

    /// <summary>
    /// Desk = origin + view / zoom. At zoom 2 with origin (100, 0), view point (40, 40) is desk
    /// point (120, 20).
    /// </summary>
    public CGPoint ToWorld(CGPoint v) => new(Origin.X + v.X / Zoom, Origin.Y + v.Y / Zoom);

    public CGPoint ToView(CGPoint w) => new((w.X - Origin.X) * Zoom, (w.Y - Origin.Y) * Zoom);

    public CGRect ToView(CGRect r)
    {
        var o = ToView(r.Origin);
        return new CGRect(o.X, o.Y, r.Width * Zoom, r.Height * Zoom);
    }

    /// <summary>The drawable band: the view minus its margins.</summary>
    public CGRect CanvasArea
    {
        get
        {
            var (topInset, left, bottom, right) = SideInsets;
            // The top margin is the larger of the two top insets. The band is never narrower or
            // shorter than 1 point, so division by its size stays finite.
            var top = Math.Max(TopInset, topInset);
            return new CGRect(left, top, Math.Max(Size.Width - left - right, 1.0),
                Math.Max(Size.Height - top - bottom, 1.0));
        }
    }

    /// <summary>The margins around the drawable band — top, left, bottom, right. The view centres on the band rather than the whole view.</summary>
    public (double Top, double Left, double Bottom, double Right) SideInsets
    {
        get => _sideInsets;
        set
        {
            if (_sideInsets == value) return;
            _sideInsets = value;
            ViewportChanged();
        }
    }

    /// <summary>Whether ink is drawn exactly; the board decides.</summary>
    public bool ExactInk => Board.ExactInk;

    /// <summary>The desk rectangle currently on screen.</summary>
    public CGRect VisibleWorld
    {
        get
        {
            var area = CanvasArea;
            var o = ToWorld(area.Origin);
            return new CGRect(o.X, o.Y, area.Width / Zoom, area.Height / Zoom);
        }
    }

    public CGPoint Center => ToWorld(new CGPoint(CanvasArea.MidX, CanvasArea.MidY));

    private double ClampZoom(double z) => CGMath.Clamp(z, this.ZoomRange.Min, this.ZoomRange.Max);

    /// <summary>Set the view directly: centre a desk point in the drawable band.</summary>
    public void SetViewport(CGPoint center, double zoom)
    {
        var z = ClampZoom(zoom);
        var area = CanvasArea;
        Zoom = z;
        // The origin is set so that the band's centre, not the view's, lands on the given point.
        Origin = new CGPoint(center.X - area.MidX / z, center.Y - area.MidY / z);
        ViewportChanged();
    }

    /// <summary>Set the view from a desk origin point.</summary>
    public void SetViewport(CGPoint origin, double zoom, bool byOrigin)
    {
        Zoom = ClampZoom(zoom);
        Origin = origin;
        ViewportChanged();
    }

    /// <summary>Zoom towards/away from a view position, keeping the desk point under it fixed (for scroll wheels).</summary>
    public void ZoomTo(double z, CGPoint anchor)
    {
        var under = ToWorld(anchor);
        var clamped = ClampZoom(z);
        // The new origin keeps the desk point under the anchor at the same view position: under =
        // origin + anchor / zoom, solved for origin at the clamped zoom.
        SetViewport(new CGPoint(under.X - anchor.X / clamped, under.Y - anchor.Y / clamped), clamped, true);
    }

    /// <summary>Pan by a view-space delta.</summary>
    public void Pan(CGPoint d) => SetViewport(new CGPoint(Origin.X - d.X / Zoom, Origin.Y - d.Y / Zoom), Zoom, true);

    /// <summary>Track the surface's size as it resizes — keeps the same desk point at the centre.</summary>
    public void SetSize(CGSize size)
    {
        if (size == Size) return;
        // The centre is read before Size changes, since Center depends on the band's size.
        var center = Center;
        Size = size;
        // IsResizing is true only inside this call, and the finally block clears it even if a
        // viewport handler throws.
        IsResizing = true;
        try { SetViewport(center, Zoom); }
        finally { IsResizing = false; }
    }

    public bool IsResizing { get; private set; }

    /// <summary>The scale text items are built at: 1 up to actual size, shrinking as the view zooms in further.</summary>
    public double MarkScale => 1.0 / Math.Max(Zoom, 1.0);

    // Rebuild the text items whose scale no longer matches the zoom; the rest keep theirs.
    private void RescaleMarks()
    {
        var scale = MarkScale;
        IScratchFonts? fonts = null;
        foreach (var v in this.Visuals.Values)
            if (v.Item.Kind == ScratchKind.Text && v.MarkScale != scale)
            {
                // Fonts are fetched only when a text item actually needs rebuilding.
                fonts ??= this.Editor.Fonts;
                v.Update(v.Item, this.Dark, fonts, this.Background, markScale: scale);
                // Bounds depend on the scale, so they are refreshed with it. Otherwise culling
                // would use the old size.
                v.CachedBounds = v.Item.BoundsAt(scale);
            }
    }

    public void ViewportChanged()
    {
        // Marks are rescaled first, so the cull that follows sees their new bounds.
        RescaleMarks();
        Cull();
        Board.ViewportMoved();
        OnViewport?.Invoke();
        ScheduleSharpen();
        Invalidate();
    }

    public void ApplyAppearance(bool? dark = null)
    {
        var wasDark = Dark;
        var old = Background;
        Dark = dark ?? Dark;
        Background = _surface ?? ScratchPalette.Background(Dark);
        // Visuals are rebuilt only when the mode or the background actually changed.
        if (Dark != wasDark || old != Background)
            Sync(true);
        Invalidate();
    }

    /// <summary>
    /// Paint the canvas flat in the given colour instead of the palette's background; null goes back
    /// to the palette.
    /// </summary>
    public void SetSurface(ScratchColor? colour, bool dark)
    {
        _surface = colour;
        ApplyAppearance(dark);
    }

    /// <summary>The accent stroke outlining selected items.</summary>
    public Vortice.Mathematics.Color4 Accent => PadTheme.Accent(Dark);

    /// <summary>Reconcile visuals with the model (call whenever the editor's items change).</summary>
    /// <remarks>
    /// An item's <see cref="ScratchItem"/> is a value, so "same id" isn't "same item": a visual is
    /// updated only when its item's value or the theme differs, or when forced.
    /// </remarks>
    public void Sync(bool force = false)
    {
        var items = this.Editor.Items;
        var fonts = this.Editor.Fonts;
        // A count change already means the order or membership changed. Otherwise any id mismatch
        // below flags it.
        var reordered = items.Count != InOrder.Count;
        var changed = new List<ItemVisual>();
        var next = new List<ItemVisual>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            ItemVisual v;
            // The common case of an unchanged position reuses the visual without a dictionary
            // lookup.
            if (i < InOrder.Count && InOrder[i].Id == item.Id) v = InOrder[i];
            else if (this.Visuals.TryGetValue(item.Id, out var found)) { v = found; reordered = true; }
            else
            {
                v = new ItemVisual(item, this.Dark, fonts, this.Background, ExactInk, MarkScale);
                _visuals[item.Id] = v;
                reordered = true;
                changed.Add(v);
                next.Add(v);
                // A new visual is built from this item and theme already, so the update check is
                // skipped.
                continue;
            }
            if (force || v.Dark != this.Dark || v.Item != item)
            {
                v.Update(item, this.Dark, fonts, this.Background, force, markScale: MarkScale);
                changed.Add(v);
            }
            next.Add(v);
        }
        // With no reorder, every visual still lines up with its item one to one, so none can have
        // been removed and the scan is skipped.
        if (reordered)
            foreach (var (id, v) in this.Visuals.ToArray())
                if (!items.Any(i => i.Id == id)) { v.Dispose(); _visuals.Remove(id); }
        _inOrder = next;

        // Only changed visuals are re-culled and reloaded here; the rest keep what they had.
        var area = CullArea;
        var inView = VisibleWorld;
        foreach (var v in changed)
        {
            var item = v.Item;
            v.CachedBounds = item.BoundsAt(MarkScale);
            v.Faint = Erasing.Contains(v.Id) ? ScratchCanvas.EraserFaint : 1.0;
            Cull(v, area);
            if (item.Kind == ScratchKind.Image || item.Kind.IsRedaction) LoadPicture(v);
            // Changes can only add to what is in sight here. A full recount happens below when
            // items may have gone.
            if (!AnythingInSight && v.CachedBounds.Intersects(inView)) AnythingInSight = true;
        }
        if (!Erasing.SetEquals(_lastErasing))
        {
            // Only the members of the two sets can have changed faintness.
            foreach (var id in Erasing.Union(_lastErasing))
                if (_visuals.TryGetValue(id, out var ev)) ev.Faint = Erasing.Contains(id) ? ScratchCanvas.EraserFaint : 1.0;
            _lastErasing = new HashSet<Guid>(Erasing);
        }

        // When the item being edited changes, re-cull both it and the previous one.
        var editing = Board.Text.EditingId;
        if (editing != _lastEditing)
        {
            foreach (var id in new Guid?[] { editing, _lastEditing })
                if (id is { } g && _visuals.TryGetValue(g, out var gv)) Cull(gv, area);
            _lastEditing = editing;
        }

        // After removals or moves the flag is recounted from scratch, since an item that left may
        // have been the only one in sight.
        if (reordered) AnythingInSight = InOrder.Any(v => v.CachedBounds.Intersects(inView));
        Invalidate();
    }

    /// <summary>Resync just the visuals whose items changed (for gestures, where unrelated items keep their frame).</summary>
    public void Sync(IReadOnlySet<Guid> ids)
    {
        var fonts = this.Editor.Fonts;
        var area = CullArea;
        var inView = VisibleWorld;
        foreach (var id in ids)
            if (this.Visuals.TryGetValue(id, out var v) && this.Editor.Item(id) is { } item)
            {
                v.Update(item, this.Dark, fonts, this.Background, false, markScale: MarkScale);
                v.CachedBounds = item.BoundsAt(MarkScale);
                v.Faint = Erasing.Contains(id) ? ScratchCanvas.EraserFaint : 1.0;
                Cull(v, area);
                if (item.Kind == ScratchKind.Image || item.Kind.IsRedaction) LoadPicture(v);
                if (!AnythingInSight && v.CachedBounds.Intersects(inView)) AnythingInSight = true;
            }
        Invalidate();
    }

    /// <summary>
    /// The desk rectangle items are culled against: the visible desk area plus a border of at least
    /// 200 desk points, wider as the view zooms out.
    /// </summary>
    private CGRect CullArea
    {
        get
        {
            // The border is never below 200 desk points and covers 200 view points once zoomed
            // out: at zoom 0.5 it is 400.
            var border = Math.Max(200.0, 200 / Zoom);
            return VisibleWorld.InsetBy(-border, -border);
        }
    }

    /// <summary>Re-cull everything (after the view moves), noting whether anything is in sight.</summary>
    public void Cull()
    {
        var area = CullArea;
        var visible = VisibleWorld;
        var inView = false;
        foreach (var v in InOrder)
        {
            Cull(v, area);
            if (!inView && v.CachedBounds.Intersects(visible)) inView = true;
        }
        // The flag is only set after the loop, so it is never seen half computed.
        AnythingInSight = inView;
    }

    /// <summary>Cull a single item against the cull area.</summary>
    /// <remarks>The only predicate here, so every path that decides one agrees by construction.</remarks>
    private static void Cull(ItemVisual v, CGRect area) => v.Culled = !v.CachedBounds.Intersects(area);

    /// <summary>Whether any item lies in the visible desk area.</summary>
    public bool AnythingInSight { get; private set; }

    /// <summary>Use a picture item's cached bitmap, fetching a sharper one from the image cache once the view needs more detail than it has (leaving the cached one drawn in the meantime). Items without a source keep none.</summary>
    public void LoadPicture(ItemVisual v)
    {
        if (v.Item.Kind.IsRedaction)
        {
            // A redaction is drawn from the picture under it.
            if (Board.RedactionPicture(v.Item) is { } under) Put(v, under);
            return;
        }
        if (v.Item.Asset is not { } asset) return;
        // Decode only as much of the picture as this zoom shows; the cached bitmap keeps drawing in the meantime.
        var pixels = v.Item.Pixels;
        // Without known pixel dimensions, 1024 is the assumed longest side that the bucket is
        // capped against.
        var natural = (int)Math.Max(pixels?.Width ?? 1024, pixels?.Height ?? 1024);
        var scale = Board.PixelScale;
        var crop = v.Item.Crop ?? new CGRect(0, 0, 1, 1);
        // Desk points per whole picture: a box 100 wide showing half the width covers 200 points
        // of picture.
        var perPoint = Math.Max(v.Item.Box.Width / crop.Width, v.Item.Box.Height / crop.Height);
        // The pixels needed are points × zoom × the board's pixel scale, rounded to a cache bucket
        // no larger than the natural size.
        var need = ScratchImages.Bucket(perPoint * Zoom * scale, natural);
        // A bitmap that is already as sharp or sharper is kept, so zooming out never triggers a
        // decode.
        if (v.PictureWidth >= need) return;
        // The decode lands later: it is taken only while this visual is still the item's and holds a
        // coarser bitmap.
        var sharp = Board.Images.Image(asset, need, image =>
        {
            // The result is dropped if the item was removed or rebuilt since the request, or if a
            // sharper bitmap has already arrived.
            if (!Visuals.TryGetValue(v.Id, out var visual) || !ReferenceEquals(visual, v) || v.PictureWidth >= Math.Max(image.Width, image.Height))
                return;
            // While the board holds the canvas, the decoded picture is queued rather than applied.
            if (Board.HoldsCanvas) { _heldPictures.Add((v, image)); return; }
            Put(v, image);
            Invalidate();
        });
        // A result already in the cache comes back at once and is used without waiting for the
        // callback.
        if (sharp is not null) { Put(v, sharp); return; }
        // Until then, draw the best bitmap the cache already holds.
        if (v.Picture is null && Board.Images.Best(asset) is { } original) Put(v, original);
    }
}
