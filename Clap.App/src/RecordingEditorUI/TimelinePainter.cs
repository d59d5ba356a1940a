/*
 * Paints a RecordingTimeline and its editor model into a Win2D drawing session. Positions arrive
 * in timeline coordinates with the origin at bottom-left and are flipped into canvas dips by D and
 * Y, which read the height kept in _h. Draw must run first: it stores the timeline and height that
 * every helper reads. It then paints in a fixed order (ruler, film row, clips, slow bars, click
 * dots, webcam keyframes, zoom well, marks, ghosts, moving clip, snap guide and marquee), so later
 * items sit on top of earlier ones. Grooves, bars and mark labels go through the SlicedArt cache
 * unless DrawsDirectly is set. Text layouts, gradient brushes and mark icons are cached per
 * instance, and DrawPlayhead works in canvas dips on its own.
 */
using Clap.Core;
using Clap.Overlay.Scratch;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using System.Numerics;
using Windows.UI.Text;
using FontWeights = Microsoft.UI.Text.FontWeights;
using RectF = Windows.Foundation.Rect;
using SizeF = Windows.Foundation.Size;

namespace Clap.App.RecordingEditorUI;

/// <summary>Draws a <see cref="RecordingTimeline"/> to dips: same coordinate system, same colours.</summary>
internal sealed class TimelinePainter : IDisposable
{
    /// <summary>The marker yellow.</summary>
    public static readonly Rgba Yellow = new(1.0, 0.8392156862745098, 0.0392156862745098, 1);
    /// <summary>The slow-bar tint, shared with <see cref="RecordingTimeline"/>'s hit-testing.</summary>
    public static readonly Rgba SlowColor = new(RecordingTimeline.SlowColor.Item1, RecordingTimeline.SlowColor.Item2, RecordingTimeline.SlowColor.Item3, 1);
    /// <summary>The mark tint.</summary>
    public static readonly Rgba MarkColor = new(RecordingTimeline.MarkColor.Item1, RecordingTimeline.MarkColor.Item2, RecordingTimeline.MarkColor.Item3, 1);
    /// <summary>The dark filmstrip well.</summary>
    public static readonly Rgba Well = Rgba.Gray(15.0 / 255);
    /// <summary>The panel the timeline sits on.</summary>
    public static readonly Rgba PanelColor = Rgba.Gray(30.0 / 255);

    /// <summary>Draws to dips, from a draw handler that already shares its device.</summary>
    public TimelinePainter(ICanvasResourceCreator device) { _device = device; _art = new(device); _tabular.AddFeature(CanvasTypographyFeatureName.TabularFigures, 1u); }

    /// <summary>Segoe UI Variable Text when installed, otherwise Segoe UI.</summary>
    private static readonly string UiFamily =
        Installed("Segoe UI Variable Text") ? "Segoe UI Variable Text" : "Segoe UI";

    /// <summary>True when the installed font collection names the family.</summary>
    private static bool Installed(string family)
    {
        // Any exception while listing the system families counts as not installed, so the fallback
        // family is chosen instead of the static initializer failing.
        try { return CanvasTextFormat.GetSystemFontFamilies().Contains(family, StringComparer.OrdinalIgnoreCase); }
        catch { return false; }
    }
    /// <summary>
    /// Wrapping is off so each layout is a single line; Text reads only LineMetrics[0].
    /// </summary>
    private static CanvasTextFormat Format(string family, float size, FontWeight weight) =>
        new() { FontFamily = family, FontSize = size, FontWeight = weight, WordWrapping = CanvasWordWrapping.NoWrap };
    /// <summary>The text styles this timeline draws with.</summary>
    public enum Font { Ruler, Label, Hint, Badge, Tortoise, StepNumber }
    /// <summary>
    /// Both constants are fractions of the font size: for the 11-dip Label font the line height is
    /// about 13.13 dips and the descender about 2.65 dips.
    /// </summary>
    private const double SfLineHeight = 1.1933, SfDescender = 0.2412;
    /// <summary>
    /// Twelve dips serve as the step symbol's box, the spare room the tortoise label needs, the
    /// end-slice depth of wide bars and the cap on grip height.
    /// </summary>
    private const double StepCircle = 12;
    private readonly ICanvasResourceCreator _device;
    private readonly SlicedArt _art;
    /// <summary>
    /// Entries are disposed when the cache is cleared, so callers use a returned layout at once and
    /// never dispose it themselves.
    /// </summary>
    private readonly Dictionary<(string Text, Font Font), CanvasTextLayout> _layouts = [];
    /// <summary>
    /// One brush per colour pair; Gradient rewrites its end points on every call, so the same brush
    /// serves any rectangle.
    /// </summary>
    private readonly Dictionary<(Windows.UI.Color From, Windows.UI.Color To), CanvasLinearGradientBrush> _gradients = [];
    /// <summary>
    /// Dash pattern shared by the landing outline and the add-zoom ghost.
    /// </summary>
    private readonly CanvasStrokeStyle _dash = new() { CustomDashStyle = [4, 3] };
    private readonly CanvasStrokeStyle _round = new() { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round, LineJoin = CanvasLineJoin.Round };
    /// <summary>
    /// Tabular figures are applied only to ruler layouts, so every digit has the same advance and
    /// time labels keep their widths as values change.
    /// </summary>
    private readonly CanvasTypography _tabular = new();
    /// <summary>
    /// Height used to flip y; Draw sets it to the timeline height and DrawComposed swaps in 20
    /// while it paints a mark label.
    /// </summary>
    private double _h;
    /// <summary>
    /// Null until the first Draw; DrawThumbnails, DrawRuler and DrawHint read it, so they must only
    /// run inside Draw.
    /// </summary>
    private RecordingTimeline _t = null!;
    /// <summary>
    /// Device scale from Look, clamped to 1 when non-positive, handed to the art cache and used to
    /// snap mark labels to pixels.
    /// </summary>
    private double _scale = 1;
    /// <summary>The art slots are skipped and every piece is drawn inline.</summary>
    public bool DrawsDirectly { get; set; }
    /// <summary>Mark icons per (tool, scale), including the absence of one.</summary>
    private readonly Dictionary<(string Key, double ContentsScale), (CanvasBitmap Image, RectF Bounds)?> _icons = [];

    /// <summary>
    /// Static, so every painter shares the same formats; sizes are in dips.
    /// </summary>
    private static readonly Dictionary<Font, CanvasTextFormat> Formats = new()
    {
        [Font.Ruler] = Format(UiFamily, 10, FontWeights.Normal),
        [Font.Label] = Format(UiFamily, 11, FontWeights.SemiBold),
        [Font.Hint] = Format(UiFamily, 11, FontWeights.Medium),
        [Font.Badge] = Format(UiFamily, 10, FontWeights.Bold),
        [Font.Tortoise] = Format("Segoe UI Emoji", 11, FontWeights.Normal),
        [Font.StepNumber] = Format(UiFamily, 7.5f, FontWeights.Bold),
    };
    private static double FontSize(Font f) => Formats[f].FontSize;

    /// <summary>One layout per (text, font), dropped wholesale once the cache grows large.</summary>
    private CanvasTextLayout Layout(string text, Font font)
    {
        // A hit returns the cached object itself.
        if (_layouts.TryGetValue((text, font), out var l)) return l;
        // Bounded cache: past 400 entries every layout is disposed and the whole dictionary
        // emptied before the new one is added, rather than evicting one at a time.
        if (_layouts.Count > 400) { foreach (var d in _layouts.Values) d.Dispose(); _layouts.Clear(); }
        // The 10,000 by 1,000 box is far larger than any label, so the layout is never constrained
        // and LayoutBounds gives the natural width.
        l = new(_device, text, Formats[font], 10_000, 1000) { Options = CanvasDrawTextOptions.Default };
        // Tabular figures over the full string, ruler text only.
        if (font == Font.Ruler) l.SetTypography(0, text.Length, _tabular);
        return _layouts[(text, font)] = l;
    }

