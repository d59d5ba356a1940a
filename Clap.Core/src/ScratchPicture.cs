using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// The picture the pad holds — the pure part: how it reads, how it stacks,
/// where an act is measured, and how edges come out of it. AppKit-free and
/// testable on every platform, so the decisions are not argued at the canvas.
/// </summary>
public static class ScratchPicture
{
    /// <summary>The amount a spotlight holds the picture down by.</summary>
    public const double SpotlightDim = 0.55;

    /// <summary>The layer an item draws in: pixelate and blur first, then spotlights, then the rest.</summary>
    public static int Rank(ScratchKind kind) => kind switch
    {
        ScratchKind.Spotlight => 1,
        ScratchKind.Pixelate or ScratchKind.Blur => 0,
        _ => 2,
    };

    /// <summary>The items by rank, keeping their order within each rank.</summary>
    public static ScratchItem[] Ordered(IReadOnlyList<ScratchItem> items)
    {
        // With no pixelate, blur or spotlight item, every item is already rank 2, so the input
        // order is returned as it stands without the three passes.
        if (!items.Any(static i => Rank(i.Kind) < 2))
        {
            return items.ToArray();
        }
        // Three stable passes, one per rank; items keep their relative order inside a rank, so
        // among later items the one added later still draws on top.
        return [.. new[] { 0, 1, 2 }.SelectMany(r => items.Where(i => Rank(i.Kind) == r))];
    }

    /// <summary>
    /// Block detail and blur should show, and a blurry edge should carry no
    /// ink of another colour — the one place a gesture's outline is wrong.
    /// </summary>
    public static CGRect PixelAligned(CGRect box, double pixelScale)
    {
        // The floor of 0.01 keeps a zero or negative scale from dividing by zero below.
        var scale = Math.Max(pixelScale, 0.01);
        // Edges move outward, never inward: at scale 2 a box from 1.3 to 2.1 becomes pixels 2 to
        // 5, that is 1.0 to 2.5 in points, so the aligned box always covers the original.
        var left = Math.Floor(box.MinX * scale);
        var bottom = Math.Floor(box.MinY * scale);
        var right = Math.Ceiling(box.MaxX * scale);
        var top = Math.Ceiling(box.MaxY * scale);
        return new CGRect(left / scale, bottom / scale, (right - left) / scale, (top - bottom) / scale);
    }

    /// <summary>Snaps a point to the screen's pixel grid.</summary>
    public static CGPoint OnPixel(CGPoint p, double pixelScale)
    {
        // Same lower bound as PixelAligned, so a zero scale still yields finite coordinates.
        var scale = Math.Max(pixelScale, 0.01);
        return new CGPoint(CGMath.Rounded(p.X * scale) / scale, CGMath.Rounded(p.Y * scale) / scale);
    }

