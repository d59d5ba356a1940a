using System;
using System.Collections.Generic;
using System.Numerics;
using Clap.Core;
using SharpGen.Runtime;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using static System.Math;

namespace Clap.Overlay.Selection;

/// <summary>The painted half of the selection gesture: pixel rects turned into DIPs and filled, so the ink lands on the same pixel boundaries the snapped points did.</summary>
internal static class SelectionInk
{
    /// <summary>Round caps and joins for the pointer’s arms.</summary>
    static ID2D1StrokeStyle? _round;
    /// <summary>
    /// Created once on first use and shared by every panel.
    /// </summary>
    public static ID2D1StrokeStyle RoundCaps => _round ??= OverlayGraphics.Factory.CreateStrokeStyle(
        new StrokeStyleProperties { StartCap = CapStyle.Round, EndCap = CapStyle.Round, DashCap = CapStyle.Round, LineJoin = LineJoin.Round, MiterLimit = 10 });

    /// <summary>A pixel rect in DIPs, for rectangle fills.</summary>
    public static Rect Dips(CGRect px, double scale) => new((float)(px.X / scale), (float)(px.Y / scale), (float)(px.Width / scale), (float)(px.Height / scale));
    /// <summary>
    /// Rect and point inputs are device pixels; dividing by the scale gives the DIPs Direct2D draws
    /// in.
    /// </summary>
    public static Vector2 Dips(CGPoint px, double scale) => new((float)(px.X / scale), (float)(px.Y / scale));
    /// <summary>A length in points, snapped to whole pixels at this scale; the result is still in points.</summary>
    public static double Snap(double points, double scale) => CGMath.Rounded(points * scale) / scale;
    public static CGRect Snap(CGRect points, double scale)
    {
        var x = Snap(points.MinX, scale);
        var y = Snap(points.MinY, scale);
        // Each edge is snapped on its own and the size taken between them, so a rect's width can
        // differ from snapping its width directly.
        return new CGRect(x, y, Snap(points.MaxX, scale) - x, Snap(points.MaxY, scale) - y);
    }

    /// <summary>
    /// Draws one ring band around a selection, <paramref name="distance"/> pixels out – four one-pixel edge fills rather
    /// than a stroked rectangle, whose stroke would straddle the pixel edges.
    /// </summary>
    public static void Ring(ID2D1DeviceContext dc, CGRect sel, int distance, ID2D1Brush brush, double scale)
    {
        var s = distance;
        // The ring rect grows by the distance on every side, so ring 2 lies just outside ring 1,
        // which lies just outside the selection.
        var r = new CGRect(sel.X - s, sel.Y - s, sel.Width + 2 * s, sel.Height + 2 * s);
        dc.FillRectangle(Dips(new CGRect(r.X, r.Y, r.Width, 1), scale), brush);
        dc.FillRectangle(Dips(new CGRect(r.X, r.MaxY - 1, r.Width, 1), scale), brush);
        // The side fills skip the top and bottom rows already filled, so corners are not overlaid
        // twice with a translucent brush.
        dc.FillRectangle(Dips(new CGRect(r.X, r.Y + 1, 1, r.Height - 2), scale), brush);
        dc.FillRectangle(Dips(new CGRect(r.MaxX - 1, r.Y + 1, 1, r.Height - 2), scale), brush);
    }

    /// <summary>
    /// Fills <paramref name="brush"/> over everything in <paramref name="bounds"/> outside <paramref name="hole"/> – the
    /// bands around it when it has area, the whole of the bounds otherwise.
    /// </summary>
    public static void FillAround(ID2D1DeviceContext dc, CGSize bounds, CGRect? hole, ID2D1Brush brush, double scale)
    {
        // A null or zero-area hole dims the whole panel.
        if (hole is not { IsEmpty: false } s)
        {
            dc.FillRectangle(Dips(new CGRect(0, 0, bounds.Width, bounds.Height), scale), brush);
            return;
        }
        // The hole is clamped to the panel's height, so a selection running past an edge never
        // gives a negative band height.
        var bandTop = Max(0, s.MinY);
        var bandBottom = Min(bounds.Height, s.MaxY);
        if (bandTop > 0) dc.FillRectangle(Dips(new CGRect(0, 0, bounds.Width, bandTop), scale), brush);
        if (bandBottom < bounds.Height) dc.FillRectangle(Dips(new CGRect(0, bandBottom, bounds.Width, bounds.Height - bandBottom), scale), brush);
        // The side bands span only the hole's rows; the top and bottom bands already cover the
        // full width above and below.
        if (s.MinX > 0) dc.FillRectangle(Dips(new CGRect(0, bandTop, s.MinX, bandBottom - bandTop), scale), brush);
        if (s.MaxX < bounds.Width) dc.FillRectangle(Dips(new CGRect(s.MaxX, bandTop, bounds.Width - s.MaxX, bandBottom - bandTop), scale), brush);
    }