    /// <summary>
    /// Measures the advance box rather than the ink, and creates and caches the layout as a side
    /// effect.
    /// </summary>
    private double Width(string text, Font font) => Layout(text, font).LayoutBounds.Width;

    private static double LineHeight(Font font) => SfLineHeight * FontSize(font);

    /// <summary>What a draw reads besides the timeline: accent, frame aspect, thumbnails, the pressed state and the device scale.</summary>
    public readonly record struct Look(Rgba Accent, double Aspect, Clap.Core.Filmstrip<CanvasBitmap>? Strip, bool Pressed, double Scale = 1);

    /// <summary>The decoded thumbnails of the film row, each with its time.</summary>
    private List<(double T, CanvasBitmap Image)> Thumbnails(RecordingTimeline t, EditSequence seq, Look look)
    {
        var list = new List<(double, CanvasBitmap)>();
        var strip = look.Strip;
        // An empty list when there is no strip; writing !(Aspect > 0) also rejects NaN as well as
        // zero and negative aspects.
        if (strip is null || !(look.Aspect > 0)) return list;
        // Slots come from the scale, film row height, aspect and sequence; a slot whose image is
        // not decoded yet is left out instead of drawn blank.
        foreach (var slot in Clap.Core.Filmstrip<CanvasBitmap>.Slots(t.Scale, t.FilmRow.Height, look.Aspect, seq))
            if (strip.Image(slot) is { } img) list.Add((slot.T, img));
        return list;
    }

    /// <summary>The thumbnail row for one clip, hung on <paramref name="from"/> when given so a moved clip keeps its frames.</summary>
    private void DrawThumbnails(CanvasDrawingSession ds, CGRect r, int i, CGRect? from, List<(double T, CanvasBitmap Image)> thumbs, EditSequence seq, double aspect)
    {
        // Each thumbnail is row-high and aspect-wide: a 40-dip row at aspect 16/9 gives about 71.1
        // dips.
        if (thumbs.Count == 0) return;
        double w = r.Height * aspect;
        // Shift of r against its placed rect; zero when from is null, and for the lifted clip it
        // carries the frames along with the body.
        double dx = r.MinX - (from ?? r).MinX;
        var pl = seq.Placed[i];
        foreach (var (time, img) in thumbs)
        {
            // Keeps only frames inside the placed clip's time span, tested with a 1e-6 tolerance
            // at both ends, so a frame at End belongs to the next clip.
            if (time < pl.Start - 1e-6 || time >= pl.End - 1e-6) continue;
            double x = _t.Scale.X(time) + dx;
            // Frames wholly outside r are skipped; partly visible ones are drawn and clipped by
            // the caller's rounded layer.
            if (x + w < r.MinX || x > r.MaxX) continue;
            ds.DrawImage(img, D(new(x, r.MinY, w, r.Height)), img.Bounds, 1f, CanvasImageInterpolation.Linear);
        }
    }