    /// <summary>
    /// One in pixels, to a figure — what the act is worth, in real pixels, so the line means
    /// what the eye has never been able to say of a screenshot of a screenshot.
    /// </summary>
    public static int MeasuredPixels(ScratchItem item, double pixelScale)
    {
        // The reading is the longer of the two sides, not the diagonal: a drag of 30 by 40 points
        // at scale 2 reads 80 px, not 100.
        var start = item.LineStart;
        var end = item.LineEnd;
        return (int)CGMath.Rounded(
            Math.Max(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y)) * pixelScale);
    }

    /// <summary>
    /// Holding shift points the line across on the horizontal or the vertical, whichever
    /// the drag was more of — a measurement, a line under a word, the edge of a panel
    /// line up under things. One rule while the drag is there and once it has been let go,
    /// so the rubber band never differs from the act.
    /// </summary>
    public static CGPoint Straightened(CGPoint p, CGPoint a) =>
        Math.Abs(p.X - a.X) >= Math.Abs(p.Y - a.Y) ? new CGPoint(p.X, a.Y) : new CGPoint(a.X, p.Y);

    /// <summary>
    /// What an act carries: block detail opts out of any rotation it once had,
    /// a spotlight cannot leave the picture, a measure reads in pixels and
    /// holds no claim about what it measures, and nothing holds a connection
    /// into a place that is no longer there.
    /// </summary>
    public static ScratchItem Normalized(ScratchItem item, CGRect area, double pixelScale)
    {
        // The item is copied, so each setter below changes only the returned value and never the
        // caller's item.
        var sample = item;
        switch (item.Kind)
        {
            case ScratchKind.Spotlight:
            case ScratchKind.Pixelate:
            case ScratchKind.Blur:
                sample.Rotation = 0;
                // Standardized first, so a box drawn right to left or top to bottom still
                // intersects with the area correctly.
                var kept = item.Box.Standardized.Intersection(area);
                // A box wholly outside the area leaves a null intersection; it collapses to an
                // empty box at the area's corner so later code always has a real rectangle.
                if (kept.IsNull)
                {
                    kept = new CGRect(area.MinX, area.MinY, 0, 0);
                }
                // Spotlights keep the exact clipped box; pixelate and blur are widened to whole
                // pixels, then clipped again, because the outward rounding can reach past the
                // area.
                sample.Box = item.Kind == ScratchKind.Spotlight
                    ? kept
                    : PixelAligned(kept, pixelScale).Intersection(area);
                break;
            case ScratchKind.Measure:
                // The label is always rebuilt from the geometry, so a Text saved or typed earlier
                // never outlives a change in length or scale.
                var measured = $"{MeasuredPixels(item, pixelScale)} px";
                if (sample.Text != measured)
                {
                    sample.Text = measured;
                }
                break;
            case ScratchKind.Step:
                sample.Rotation = 0;
                break;
            case ScratchKind.Line:
                // Bindings are dropped, so a line keeps its own endpoints and holds no link to
                // anything else.
                if (sample.StartBinding.HasValue || sample.EndBinding.HasValue)
                {
                    sample.StartBinding = null;
                    sample.EndBinding = null;
                }
                break;
        }
        return sample;
    }

    /// <summary>
    /// The cutouts of the spotlight: one even dim over everything, with a rounded hole
    /// for every spotlight that has a size — null when there are none.
    /// </summary>
    public static IReadOnlyList<(CGRect Box, double Radius)>? DimHoles(IReadOnlyList<ScratchItem> items)
    {
        // Zero-width or zero-height spotlights are left out, so a spotlight collapsed by
        // Normalized cuts no hole.
        var holes = items
            .Where(i => i.Kind == ScratchKind.Spotlight && i.Box.Width > 0 && i.Box.Height > 0)
            .Select(i => (i.Box, Radius: SpotlightRadius(i.Box))).ToList();
        return holes.Count == 0 ? null : holes;
    }

    /// <summary>
    /// Whether a point inside the area lies under the dim, that is outside every hole
    /// (<see cref="DimHoles"/>). False when nothing here is a spotlight.
    /// </summary>
    public static bool Dimmed(IReadOnlyList<ScratchItem> items, CGRect area, CGPoint p)
    {
        var holes = DimHoles(items);
        // The null check comes first: without any spotlight nothing is dimmed, even inside the
        // area.
        if (holes is null || !area.Contains(p))
        {
            return false;
        }
        // The hole uses the same rounded outline and radius as drawing, so a point in a rounded
        // corner counts as dimmed exactly where the dim shows.
        return !holes.Any(h => ScratchPath.RoundedRect(h.Box, h.Radius, h.Radius).Contains(p, evenOdd: false));
    }

    /// <summary>
    /// How far a dimmed spotlight is rounded, shared between what is drawn and where a click
    /// in it is taken hold of — so taking hold and showing the same outline never drift apart.
    /// </summary>
    public static double SpotlightRadius(CGRect box) => Math.Min(8, Math.Min(box.Width, box.Height) / 4);
}
