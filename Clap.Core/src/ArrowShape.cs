using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

// Value type returned by ArrowShape.Make, tool-agnostic.

/// <summary>Geometry for an arrowhead. ShaftStart/End describe the centerline
/// to be stroked (it stops short of the tip, inside the head). The
/// Tip/Left/Right/etc. values together define the arrow head built from the
/// given shaft width.</summary>
public readonly record struct ArrowShape(
    CGPoint ShaftStart,
    CGPoint ShaftEnd,
    double ShaftWidth,
    CGPoint Tip,
    CGPoint Left,
    CGPoint Right,
    double CornerRadius,
    double HeadLength,
    double HalfBase)
{
    /// <summary>Build an ArrowShape from a start and end point. The base
    /// edge of the head (Left → Right) sits a head length back from the end
    /// point; the shaft centerline runs from the start point into the head.
    /// A <c>null</c> result is returned when the two points are too close to
    /// form a sensible head, so a bare click is never promoted.</summary>
    public static ArrowShape? Make(CGPoint a, CGPoint b, double lineWidth)
    {
        // All offsets below are measured back from b along the unit direction (dx/len, dy/len), so
        // len must be nonzero before any division.
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len = Annotation.Hypot(dx, dy);
        // Written as a negated comparison so a NaN length also returns null, not just lengths of
        // one unit or less.
        if (!(len > 1.0)) return null;   // a click reflects no real shape

        // headLen: grows with line width, capped at 60% of the line length.
        // halfBase: proportional to the head length.
        double headLen = Math.Min(len * 0.6, lineWidth * 3.4 + 5);
        // Example: lineWidth 4, len 100 gives headLen min(60, 18.6) = 18.6 and halfBase 10.416.
        double halfBase = headLen * 0.56;
        // Pull the head back from the end point, with a floor for thin
        // strokes, so the arrowhead tucks into the shaft.
        double retreat = Math.Max(0.6, lineWidth * 0.45);
        // The tip sits 1.6 × retreat back from b; with lineWidth 4, retreat is 1.8, so the tip is
        // 2.88 back.
        CGPoint tip = new(b.X - dx / len * retreat * 1.6, b.Y - dy / len * retreat * 1.6);
        CGPoint baseCenter = new(b.X - dx / len * (headLen - retreat), b.Y - dy / len * (headLen - retreat));
        // (-dy, dx)/len is the unit perpendicular; Left and Right are mirror offsets of halfBase −
        // retreat on either side of the base centre.
        CGPoint left = new(baseCenter.X - dy / len * (halfBase - retreat), baseCenter.Y + dx / len * (halfBase - retreat));
        CGPoint right = new(baseCenter.X + dy / len * (halfBase - retreat), baseCenter.Y - dx / len * (halfBase - retreat));

        // The shaft stops 0.7 × headLen back from b (13.02 for headLen 18.6) rather than at the
        // tip.
        CGPoint shaftEnd = new(b.X - dx / len * headLen * 0.7, b.Y - dy / len * headLen * 0.7);
        // retreat is stored as CornerRadius, so HeadStrokeWidth equals 2 × retreat.
        return new ArrowShape(a, shaftEnd, lineWidth, tip, left, right, retreat, headLen, halfBase);
    }

    /// <summary>Stroke width for the head outline: twice the corner
    /// radius.</summary>
    public double HeadStrokeWidth => CornerRadius * 2;
}