    /// <summary>
    /// Paints the whole timeline for one frame. The order below is the stacking order.
    /// </summary>
    public void Draw(CanvasDrawingSession ds, RecordingTimeline t, RecordingEditorModel m, Look look)
    {
        // Must come first: D, Y, Text and the other helpers read _t and _h.
        _t = t; _h = t.Height;
        // A non-positive Look.Scale falls back to 1.
        _scale = look.Scale > 0 ? look.Scale : 1;
        // Grayscale text antialiasing for text drawn straight on ds; Shadowed sets the same on its
        // command lists.
        ds.TextAntialiasing = CanvasTextAntialiasing.Grayscale;
        var edit = m.Edit; var seq = m.Sequence; var s = t.Scale;
        // Whole-timeline bounds used to clip the hint and the marquee.
        var fullRow = new CGRect(0, 0, t.Width, t.Height);
        var thumbs = Thumbnails(t, seq, look);
        DrawRuler(ds);
        var fr = t.FilmRow;
        // The film row groove: InsetBy gets s.Inset - 1 across and -2 vertically, with corner
        // radius 7.
        Groove(ds, fr.InsetBy(s.Inset - 1, -2), 7);
        var clipSel = m.ClipSelectionSet;
        // Slow pieces are computed once and used twice: to tint clip bodies and to draw the slow
        // bars later.
        var slows = edit.SlowMos.Select(spot => (Spot: spot, Shown: t.Pieces(spot))).ToList();
        // Keeps clips whose rect overlaps 0..Width horizontally; a rect that only touches an edge
        // still counts.
        var clips = Enumerable.Range(0, seq.Placed.Count)
            .Select(i => (Index: i, Rect: t.RectOfClip(i)))
            .Where(c => c.Rect.MaxX >= 0 && c.Rect.MinX <= t.Width)
            .ToList();
        // One shadow under all visible clips.
        ShadowOnly(ds, c =>
        {
            // Every visible clip's shadow is painted before any body, so no shadow falls onto a
            // clip that is already drawn.
            foreach (var (_, r) in clips) c.FillRoundedRectangle(D(r), 5, 5, Rgba.Black.Color);
        }, Rgba.Black.WithAlpha(0.55), 1, 1);
        foreach (var (i, r) in clips)
        {
            var pl = seq.Placed[i];
            // The clip being dragged stays in place but is dimmed; its lifted copy is painted near
            // the end of Draw.
            bool dragged = t.MovingClip is { } moving && moving.Id == pl.Clip.Id;
            var container = D(r);
            // Grey base that shows wherever thumbnails leave gaps.
            ds.FillRoundedRectangle(container, 5, 5, Rgba.Gray(0.2).Color);
            using (var body = RoundedGeometry(r, 5))
            using (ds.CreateLayer(1, body))
            {
                // Thumbnails, slow tint, sheen and dimming all sit inside this layer, so they stay
                // within the 5-dip rounded corners.
                DrawThumbnails(ds, r, i, null, thumbs, seq, look.Aspect);
                // Slow rows over the body, full height.
                foreach (var (spot, shownPieces) in slows)
                    foreach (var (piece, pr) in shownPieces)
                        if (piece.ClipIndex == i)
                            ds.FillRectangle(D(new(pr.MinX, r.MinY, pr.Width, r.Height)), SlowColor.WithAlpha(m.SlowMoSelection == spot.Id ? 0.24 : 0.16).Color);
                // Sheen at the clip's own bottom.
                var progress = D(new(r.MinX, r.MaxY - 10, r.Width, 10));
                // The gradient runs from 14% white at the top of the 10-dip band to clear at the
                // clip's bottom edge.
                ds.FillRectangle(progress, Gradient(Rgba.White.WithAlpha(0.14), Rgba.Clear, progress));
                // Dimming.
                if (dragged) ds.FillRectangle(container, Rgba.Black.WithAlpha(0.6).Color);
                else if (t.Hovered is RecordingTimeline.Hit.Clip c && c.Id == pl.Clip.Id) ds.FillRectangle(container, Rgba.White.WithAlpha(0.08).Color);
            }
            // Drawn after the layer closes so the hairline is not clipped by it.
            ds.DrawRoundedRectangle(container, 5, 5, Rgba.Black.WithAlpha(0.5).Color, 0.5f);
            // Trim edge under the pointer.
            if (t.Hovered is RecordingTimeline.Hit.ClipEdge e && e.Id == pl.Clip.Id && !clipSel.Contains(pl.Clip.Id))
                ds.FillRoundedRectangle(D(new(e.Left ? r.MinX : r.MaxX - 4, r.MinY, 4, r.Height)), 2, 2, Yellow.WithAlpha(0.85).Color);
            // Selection: yellow ring + edge handles.
            if (clipSel.Contains(pl.Clip.Id))
            {
                // The ring is inset 1 dip with radius 4, so the 2-dip stroke stays inside the
                // clip's 5-dip corners.
                var ring = D(r.InsetBy(1, 1));
                // A yellow glow: blur 4 and no downward offset.
                Shadowed(ds, c => c.DrawRoundedRectangle(ring, 4, 4, Yellow.Color, 2), Yellow.WithAlpha(0.45), 4, 0);
                // Two 7-dip handles flush with each end; each gets a light-to-dark gradient, a
                // hairline and a centred 1.5 by 14 dark notch.
                foreach (var x in new[] { r.MinX, r.MaxX - 7 })
                {
                    var handle = new CGRect(x, r.MinY, 7, r.Height);
                    var handleDevice = D(handle);
                    ds.FillRoundedRectangle(handleDevice, 3.5f, 3.5f,
                        Gradient(Yellow.Blended(0.25, Rgba.White), Yellow.Blended(0.1, Rgba.Black), handleDevice));
                    ds.DrawRoundedRectangle(handleDevice, 3.5f, 3.5f, Rgba.Black.WithAlpha(0.3).Color, 0.5f);
                    ds.FillRoundedRectangle(D(new(handle.MidX - 0.75, handle.MidY - 7, 1.5, 14)), 0.75f, 0.75f, Rgba.Black.WithAlpha(0.45).Color);
                }
            }
            // Badges go last in each clip so they sit above the ring and the handles.
            DrawBadges(ds, pl.Clip, r);
        }
        // Slow markers, section by section.
        foreach (var (spot, shownPieces) in slows)
        {
            // Slow-motion selection is a single id, unlike the zoom selection set.
            bool sel = m.SlowMoSelection == spot.Id;
            var hovered = t.Hovered is RecordingTimeline.Hit.SlowMo h && h.Id == spot.Id
                || t.Hovered is RecordingTimeline.Hit.SlowMoEdge e && e.Id == spot.Id;
            // The label anchor is chosen from all pieces, including off-screen ones; if the widest
            // piece is skipped as off-screen, no label is drawn.
            var anchorBar = Widest(shownPieces);
            foreach (var (piece, r) in shownPieces)
            {
                if (r.MaxX < 0 || r.MinX > t.Width) continue;
                // Slow bars use radius 4; the grips tuple says which of the spot's real ends this
                // piece carries.
                DrawBar(ds, r, SlowColor, 4, sel, hovered, (piece.HasStart, piece.HasEnd));
                if (r == anchorBar) DrawSlowLabel(ds, spot.Speed, r, sel);
            }
        }
        // Click dots in the film row's top strip.
        foreach (var clickTime in t.ClickTimes)
        {
            // Dots whose centre lies off the visible width are skipped.
            double x = s.X(clickTime);
            if (x < 0 || x > t.Width) continue;
            // Centred 6 dips above fr.MinY in timeline coordinates.
            var bar = V(x, Y(fr.MinY + 3 + 3));
            // A 4-dip dark disc under a 3-dip white one, which leaves a 1-dip dark ring.
            ds.FillEllipse(bar, 4, 4, Rgba.Black.WithAlpha(0.5).Color);
            ds.FillEllipse(bar, 3, 3, Rgba.White.Color);
        }
        // Webcam keyframes: hold bar + diamond.
        foreach (var (time, hold) in t.WebcamKeyframeMarks)
        {
            double x = s.X(time);
            // The 8-dip margin keeps diamonds whose centres sit just past an edge partly visible.
            if (x < -8 || x > t.Width + 8) continue;
            double cy = fr.MaxY + 1;
            // A hold time draws a 2-dip bar from the hold (clamped at 0) to the keyframe; its
            // width clamps to zero when the hold lies right of the keyframe.
            if (hold is double h)
            {
                double hx = Math.Max(s.X(h), 0);
                ds.FillRoundedRectangle(D(new(hx, cy - 1, Math.Max(x - hx, 0), 2)), 1, 1, Rgba.White.WithAlpha(0.45).Color);
            }
            // A 6-dip dark diamond under a 4.5-dip white one, which gives an outline.
            using (var d1 = Diamond(new(x, cy), 6)) ds.FillGeometry(d1, Rgba.Black.WithAlpha(0.6).Color);
            using (var d2 = Diamond(new(x, cy), 4.5)) ds.FillGeometry(d2, Rgba.White.Color);
        }

        // Zoom well.
        var zr = t.ZoomRow;
        // The zoom groove: inset s.Inset - 3 across and nothing vertically, radius 9.
        Groove(ds, zr.InsetBy(s.Inset - 3, 0), 9);
        foreach (var spot in edit.Zooms)
        {
            // Zoom selection is a set, so several zooms can show as selected together.
            bool sel = m.ZoomSelection.Contains(spot.Id);
            var hovered = t.Hovered is RecordingTimeline.Hit.Zoom zh && zh.Id == spot.Id
                || t.Hovered is RecordingTimeline.Hit.ZoomEdge ze && ze.Id == spot.Id;
            var shown2 = t.Pieces(spot);
            var anchor2 = Widest(shown2);
            foreach (var (piece, r) in shown2)
            {
                if (r.MaxX < 0 || r.MinX > t.Width) continue;
                // Zoom bars take the caller's accent colour and radius 6.
                DrawBar(ds, r, look.Accent, 6, sel, hovered, (piece.HasStart, piece.HasEnd));
                if (r != anchor2) continue;
                string label = RecordingTimeline.DepthLabel(spot.Scale);
                // The depth label goes only on the widest piece, and only with 8 dips to spare.
                if (Width(label, Font.Label) + 8 < r.Width)
                    CentredText(ds, label, Font.Label, r, Rgba.White.WithAlpha(sel ? 1 : 0.85), true);
            }
        }
        if (t.ShowsEmptyZoomHint) DrawHint(ds, "+  Point here and click to add a zoom", zr, fullRow);
        var marks = t.MarksRow;
        // The marks row is painted only when it has height. It receives the raw look.Scale, which
        // is used to rasterise mark icons.
        if (marks.Height > 0) DrawMarks(ds, t, look.Scale);
        // Ghost of the zoom about to be added.
        if (t.AddGhost is { } ghost && !look.Pressed)
            foreach (var (_, pr) in t.Pieces(ghost)) DrawGhost(ds, pr, "+ Zoom", 6);
        // Moving clip: lifted body with its frames, accent outline, insertion gauge.
        if (t.MovingClip is { } mc)
        {
            // A moving clip whose id is no longer in the sequence draws nothing.
            var index = IndexOf(seq, mc.Id);
            if (index >= 0)
            {
                var r0 = t.RectOfClip(index);
                // The lifted body starts at Anchor - Start (Anchor 300 and Start 40 put it at x
                // 260) and is 3 dips taller at each edge.
                var r = new CGRect(mc.Anchor - mc.Start, r0.MinY - 3, r0.Width, r0.Height + 6);
                var rd = D(r);
                using (var shape = RoundedGeometry(r, 6))
                using (ds.CreateLayer(1, shape))
                {
                    ds.FillRectangle(rd, Rgba.Gray(0.22).Color);
                    // r0 is passed as from so the frames move with the lifted body instead of
                    // staying at the clip's sequence position.
                    DrawThumbnails(ds, r, index, r0, thumbs, seq, look.Aspect);
                }
                ds.DrawRoundedRectangle(rd, 6, 6, look.Accent.Color, 2);
                // The insertion gauge is a 3-dip accent bar centred on the drop x, spanning the
                // film row plus 4 dips each way.
                if (t.DropX(mc.Handling, mc.Id) is { } gx)
                    ds.FillRoundedRectangle(D(new(gx - 1.5, fr.MinY - 4, 3, fr.Height + 8)), 1.5f, 1.5f, look.Accent.Color);
            }
        }
        // Snap guides and rubber band.
        if (t.SnapGuideLine is { } g) ds.FillRectangle(D(g), Yellow.WithAlpha(0.9).Color);
        // The marquee is clipped to the timeline bounds.
        if (t.CurrentMarquee is { } m3) DrawMarquee(ds, m3, fullRow);
    }

