using System;
using System.Collections.Generic;
using System.Linq;
using Clap.Core;
using Clap.Platform;
using static System.Math;

namespace Clap.Overlay.Selection;

public static class RegionLook
{
    /// <summary>Black at this alpha, over everything outside a selection.</summary>
    public const double Dim = 0.28;
    /// <summary>
    /// Alpha values are fractions from 0 to 1.
    /// </summary>
    public const double BorderHalo = 0.6;
    public const double GuideAlpha = 0.55;
    public const double LabelFontSize = 12;
    /// <summary>
    /// Sizes and distances are in points.
    /// </summary>
    public const double LabelOffset = 14;
    public static readonly CGSize LabelPad = new(8, 4);
    public const double LabelMargin = 8;
    public const double LabelRadius = 6;
    public const double LabelFill = 0.78;
    public const double LabelStroke = 0.18;
    public const double PointerArm = 9;
    public const double PointerGap = 2.5;
    public const double PointerOuterWidth = 3, PointerOuterAlpha = 0.7, PointerInnerWidth = 1.2;
}

/// <summary>Pure placement math for the screenshot selection: what a drag makes a rubber band rectangle, what the readouts say, where they go, and which monitor holds a point.</summary>
public static class SelectionGeometry
{
    /// <summary>
    /// Clamps a point to these bounds and floors it to a whole pixel – floor, not round, because a point inside a pixel
    /// means that pixel and not the edge on either side of it.
    /// </summary>
    public static CGPoint Snap(CGPoint p, CGSize bounds) => new(Floor(CGMath.Clamp(p.X, 0, bounds.Width)), Floor(CGMath.Clamp(p.Y, 0, bounds.Height)));

    /// <summary>
    /// A drag’s rubber band: the rect spanned by its two corners.
    /// </summary>
    public static CGRect Selection(CGPoint start, CGPoint p) => new(Min(start.X, p.X), Min(start.Y, p.Y), Abs(p.X - start.X), Abs(p.Y - start.Y));

    /// <summary>A rubber band counts as a choice when it has at least one pixel in each direction.</summary>
    public static bool IsChoice(CGRect selection) => selection.Width >= 1 && selection.Height >= 1;

    /// <summary>"W × H" – the rubber band’s size readout.</summary>
    public static string SizeLabel(CGRect selection) => $"{(int)CGMath.Rounded(selection.Width)} × {(int)CGMath.Rounded(selection.Height)}";

    /// <summary>The pointer’s position read out on its monitor, for when no selection is running.</summary>
    public static string PositionLabel(CGPoint pixel) => $"{(int)pixel.X}, {(int)pixel.Y}";

    /// <summary>Where the size readout is anchored: the pointer, or the rubber band’s bottom-right corner when there is none.</summary>
    public static CGPoint SizeLabelAnchor(CGRect selection, CGPoint? hover) => hover ?? new CGPoint(selection.MaxX, selection.MaxY);

    /// <summary>
    /// Where a readout of <paramref name="text"/>'s size goes, in points: padded, LabelOffset below
    /// and right of its anchor, or on the anchor's other side where it would pass the panel's
    /// right or bottom margin, and kept LabelMargin inside the panel (the left and top margins
    /// win on a panel too small for it).
    /// </summary>
    public static CGRect LabelFrame(CGPoint anchor, CGSize text, CGSize bounds)
    {
        double w = text.Width + 2 * RegionLook.LabelPad.Width, h = text.Height + 2 * RegionLook.LabelPad.Height;
        double margin = RegionLook.LabelMargin, offset = RegionLook.LabelOffset;
        var x = anchor.X + offset;
        var y = anchor.Y + offset;
        if (x + w > bounds.Width - margin) x = anchor.X - offset - w;
        if (y + h > bounds.Height - margin) y = anchor.Y - offset - h;
        x = Max(margin, Min(x, bounds.Width - margin - w));
        y = Max(margin, Min(y, bounds.Height - margin - h));
        return new CGRect(x, y, w, h);
    }

    /// <summary>
    /// Which of the frames holds a screen position – first as the frames themselves hold it, then counting their right and
    /// bottom edges too, so a point exactly on an outer edge still finds its monitor. Null when none holds it.
    /// </summary>
    public static int? MonitorIndex(CGPoint p, IReadOnlyList<CGRect> frames)
    {
        // The first pass uses half-open containment, so a point on an edge shared by two monitors
        // goes to the one starting there, not both.
        for (var i = 0; i < frames.Count; i++)
            if (frames[i].Contains(p)) return i;
        // Only reached for points on the far right or bottom edge of the whole layout, or outside
        // every frame.
        for (var i = 0; i < frames.Count; i++)
        {
            var f = frames[i];
            if (p.X >= f.MinX && p.X <= f.MaxX && p.Y >= f.MinY && p.Y <= f.MaxY) return i;
        }
        // A point outside every frame, right edges included, gets no monitor; ClampToScreens can
        // first pull it inside.
        return null;
    }

    /// <summary>The point itself if a frame holds it (or there are no frames), otherwise the nearest point clamped to the last
    /// column/row inside any of the frames.</summary>
    public static CGPoint ClampToScreens(CGPoint p, IReadOnlyList<CGRect> frames)
        => frames.Any(f => f.Contains(p)) || frames.Count == 0
            ? p
            : frames.Select(f => new CGPoint(CGMath.Clamp(p.X, f.MinX, f.MaxX - 1), CGMath.Clamp(p.Y, f.MinY, f.MaxY - 1)))
                .OrderBy(q => q.DistanceTo(p)).First();
}

/// <summary>Options for a screenshot region selection.</summary>
public sealed class SelectionOptions
{
    public required Action<Action> Post { get; init; }
    /// <summary>
    /// Confines the selection to one rectangle; unset means the whole virtual screen.
    /// </summary>
    public CGRect? LimitTo { get; init; }
    /// <summary>Whether to watch clicks while the overlay is active.</summary>
    public bool LiveInput { get; init; } = true;
    /// <summary>Where the screens are right now – a seam so tests can place monitors without real hardware; the default asks the platform.</summary>
    public Func<IReadOnlyList<MonitorInfo>> Monitors { get; init; } = Clap.Platform.Monitors.All;
}