    /// <summary>
    /// Entries are never removed; the lock below lets panels on any thread share this cache.
    /// </summary>
    static readonly Dictionary<(string family, float size, FontWeight weight), FontMetrics> Metrics = [];
    /// <summary>A font’s own metrics, from the system collection, cached per family, size and weight.</summary>
    public static FontMetrics FontMetricsOf(string family, float size, FontWeight weight)
    {
        lock (Metrics)
        {
            if (Metrics.TryGetValue((family, size, weight), out var hit)) return hit;
            using var collection = OverlayGraphics.Write.GetSystemFontCollection(false);
            collection.FindFamilyName(family, out var index);
            // A family missing from the system collection falls back to index 0, the first family
            // in that collection.
            using var layout = collection.GetFontFamily(index == uint.MaxValue ? 0 : index);
            using var font = layout.GetFirstMatchingFont(weight, FontStretch.Normal, FontStyle.Normal);
            var metrics = font.Metrics;
            Metrics[(family, size, weight)] = metrics;
            return metrics;
        }
    }

    /// <summary>A font’s cap height at this size, in DIPs.</summary>
    public static double CapHeight(string family, float size, FontWeight weight)
    {
        var metrics = FontMetricsOf(family, size, weight);
        // Design units are scaled to DIPs: a cap height of 1434 in 2048 units per em at size 12
        // gives about 8.4.
        return metrics.CapHeight * (double)size / metrics.DesignUnitsPerEm;
    }

    /// <summary>The pointer’s ornament: four round-capped arms around <paramref name="c"/>, leaving a gap at the centre,
    /// each a 1.2 px white line over a 3 px outer one; <paramref name="c"/> is already half-offset down-right by the caller.</summary>
    public static void Pointer(ID2D1DeviceContext dc, RegionInk ink, Vector2 c)
    {
        const float arm = 9, gap = 2.5f;
        // The arms are diagonal-free but round-capped and fractional-width, so they need
        // antialiasing unlike the pixel fills.
        dc.AntialiasMode = AntialiasMode.PerPrimitive;
        // The wider translucent line is drawn first, so the thin white line sits on top of it.
        foreach (var (brush, width) in new[] { (ink.PointerOuter, 3f), (ink.White, 1.2f) })
        {
            dc.DrawLine(new Vector2(c.X - arm, c.Y), new Vector2(c.X - gap, c.Y), brush, width, RoundCaps);
            dc.DrawLine(new Vector2(c.X + gap, c.Y), new Vector2(c.X + arm, c.Y), brush, width, RoundCaps);
            dc.DrawLine(new Vector2(c.X, c.Y - arm), new Vector2(c.X, c.Y - gap), brush, width, RoundCaps);
            dc.DrawLine(new Vector2(c.X, c.Y + gap), new Vector2(c.X, c.Y + arm), brush, width, RoundCaps);
        }
    }

    /// <summary>A readout in its rounded box by <paramref name="anchor"/> (points), placed by
    /// <see cref="SelectionGeometry.LabelFrame"/> and snapped to the pixel grid.</summary>
    public static void Label(ID2D1DeviceContext dc, RegionInk ink, string text, CGPoint anchor, CGSize bounds, double scale)
    {
        var (layout, size) = ink.LabelLayout(text);
        var frame = Snap(SelectionGeometry.LabelFrame(anchor, size, bounds), scale);
        // Rounded corners need antialiasing, unlike the pixel fills around them.
        dc.AntialiasMode = AntialiasMode.PerPrimitive;
        var box = new RoundedRectangle(Draw.RF(frame), (float)RegionLook.LabelRadius, (float)RegionLook.LabelRadius);
        dc.FillRoundedRectangle(box, ink.LabelFill);
        dc.DrawRoundedRectangle(box, ink.LabelStroke, 1);
        dc.DrawTextLayout(new Vector2((float)(frame.X + RegionLook.LabelPad.Width), (float)(frame.Y + RegionLook.LabelPad.Height)), layout, ink.White);
    }

    public static Color4 Colour(System.Drawing.Color c, float alpha = 1) => new(c.R / 255f, c.G / 255f, c.B / 255f, alpha);
}