    /// <summary>The ruler strip: a tick and its time label per major tick, with three minor ticks between.</summary>
    private void DrawRuler(CanvasDrawingSession ds)
    {
        var r = _t.RulerRow;
        // Minor ticks split this interval into quarters: for each major tick the loop adds time +
        // minor * k / 4 for k = 1 to 3.
        double minor = _t.Scale.TickInterval(64);
        foreach (var (time, x, label) in _t.RulerTicks())
        {
            // Major tick: 1 by 6 dips at the ruler's bottom edge in timeline coordinates.
            ds.FillRectangle(D(new(x, r.MinY, 1, 6)), Rgba.White.WithAlpha(0.3).Color);
            // A label is drawn only if it ends inside the timeline width, so the last label is
            // never cut off.
            if (x + 3 + Width(label, Font.Ruler) <= _t.Width)
                Text(ds, label, Font.Ruler, x + 3, r.MinY + 3, Rgba.White.WithAlpha(0.55));
            for (int k = 1; k < 4; k++)
            {
                double qx = _t.Scale.X(time + minor * k / 4);
                // Minor ticks past the right edge are skipped.
                if (qx < _t.Width) ds.FillRectangle(D(new(qx, r.MinY, 1, 3)), Rgba.White.WithAlpha(0.15).Color);
            }
        }
    }

    /// <summary>
    /// Paints the marks well. Rest bars go first, then landing outlines, then dragged bars, all
    /// clipped to the well's rounded shape; an inner shadow is added when the well is scrolled.
    /// </summary>
    private void DrawMarks(CanvasDrawingSession ds, RecordingTimeline t, double scale)
    {
        var r = t.MarksWell;
        Groove(ds, r, 9);
        var bars = t.ShownBars();
        var maxW = new Dictionary<Guid, double>();
        // Widest visible piece per mark, used to pick the one piece that carries its label.
        foreach (var b in bars) maxW[b.Mark.Id] = Math.Max(maxW.GetValueOrDefault(b.Mark.Id), b.Rect.Width);
        var drawn = new HashSet<Guid>();
        var landings = t.LandingOutlines();
        // Draw order: rest bars, then dragged bars last so they sit on top.
        using (var well = RoundedGeometry(r, 9))
        using (ds.CreateLayer(1, well))
        foreach (bool dragged in (bool[])[false, true])
        {
            // Landing outlines open the dragged pass, so they sit over rest bars and under the
            // bars being dragged.
            if (dragged) foreach (var b in landings) DrawLanding(ds, b);
            foreach (var b in bars)
            {
                if (b.Dragged != dragged) continue;
                var bar = b.Drawn;
                // Label once per mark (its widest visible piece).
                bool labelHere = !(b.Rect.Width < maxW[b.Mark.Id]) && drawn.Add(b.Mark.Id);
                void DrawOne(CanvasDrawingSession c)
                {
                    DrawBar(c, bar, MarkColor, 6, b.Selected, b.Hot, (b.Piece.HasStart, b.Piece.HasEnd), b.HotEnd);
                    // The label rect is the bar cut to 0..Width, so the label fits within the
                    // visible part of a bar that runs off screen.
                    if (labelHere) DrawMarkLabel(c, b.Mark, bar.Intersection(new CGRect(0, bar.MinY, t.Width, bar.Height)), b.Selected, scale);
                }
                if (!b.Lifted) DrawOne(ds);
                else
                {
                    // A lifted bar gets a black shadow (blur 2.5, down 2) and is then drawn at 90%
                    // opacity.
                    ShadowOnly(ds, c => c.FillRoundedRectangle(D(bar), 6, 6, Rgba.Black.Color), Rgba.Black.WithAlpha(0.45), 2.5, 2);
                    using (ds.CreateLayer(0.9f)) DrawOne(ds);
                }
            }
        }
        // When scrolled, the inner shadow is painted again over the bars, because the groove's own
        // inner shadow lies beneath them.
        if (t.MarksScroll > 0) InnerShadow(ds, r, 9);
    }

    /// <summary>The dashed outline where a dragged mark will land.</summary>
    private void DrawLanding(CanvasDrawingSession ds, CGRect r)
    {
        // Inset by half the 1-dip stroke so the dashed outline stays inside r.
        var d = D(r.InsetBy(0.5, 0.5));
        ds.FillRoundedRectangle(d, 6, 6, Rgba.White.WithAlpha(0.05).Color);
        ds.DrawRoundedRectangle(d, 6, 6, Rgba.White.WithAlpha(0.4).Color, 1, _dash);
    }

    /// <summary>
    /// Lays out a mark's symbol (step circle or tool icon) and its text in a 20-dip band centred on
    /// the bar. RecordingTimeline.FitMarkLabel decides what fits, and the result goes through the
    /// art cache unless DrawsDirectly is set.
    /// </summary>
    private void DrawMarkLabel(CanvasDrawingSession ds, VideoMark mark, CGRect r, bool selected, double scale)
    {
        var alpha = selected ? 1.0 : 0.85;
        var white = Rgba.White.WithAlpha(alpha);
        string fullText = RecordingTimeline.MarkLabel(mark);
        double width = Width(fullText, Font.Label);
        // Step marks draw a numbered circle instead of an icon.
        bool step = mark.Item.Kind == ScratchKind.Step;
        var icon = step ? null : MarkIcon(mark, scale);
        var symbolSize = step ? new SizeF(StepCircle, StepCircle)
            : icon is { } symbol ? new SizeF(symbol.Bounds.Width, symbol.Bounds.Height) : new SizeF(0, 0);
        // FitMarkLabel gets the bar width, the full text width, the symbol width, the symbol width
        // at 80%, and 4 as the gap; it returns the fit kind, the x offset and the width left for
        // text.
        var (fit, offset, _, available) = RecordingTimeline.FitMarkLabel(r.Width, width, symbolSize.Width, symbolSize.Width * 0.8, 4);
        if (fit == RecordingTimeline.MarkLabelFit.None) return;
        // SmallSymbol draws the symbol at 80%, matching the shrunken width offered to
        // FitMarkLabel.
        double shrink = fit == RecordingTimeline.MarkLabelFit.SmallSymbol ? 0.8 : 1;
        double x = r.MinX + offset;
        // Text is ellipsised to the space FitMarkLabel leaves; with no space the label is
        // symbol-only.
        string words = available > 0 ? Fitted(fullText, Font.Label, available) : "";
        double symbolWidth = symbolSize.Width * shrink;
        // Composed width: a 12-dip symbol plus the 4-dip gap, 30 dips of text and 1 spare dip
        // gives 47.
        double composed = symbolWidth + (words.Length > 0 ? (symbolWidth > 0 ? 4 : 0) + Width(words, Font.Label) + 1 : 0);
        // Whether a mark has heads is part of the cache key, because for Line marks it decides
        // between the line and arrow icons.
        bool haloedMark = mark.Item.Style.StartHead != ScratchHead.None || mark.Item.Style.EndHead != ScratchHead.None;
        // The band's top edge is 10 dips above the bar's middle in canvas dips, so the band is
        // centred on the bar.
        var origin = new Windows.Foundation.Point(x, Y(r.MidY) - 10);

        void DrawPicture(CanvasDrawingSession c2)
        {
            // Band coordinates: with _h at 20, Y(10) is 10, the band's vertical centre.
            var center = new CGPoint(symbolWidth / 2, 10);
            var save = c2.Transform;
            if (shrink != 1)
                c2.Transform = Matrix3x2.CreateScale((float)shrink, V(center.X, Y(center.Y))) * save;
            if (step) DrawStepSymbol(c2, mark.Item.Text, center, white);
            else if (icon is { } picture)
            {
                // The place rect is offset by the ink bounds, so the icon's ink rather than its
                // padded bitmap is centred on the symbol centre.
                var place = new RectF(center.X - picture.Bounds.X - picture.Bounds.Width / 2, Y(center.Y) - picture.Bounds.Y - picture.Bounds.Height / 2,
                    picture.Image.Size.Width, picture.Image.Size.Height);
                c2.DrawImage(picture.Image, place, picture.Bounds, (float)alpha, CanvasImageInterpolation.HighQualityCubic);
            }
            c2.Transform = save;
            if (words.Length > 0) Text(c2, words, Font.Label, symbolWidth + (symbolWidth > 0 ? 4 : 0),
                CGMath.Rounded(10 - LineHeight(Font.Label) / 2), white);
        }

        // The row is drawn in its own 20 dip band.
        void DrawComposed(CanvasDrawingSession c)
        {
            double h = _h;
            // Swaps the flip height to the band's 20 dips so D, Y and Text map band coordinates;
            // finally puts it back even if drawing throws.
            _h = 20;
            try { Shadowed(c, DrawPicture, Rgba.Black.WithAlpha(0.35), 1, 0.5); }
            finally { _h = h; }
        }

        if (DrawsDirectly)
        {
            // Snaps the origin to whole device pixels: at scale 1.5, x 10.2 becomes 15.3 pixels,
            // rounds to 15, and so lands at 10.0 dips.
            var save = ds.Transform; ds.Transform = Matrix3x2.CreateTranslation((float)(Math.Round(origin.X * _scale) / _scale), (float)(Math.Round(origin.Y * _scale) / _scale)) * save;
            DrawComposed(ds); ds.Transform = save;
            return;
        }
        // Everything that changes the picture is in the cache key; alpha is not listed because it
        // follows from selected.
        _art.Place(ds, origin, new SizeF(composed, 20), $"mark label|{words}|{mark.Item.Kind}|{haloedMark}|{(step ? mark.Item.Text : "")}|{selected}|{shrink}", 3, _scale, DrawComposed);
    }

    /// <summary>The step figure: a number inside a thin circle.</summary>
    private void DrawStepSymbol(CanvasDrawingSession ds, string text, CGPoint c, Rgba colour)
    {
        // Whole numbers 0 to 50 are shown in invariant culture; anything else, such as "51" or
        // "abc", shows "#".
        var symbol = int.TryParse(text, out int n) && n is >= 0 and <= 50 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "#";
        // A radius of 5.3 plus half the 1.3 stroke reaches 5.95 dips, inside the 12-dip StepCircle
        // box.
        ds.DrawCircle(V(c.X, Y(c.Y)), 5.3f, colour.Color, 1.3f);
        Glyph(ds, symbol, Font.StepNumber, c, colour);
    }

    /// <summary>The mark's tool icon rasterised at <paramref name="scale"/>, with the bounds of its ink in dips; cached per (tool, scale).</summary>
    private (CanvasBitmap Image, RectF Bounds)? MarkIcon(VideoMark m, double scale)
    {
        var item = m.Item;
        // Line marks use the Line icon when headless and Arrow otherwise; other kinds use the
        // first tool of the same kind, falling back to Arrow. Casting to nullable lets
        // FirstOrDefault return null.
        var tool = item.Kind != ScratchKind.Line
            ? ScratchTools.All.Cast<ScratchTool?>().FirstOrDefault(t => t.Value.Kind == item.Kind) ?? ScratchTool.Arrow
            : item.Style.EndHead == ScratchHead.None && item.Style.StartHead == ScratchHead.None ? ScratchTool.Line : ScratchTool.Arrow;
        var key = (tool.ToString(), scale);
        // A missing icon is cached too, as null, so failures are not retried every frame.
        if (_icons.TryGetValue(key, out var hit)) return hit;
        hit = null;
        if (PadIcons.Pixels(PadIcons.Tool(tool), 16, scale, 0.68, new Vortice.Mathematics.Color4(1, 1, 1, 1)) is { } pad)
        {
            var (bytes, side) = pad;
            // DPI 96 * scale makes the bitmap's dip size side / scale.
            var bitmap = CanvasBitmap.CreateFromBytes(_device, bytes, side, side, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, (float)(96 * scale), CanvasAlphaMode.Premultiplied);
            // The ink's extent; faint antialiasing fringes don't count.
            int l = side, ri = -1, t = side, b = -1;
            // Bounding box of pixels whose alpha (byte 3 of each BGRA pixel) is at least 24, so
            // faint antialiased edges are ignored.
            for (int y = 0; y < side; y++) for (int x = 0; x < side; x++)
                if (bytes[(y * side + x) * 4 + 3] >= 24)
                { l = Math.Min(l, x); ri = Math.Max(ri, x); t = Math.Min(t, y); b = Math.Max(b, y); }
            // No qualifying pixel leaves ri at -1 and the result null. Pixel bounds become dips:
            // at scale 2, ink in columns 4 to 27 gives X 2 and width 12.
            hit = ri < 0 ? null :
                ((CanvasBitmap, RectF)?)(bitmap, new RectF(l / scale, t / scale, (ri - l + 1) / scale, (b - t + 1) / scale));
        }
        return _icons[key] = hit;
    }

    /// <summary>The widest of a spot's pieces: where its label goes.</summary>
    private static CGRect? Widest(List<(EditSequence.Piece Piece, CGRect Rect)> shown)
    {
        CGRect? best = null;
        // The strict < keeps the first of equally wide pieces; an empty list gives null.
        foreach (var (_, r) in shown) if (best is not { } b || b.Width < r.Width) best = r;
        return best;
    }

    private static int IndexOf(EditSequence seq, Guid id)
    {
        // Linear search by clip id; -1 when absent.
        for (int i = 0; i < seq.Placed.Count; i++) if (seq.Placed[i].Clip.Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Diamond points come from RecordingTimeline in timeline space and are y-flipped here; the
    /// caller disposes the geometry.
    /// </summary>
    private CanvasGeometry Diamond(CGPoint c, double radius) =>
        CanvasGeometry.CreatePolygon(_device, RecordingTimeline.Diamond(c, radius).Select(p => V(p.X, Y(p.Y))).ToArray());

    /// <summary>A recessed well: sliced art when large enough, inline otherwise.</summary>
    private void Groove(CanvasDrawingSession ds, CGRect r, double radius)
    {
        // M is the slice depth. Rects smaller than 2M+1 in either dimension are drawn inline:
        // radius 9 gives M 15, needing at least 31 dips.
        double M = radius + 6;
        if (DrawsDirectly || r.Height < 2 * M + 1 || r.Width < 2 * M + 1)
        {
            GrooveIn(ds, D(r), radius);
            return;
        }
        // Keyed by radius only, so the sliced art stretches to any well size.
        _art.Draw(ds, D(r), $"groove|{radius:0.##}", (M, M, M, M), 1, _scale, (c, a) => GrooveIn(c, a, radius));
    }

    private void GrooveIn(CanvasDrawingSession ds, RectF r, double radius)
    {
        var rr = (float)radius;
        // A faint light edge below, the dark fill, then the inner shadow.
        ds.FillRoundedRectangle(new RectF(r.X, r.Y + 0.5, r.Width, r.Height), rr, rr, Rgba.White.WithAlpha(0.07).Color);
        ds.FillRoundedRectangle(r, rr, rr, Well.Color);
        InnerShadowIn(ds, r, radius);
    }

    private void InnerShadow(CanvasDrawingSession ds, CGRect r, double radius)
    {
        // Same slice rule as Groove.
        double M = radius + 6;
        if (DrawsDirectly || r.Height < 2 * M + 1 || r.Width < 2 * M + 1)
        {
            InnerShadowIn(ds, D(r), radius);
            return;
        }
        _art.Draw(ds, D(r), $"inner shadow|{radius:0.##}", (M, M, M, M), 0, _scale, (c, a) => InnerShadowIn(c, a, radius));
    }

    private void InnerShadowIn(CanvasDrawingSession ds, RectF r, double radius)
    {
        using var well = CanvasGeometry.CreateRoundedRectangle(_device, r, (float)radius, (float)radius);
        using var outer = CanvasGeometry.CreateRectangle(_device, new RectF(r.X - 20, r.Y - 20, r.Width + 40, r.Height + 40));
        // A ring from 20 dips outside the well to its rounded edge; its shadow, clipped to the
        // well, falls inward.
        using var frame = outer.CombineWith(well, Matrix3x2.Identity, CanvasGeometryCombine.Exclude);
        using var _clip = ds.CreateLayer(1, well);
        // Blur 1.25, shifted 1 dip down, so the shadow is darkest along the top inner edge.
        ShadowOnly(ds, c => c.FillGeometry(frame, Rgba.Black.Color), Rgba.Black.WithAlpha(0.55), 1.25, 1);
    }

    private CanvasGeometry RoundedGeometry(CGRect r, double radius)
    {
        // The caller owns and disposes the geometry.
        return CanvasGeometry.CreateRoundedRectangle(_device, D(r), (float)radius, (float)radius);
    }

    /// <summary>A segment bar: sliced art unless drawing directly.</summary>
    private void DrawBar(CanvasDrawingSession ds, CGRect r, Rgba accent, double radius, bool selected, bool hot, (bool HasStart, bool HasEnd) grips, int hotEnd = 0)
    {
        // Inline drawing skips the cache and its key.
        if (DrawsDirectly) { DrawBarIn(ds, D(r), accent, radius, selected, hot, grips, hotEnd); return; }
        // Under 25 dips, the end slices are (width - 1) / 2 deep, so they meet around a 1-dip
        // centre column.
        bool narrow = r.Width < 25;
        // The vertical slices leave a 1-dip band, so only that band stretches.
        double tallDepth = (r.Height - 1) / 2;
        double horizontalDepth = narrow ? (r.Width - 1) / 2 : StepCircle;
        // The key holds every input the look depends on; narrow bars also key on width in half-dip
        // steps (20 dips becomes 40), while wide bars share one entry.
        var column = $"bar|{accent.Color}|{radius:0.##}|{selected}|{hot}|{hotEnd}|{grips.Item1}|{grips.Item2}|{r.Height:0.##}|{(narrow ? Double.Round(r.Width * 2) : 0)}";
        // Wide bars use 12-dip end slices, which hold the 5-dip grip inset plus the 2-dip grip.
        _art.Draw(ds, D(r), column, (horizontalDepth, tallDepth, horizontalDepth, tallDepth), 8, _scale,
            (c, a) => DrawBarIn(c, a, accent, radius, selected, hot, grips, hotEnd));
    }

    private void DrawBarIn(CanvasDrawingSession ds, RectF dr, Rgba accent, double radius, bool selected, bool hot, (bool HasStart, bool HasEnd) grips, int hotEnd = 0)
    {
        float rr = (float)radius;
        // An unselected bar's fill is blended with 0.3 grey, using 0.38 when hot and 0.5
        // otherwise.
        var fill = selected ? accent : accent.Blended(hot ? 0.38 : 0.5, Rgba.Gray(0.3));
        var top = fill.Blended(selected ? 0.2 : 0.12, Rgba.White);
        var bottom = fill.Blended(0.1, Rgba.Black);
        Shadowed(ds, c => c.FillRoundedRectangle(dr, rr, rr, fill.Color),
            selected ? accent.WithAlpha(0.55) : Rgba.Black.WithAlpha(0.5), selected ? 5 : 2, selected ? 0 : 1);
        ds.FillRoundedRectangle(dr, rr, rr, Gradient(top, bottom, dr));
        // Highlight along the top edge.
        using (var shape = CanvasGeometry.CreateRoundedRectangle(_device, dr, rr, rr))
        using (ds.CreateLayer(1, shape))
        {
            var sheen = new RectF(dr.X, dr.Y, dr.Width, 1.5);
            // A 1.5-dip top highlight, clipped to the rounded shape.
            ds.FillRectangle(sheen, Gradient(Rgba.White.WithAlpha(selected ? 0.38 : 0.22), Rgba.Clear, sheen));
        }
        ds.DrawRoundedRectangle(dr, rr, rr, fill.Blended(0.45, Rgba.Black).Color, 0.5f);
        bool leftHot = hotEnd < 0;
        bool rightHot = hotEnd > 0;
        bool showGrips = selected && dr.Width > 18;
        // No grips below 18 dips tall (or at NaN), or when nothing asks for them.
        if (!(dr.Height >= 18) || !showGrips && !leftHot && !rightHot) return;
        // Grip height is min(12, height - 10): 10 dips for a 20-dip bar, 12 for a 30-dip bar.
        double gripHeight = Math.Min(StepCircle, dr.Height - 10);
        // Narrow bars clamp the inset to (width - 4) / 4 within 2..5: 16 dips gives 3.
        double inset = dr.Width > 18 ? 5 : Math.Max(2, Math.Min(5, (dr.Width - 4) / 4));
        // Selected, wide bars show a grip at each real end or hot end; otherwise only hot ends get
        // one.
        var ends = showGrips ? (grips.HasStart | leftHot, grips.HasEnd | rightHot) : (leftHot, rightHot);
        // The right grip sits inset + 2 from the edge, so its 2-dip width mirrors the left one.
        foreach (var (shown, gx) in new[] { (ends.Item1, dr.X + inset), (ends.Item2, dr.X + dr.Width - inset - 2) })
        {
            if (!shown) continue;
            var grip = new RectF(gx, dr.Y + dr.Height / 2 - gripHeight / 2, 2, gripHeight);
            Shadowed(ds, c => c.FillRoundedRectangle(grip, 1, 1, Rgba.White.WithAlpha(0.92).Color), Rgba.Black.WithAlpha(0.35), 1, 0.5);
        }
    }

    /// <summary>The slow segment's label: a tortoise and the speed, or just the speed when narrower.</summary>
    private void DrawSlowLabel(CanvasDrawingSession ds, double speed, CGRect r, bool selected)
    {
        var white = Rgba.White.WithAlpha(selected ? 1 : 0.9);
        string text = RecordingTimeline.SpeedLabel(speed);
        double textWidth = Width(text, Font.Label);
        // The tortoise is measured by its ink (DrawBounds), matching how Glyph centres it.
        var icon = Layout("🐢", Font.Tortoise).DrawBounds;
        double total = icon.Width + 4 + textWidth;
        // Both parts need the full 12 dips spare: an 11-dip icon and 20 dips of text total 35,
        // which needs a bar wider than 47.
        if (total + StepCircle < r.Width)
        {
            double x = CGMath.Rounded(r.MidX - total / 2);
            double y = CGMath.Rounded(r.MidY - LineHeight(Font.Label) / 2);
            Shadowed(ds, c =>
            {
                Glyph(c, "🐢", Font.Tortoise, new CGPoint(x + icon.Width / 2, r.MidY), white);
                Text(c, text, Font.Label, x + icon.Width + 4, y, white);
            }, Rgba.Black.WithAlpha(0.35), 1, 0.5);
            return;
        }
        // The fallback is the speed alone with 8 dips spare; otherwise there is no label.
        if (textWidth + 8 < r.Width)
            CentredText(ds, text, Font.Label, r, white, true);
    }

    /// <summary>A centred hint in an empty row, only when it fits.</summary>
    private void DrawHint(CanvasDrawingSession ds, string text, CGRect row, CGRect bounds)
    {
        // The row minus the scale inset, clipped to bounds; an empty overlap draws nothing.
        var area = row.InsetBy(_t.Scale.Inset, 0).Intersection(bounds);
        if (area.IsNull) return;
        double width = Width(text, Font.Hint);
        // Centred across the visible area and vertically on the row, with at least 16 dips spare.
        if (width + 16 < area.Width)
            Text(ds, text, Font.Hint, CGMath.Rounded(area.MidX - width / 2), CGMath.Rounded(row.MidY - LineHeight(Font.Hint) / 2), Rgba.White.WithAlpha(0.42));
    }

    /// <summary>The speed and mute badges along a clip's bottom edge.</summary>
    private void DrawBadges(CanvasDrawingSession ds, Clip c, CGRect r)
    {
        // The pills span MaxY - 18 to MaxY - 4 in timeline coordinates, starting 6 dips in.
        double x = r.MinX + 6, top = r.MaxY - 18;
        // A speed badge appears only when the speed differs from 1 by more than 1e-6.
        if (Math.Abs(c.Speed - 1) > 1e-6)
        {
            var tag = RecordingTimeline.SpeedLabel(c.Speed);
            var width = Width(tag, Font.Badge) + 10;
            // If the speed pill does not fit, the method returns, so the mute badge is skipped
            // too.
            if (x + width >= r.MaxX - 4) return;
            var pill = D(new(x, top, width, 14));
            Shadowed(ds, s => s.FillRoundedRectangle(pill, 7, 7, Yellow.Color), Rgba.Black.WithAlpha(0.5), 1.5, 0.5);
            ds.FillRoundedRectangle(pill, 7, 7,
                Gradient(Yellow.Blended(0.3, Rgba.White), Yellow, pill));
            ds.DrawRoundedRectangle(pill, 7, 7, Rgba.Black.WithAlpha(0.25).Color, 0.5f);
            // Text takes the bottom of its descender as y, so the 10 dips of padding put 5 on each
            // side.
            Text(ds, tag, Font.Badge, x + 5, top, Rgba.Black);
            x += width + 4;
        }
        // The mute badge needs its 18 dips plus a 4-dip margin before the right edge.
        if (c.Muted && x + 18 < r.MaxX - 4)
        {
            // The muted badge.
            var at = new CGRect(x, top, 18, 14);
            ds.FillRoundedRectangle(D(at), 7, 7, Rgba.Black.WithAlpha(0.65).Color);
            MutedSpeaker(ds, new(x + 9, top + 7), Rgba.White);
        }
    }

    /// <summary>A speaker crossed by a slash, the slash cut clear of the speaker.</summary>
    private void MutedSpeaker(CanvasDrawingSession ds, CGPoint c, Rgba colour)
    {
        var o = V(c.X, Y(c.Y));
        // Speaker outline in dips around the centre o.
        Vector2[] speaker = [new(-4.6f, -2f), new(-2.2f, -2f), new(1.6f, -4.8f), new(1.6f, 4.8f), new(-2.2f, 2f), new(-4.6f, 2f)];
        var from = o + new Vector2(-4.4f, -4.8f);
        var to = o + new Vector2(4.4f, 4.8f);
        using var body = CanvasGeometry.CreatePolygon(_device, speaker.Select(p => o + p).ToArray());
        using var slash = CanvasGeometry.CreatePolygon(_device, new[] { from, to });
        // The slash stroked 2.8 dips wide with round caps, then cut from the body; the 1.1-dip
        // line drawn along it leaves a 0.85-dip gap on each side.
        using var gap = slash.Stroke(2.8f, _round);
        using var cut = body.CombineWith(gap, Matrix3x2.Identity, CanvasGeometryCombine.Exclude);
        ds.FillGeometry(cut, colour.Color);
        ds.DrawLine(from, to, colour.Color, 1.1f, _round);
    }

    /// <summary>A glyph centred on its ink at <paramref name="c"/>.</summary>
    private void Glyph(CanvasDrawingSession ds, string glyph, Font font, CGPoint c, Rgba colour)
    {
        var l = Layout(glyph, font);
        var ink = l.DrawBounds;
        // Centred on the ink box, not the layout box, so glyphs with uneven side bearings still
        // sit on c.
        ds.DrawTextLayout(l, (float)(c.X - ink.X - ink.Width / 2), (float)(Y(c.Y) - ink.Y - ink.Height / 2), colour.Color);
    }

    /// <summary>Text whose baseline sits at the font's descender above <paramref name="y"/>.</summary>
    private void Text(CanvasDrawingSession ds, string text, Font font, double x, double y, Rgba colour)
    {
        var l = Layout(text, font);
        // The baseline in dips is the descender above y. With _h 100, y 20 and the 11-dip font,
        // the descender is 2.65 and the baseline sits at 77.35.
        double baseline = _h - (y + SfDescender * FontSize(font));
        // Subtracting the first line's baseline turns it into the layout's top.
        ds.DrawTextLayout(l, (float)x, (float)(baseline - l.LineMetrics[0].Baseline), colour.Color);
    }

    /// <summary>Text centred in <paramref name="r"/>, optionally with a soft shadow.</summary>
    private void CentredText(CanvasDrawingSession ds, string text, Font font, CGRect r, Rgba colour, bool shadow)
    {
        // Both coordinates are rounded by CGMath.Rounded.
        double x = CGMath.Rounded(r.MidX - Width(text, font) / 2);
        double y = CGMath.Rounded(r.MidY - LineHeight(font) / 2);
        if (shadow)
        {
            Shadowed(ds, c => Text(c, text, font, x, y, colour), Rgba.Black.WithAlpha(0.35), 1, 0.5);
            return;
        }
        Text(ds, text, font, x, y, colour);
    }

    /// <summary>The label verbatim when it fits, else the longest prefix with an ellipsis that does, else nothing.</summary>
    private string Fitted(string text, Font font, double width)
    {
        if (Width(text, font) <= width) return text;
        // Shortens one character at a time and trims trailing spaces before the ellipsis, so a
        // result never ends in a space then "…". Each attempt adds a cached layout.
        int length = text.Length;
        while (length > 0 && Width(text[..length].TrimEnd() + "…", font) > width) length--;
        // If no prefix fits, the result is empty, not a bare ellipsis.
        return length > 0 ? text[..length].TrimEnd() + "…" : "";
    }

    /// <summary>Timeline rect (origin bottom-left) to canvas dips (origin top-left).</summary>
    private RectF D(CGRect r) => new(r.X, _h - r.Y - r.Height, Math.Max(0, r.Width), Math.Max(0, r.Height));

    /// <summary>
    /// Point flip that matches D.
    /// </summary>
    private float Y(double y) => (float)(_h - y);

    private static Vector2 V(double x, double y) => new((float)x, (float)y);

    /// <summary>A vertical two-stop gradient over <paramref name="r"/>, brushes cached per colour pair.</summary>
    private CanvasLinearGradientBrush Gradient(Rgba from, Rgba to, RectF r)
    {
        var key = (from.Color, to.Color);
        if (!_gradients.TryGetValue(key, out var brush))
        {
            // Bounded cache: past 64 brushes, all are disposed and cleared.
            if (_gradients.Count > 64) { foreach (var b in _gradients.Values) b.Dispose(); _gradients.Clear(); }
            brush = new CanvasLinearGradientBrush(_device,
                new[] { new CanvasGradientStop { Position = 0, Color = key.Item1 }, new CanvasGradientStop { Position = 1, Color = key.Item2 } },
                CanvasEdgeBehavior.Clamp, CanvasAlphaMode.Straight);
            _gradients[key] = brush;
        }
        // End points are reset on every call, since the brush is shared across rects.
        brush.StartPoint = new Vector2((float)r.X, (float)r.Y);
        brush.EndPoint = new Vector2((float)r.X, (float)(r.Y + r.Height));
        return brush;
    }

    /// <summary>Draws <paramref name="draw"/> over its own shadow.</summary>
    private static void Shadowed(CanvasDrawingSession ds, Action<CanvasDrawingSession> draw, Rgba shadow, double blur, double down)
    {
        // Draw is recorded into a command list, so one recording feeds both the shadow and the
        // picture.
        using var picture = new CanvasCommandList(ds);
        using (var c = picture.CreateDrawingSession())
        {
            c.TextAntialiasing = CanvasTextAntialiasing.Grayscale;
            draw(c);
        }
        // BlurAmount gets half of blur; ShadowOnly passes its value unhalved.
        using (var effect = new ShadowEffect { Source = picture, BlurAmount = (float)(blur / 2), ShadowColor = shadow.Color })
            ds.DrawImage(effect, 0, (float)down);
        // The picture goes over its own shadow, which is offset only downward.
        ds.DrawImage(picture);
    }

    /// <summary>Draws only the shadow of <paramref name="draw"/>.</summary>
    private static void ShadowOnly(CanvasDrawingSession ds, Action<CanvasDrawingSession> draw, Rgba shadow, double deviation, double down)
    {
        using var picture = new CanvasCommandList(ds);
        using (var c = picture.CreateDrawingSession())
            draw(c);
        using var effect = new ShadowEffect { Source = picture, BlurAmount = (float)deviation, ShadowColor = shadow.Color };
        // Callers draw the shape separately, or rely on a clip layer to hide the unwanted part.
        ds.DrawImage(effect, 0, (float)down);
    }

    /// <summary>A dashed placeholder bar with its label when it fits.</summary>
    private void DrawGhost(CanvasDrawingSession ds, CGRect r, string label, double radius)
    {
        // Inset by half the 1-dip stroke so the dashes stay inside r.
        var rect = D(r.InsetBy(0.5, 0.5));
        var shape = (float)radius;
        ds.FillRoundedRectangle(rect, shape, shape, Rgba.White.WithAlpha(0.06).Color);
        ds.DrawRoundedRectangle(rect, shape, shape, Rgba.White.WithAlpha(0.45).Color, 1, _dash);
        if (Width(label, Font.Label) + 8 < r.Width)
            CentredText(ds, label, Font.Label, r, Rgba.White.WithAlpha(0.7), false);
    }

    /// <summary>Drag rubber band, clipped to the timeline.</summary>
    private void DrawMarquee(CanvasDrawingSession ds, Marquee m, CGRect bounds)
    {
        var r = m.Rect.Intersection(bounds);
        if (r.IsNull) return;
        var inset = r.InsetBy(0.5, 0.5);
        // Skips bands 1 dip or thinner after the inset, which would draw only as stroke.
        if (inset.Width <= 1 || inset.Height <= 1) return;
        ds.FillRoundedRectangle(D(inset), 3, 3, Rgba.White.WithAlpha(0.1).Color);
        ds.DrawRoundedRectangle(D(inset), 3, 3, Rgba.White.WithAlpha(0.7).Color, 1);
    }

    /// <summary>The play head: a shadowed line under a 13×17 pin whose top-left is (<paramref name="x"/>, <paramref name="y"/>), in canvas dips.</summary>
    public void DrawPlayhead(CanvasDrawingSession ds, double x, double y, double height)
    {
        // A 1.5-dip line centred at x + 6.5, the pin's middle. It starts 3 dips inside the 17-dip
        // pin so no gap shows, and its height clamps at zero.
        var line = new RectF(x + 5.75, y + 17 - 3, 1.5, Math.Max(0, height - 17 + 3));
        ShadowOnly(ds, c => c.FillRectangle(line, Rgba.Black.Color), Rgba.Black.WithAlpha(0.55), 1.5, 0);
        ds.FillRoundedRectangle(line, 0.75f, 0.75f, Rgba.White.Color);
        var head = new RectF(x, y, 13, 17);
        using (var outline = PinOutline(head))
            ShadowOnly(ds, c => c.FillGeometry(outline, Rgba.Black.Color), Rgba.Black.WithAlpha(0.45), 2.5, 1);
        // The fill is clipped to a pin 0.5 dip smaller on each side, so the 0.5-dip outline lies
        // along its edge.
        using var pin = PinOutline(new RectF(x + 0.5, y + 0.5, 12, 16));
        using (ds.CreateLayer(1, pin))
        {
            ds.FillRectangle(head, Gradient(Rgba.White, Rgba.Gray(0.84), head));
            // A 1 by 6 dip notch centred at x + 6.5, running from y + 4 to y + 10.
            ds.FillRectangle(new RectF(x + 6.5 - 0.5, y + 17 - 7 - 6, 1, 6), Rgba.Black.WithAlpha(0.22).Color);
        }
        ds.DrawGeometry(pin, Rgba.Black.WithAlpha(0.28).Color, 0.5f);
    }

    /// <summary>A rounded pin shape pointing down to the middle of the bottom edge.</summary>
    private CanvasGeometry PinOutline(RectF r)
    {
        double left = r.X, right = r.X + r.Width, top = r.Y, bottom = r.Y + r.Height, mid = r.X + r.Width / 2;
        using var path = new CanvasPathBuilder(_device);
        var at = V(mid, bottom);
        // Starts at the bottom tip and goes round clockwise in canvas dips. The sides are rounded
        // 5 dips above the bottom with radius 1.5, the top corners with radius 4, and the tip
        // stays sharp.
        path.BeginFigure(at);
        at = ArcTo(path, at, V(right, bottom - 5), V(right, top), 1.5);
        at = ArcTo(path, at, V(right, top), V(left, top), 4);
        at = ArcTo(path, at, V(left, top), V(left, bottom - 5), 4);
        ArcTo(path, at, V(left, bottom - 5), V(mid, bottom), 1.5);
        path.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(path);
    }

    /// <summary>Rounds the corner at <paramref name="corner"/> between the segments from <paramref name="from"/> and to <paramref name="to"/>; returns the end of the arc.</summary>
    private static Vector2 ArcTo(CanvasPathBuilder b, Vector2 from, Vector2 corner, Vector2 to, double radius)
    {
        var into = Vector2.Normalize(from - corner);
        var outOf = Vector2.Normalize(to - corner);
        double angle = Math.Acos(Math.Clamp(Vector2.Dot(into, outOf), -1f, 1f));
        // Collinear or reversed segments have no corner to round, so the path just goes to the
        // corner.
        if (angle < 1e-6 || Math.PI - angle < 1e-6)
        {
            b.AddLine(corner);
            return corner;
        }
        // Tangent distance is radius / tan(angle / 2); at a right angle that is the radius itself,
        // so a 4-dip corner starts and ends 4 dips from the vertex.
        float reach = (float)(radius / Math.Tan(angle / 2));
        var start = corner + into * reach;
        var end = corner + outOf * reach;
        // The sign of this cross product tells which way the path turns and sets the sweep
        // direction.
        float turn = (corner.X - from.X) * (to.Y - corner.Y) - (corner.Y - from.Y) * (to.X - corner.X);
        b.AddLine(start);
        b.AddArc(end, (float)radius, (float)radius, 0, turn > 0 ? CanvasSweepDirection.Clockwise : CanvasSweepDirection.CounterClockwise, CanvasArcSize.Small);
        return end;
    }

    public void Dispose()
    {
        // Frees the art cache, cached layouts and brushes, the stroke styles and the typography
        // created by this instance.
        _art.Dispose();
        foreach (var l in _layouts.Values) l.Dispose();
        _layouts.Clear();
        foreach (var g in _gradients.Values) g.Dispose();
        _gradients.Clear();
        _dash.Dispose();
        _round.Dispose();
        _tabular.Dispose();
    }
}
