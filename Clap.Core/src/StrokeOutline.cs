/*
 * Turns a list of input points into a filled stroke shape. Samples smooths the points by moving
 * each output point part of the way toward the next input point. Pressures gives each sample a
 * pressure, either the reported one or one derived from step length. Polygon turns these into
 * per-sample half-widths, builds left and right rails offset perpendicular to the path, and joins
 * them with caps into one closed polygon. Path traces that polygon with quadratic segments between
 * edge midpoints; no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// Outline-stroke algorithm: input points → streamline → simulated pressure → tapered,
/// thinned, closed outline polygon.
/// </summary>
public static class StrokeOutline
{
    /// <summary>
    /// Stroke settings; Size is the base width that Width scales by pressure and Thinning.
    /// </summary>
    public record struct Options
    {
        public double Size { get; set; }
        public double Thinning { get; set; } = 0.5; // 0 = flat, 1 = pressure determines full width
        public double Smoothing { get; set; } = 0.5; // 0 = no smoothing, 1 = max smoothing
        public double Streamline { get; set; } = 0.45; // 0 = disable, 1 = max streamline
        public bool SimulatePressure { get; set; } = true; // use derived instead of reported pressure
        /// <summary>
        /// Like TaperEnd, a distance along the smoothed path; 0 keeps a round cap instead of a
        /// tapered point.
        /// </summary>
        public double TaperStart { get; set; }
        public double TaperEnd { get; set; } // distance in canvas units; 0 = off
        public bool Complete { get; set; } = true; // last point lands exactly on the last input point

        public Options(double size)
        {
            Size = size;
        }

        /// <summary>Pen preset; derives pressure when the device reports none.</summary>
        public static Options Pen(double size, bool pressure) => new(size)
        {
            Thinning = 0.5,
            Streamline = 0.4,
            Smoothing = 0.55,
            SimulatePressure = !pressure
        };

        /// <summary>Constant-width marker preset.</summary>
        public static Options Marker(double size) => new(size)
        {
            Thinning = 0,
            Streamline = 0.5,
            Smoothing = 0.6,
            SimulatePressure = false
        };
    }

    /// <summary>
    /// One smoothed point: Vector is the unit direction back toward the previous sample, Distance
    /// the step length from it, and Running the path length from the first sample.
    /// </summary>
    internal record struct Sample(CGPoint Point, double Pressure, CGPoint Vector, double Distance, double Running);

    /// <summary>
    /// A step of this length or longer drives the simulated pressure toward zero in the pressure
    /// step.
    /// </summary>
    internal const double Fast = 12;
    internal const double PressureRate = 0.275;

    /// <summary>Streamline-lerp each point toward the last, computing vectors + running distances.</summary>
    internal static List<Sample> Samples(IReadOnlyList<ScratchPoint> input, Options o)
    {
        if (input.Count == 0) return new();
        var first = input[0];
        if (input.Count == 1) // single point: round dot
            input = new[] { first, new ScratchPoint(first.X + 0.5, first.Y + 0.5, first.P) };

        // Fraction of the remaining gap each output point covers; Streamline 0.45 gives 0.15 +
        // 0.55 × 0.85 = 0.6175, and Streamline 1 still moves 0.15 per step.
        var t = 0.15 + (1 - o.Streamline) * 0.85;
        var pts = new List<Sample> { new(first.Cg, first.P, new CGPoint(1, 1), 0, 0) };
        double run = 0;
        bool started = false;
        for (int i = 1; i < input.Count; i++)
        {
            var pt = input[i];
            bool last = i == input.Count - 1;
            var prev = pts[^1].Point;
            // With Complete, the final sample lands on the raw last point instead of stopping
            // short of it.
            var next = last && o.Complete ? pt.Cg
                     : new CGPoint(prev.X + (pt.X - prev.X) * t, prev.Y + (pt.Y - prev.Y) * t);
            double d = Hypot(next.X - prev.X, next.Y - prev.Y);
            // Steps too small to give a direction are dropped, which also keeps the division below
            // away from zero.
            if (d <= 0.0001) continue;
            if (!started)
            {
                // Until the raw input is a third of Size away from the first point, samples are
                // skipped; the last point is kept regardless.
                if (Hypot(pt.X - first.X, pt.Y - first.Y) < o.Size / 3 && !last) continue;
                started = true;
            }
            run += d;
            pts.Add(new(next, pt.P, new((prev.X - next.X) / d, (prev.Y - next.Y) / d), d, run));
        }
        // The first sample's placeholder vector (1, 1) is replaced by the second sample's
        // direction.
        if (pts.Count > 1) pts[0] = pts[0] with { Vector = pts[1].Vector };
        return pts;
    }

    internal static List<double> Pressures(List<Sample> pts, Options o)
    {
        if (pts.Count == 0) return new();
        // Without simulation the reported pressures pass through unchanged.
        if (!o.SimulatePressure) return pts.Select(s => s.Pressure).ToList();

        // Moves acc toward 1 − r, where r is step length over Fast, at rate r × PressureRate.
        // Short steps barely change it, while a step of Fast or more cuts it by 27.5%.
        double Step(double acc, Sample s)
        {
            double r = Math.Min(1, s.Distance / Fast);
            return Math.Min(1, acc + (Math.Min(1, 1 - r) - acc) * r * PressureRate);
        }
        // Starts at no less than 0.5, then warms up over the first ten samples by averaging each
        // step with the previous value, which halves each change.
        double simulated = Math.Max(pts[0].Pressure, 0.5);
        foreach (var p in pts.Take(10)) simulated = (simulated + Step(simulated, p)) / 2;
        var list = new List<double>(pts.Count);
        foreach (var p in pts)
        {
            simulated = Step(simulated, p);
            list.Add(simulated);
        }
        return list;
    }

    /// <summary>
    /// Scales size by 1 + thinning × (2p − 1), with p clamped to 0..1 and a floor of 15% of size.
    /// Size 10 and thinning 0.5 give 5 at p 0, 10 at p 0.5 and 15 at p 1.
    /// </summary>
    public static double Width(double size, double thinning, double pressure)
    {
        double p = CGMath.Clamp(pressure, 0, 1);
        return Math.Max(size * (1 + thinning * (2 * p - 1)), size * 0.15);
    }

    /// <summary>The closed outline polygon (left rail ⋯ cap ⋯ right rail ⋯ cap).</summary>
    public static List<CGPoint> Polygon(IReadOnlyList<ScratchPoint> input, Options o)
    {
        var pts = Samples(input, o);
        if (pts.Count == 0) return new();
        var first = pts[0];
        var last = pts[^1];
        double totalLength = last.Running;
        // Compared against squared distances, so Size 10 and Smoothing 0.5 give 6.25: a rail point
        // is kept only after moving more than 2.5 units.
        double minMove = Math.Pow(o.Size * o.Smoothing, 2) / 4;
        var pressures = Pressures(pts, o);

        // Per-point half-widths including tapers.
        var radii = new double[pts.Count];
        for (int i = 0; i < pts.Count; i++)
        {
            double r = Width(o.Size, o.Thinning, pressures[i]) / 2;
            var pt = pts[i];
            // Each taper scales the radius by Ease of the distance from its end over the taper
            // length; the 0.01 floor keeps radii positive.
            if (o.TaperStart > 0 && pt.Running < o.TaperStart) r *= Ease(pt.Running / o.TaperStart);
            if (o.TaperEnd > 0 && totalLength - pt.Running < o.TaperEnd) r *= Ease((totalLength - pt.Running) / o.TaperEnd);
            radii[i] = Math.Max(0.01, r);
        }

        // Too few samples, or a path shorter than Size/2, gives a 20-point circle centred between
        // the ends with a radius of at least Size/2.
        if (pts.Count < 2 || totalLength < o.Size / 2)
        {
            var c = pts.Count < 2 ? first.Point : new CGPoint((first.Point.X + last.Point.X) / 2, (first.Point.Y + last.Point.Y) / 2);
            double radius = Math.Max(radii.Length > 0 ? radii.Max() : 0, o.Size / 2);
            var dot = new List<CGPoint>(20);
            for (int i = 0; i < 20; i++)
            {
                double a = i / 20.0 * 2 * Math.PI;
                dot.Add(new(c.X + Math.Cos(a) * radius, c.Y + Math.Sin(a) * radius));
            }
            return dot;
        }

        var left = new List<CGPoint>();
        var right = new List<CGPoint>();
        var prevVector = pts[0].Vector;
        var pl = first.Point;
        var pr = first.Point;

        for (int i = 0; i < pts.Count; i++)
        {
            var pt = pts[i];
            double r = radii[i];
            bool atEnd = i == pts.Count - 1;
            var nextVector = atEnd ? pt.Vector : pts[i + 1].Vector;
            // Dot product of this and the next unit vector. Below zero, the path turns back by
            // more than 90 degrees; the last sample uses 1.
            double dpr = atEnd ? 1 : (nextVector.X * pt.Vector.X + nextVector.Y * pt.Vector.Y);

            if (i > 0 && !atEnd && dpr < 0)
            {
                // U-turn: round cap toward the old direction.
                var rot = new CGPoint(prevVector.Y * r, -prevVector.X * r);
                // Fourteen points per side sweep a half circle of radius r around the sample,
                // starting perpendicular to the previous direction. The rail trackers then jump to
                // the sweep ends.
                const int steps = 13;
                for (int k = 0; k <= steps; k++)
                {
                    double a = Math.PI * k / steps;
                    var L = Rotate(new(-rot.X, -rot.Y), a);
                    left.Add(new(pt.Point.X + L.X, pt.Point.Y + L.Y));
                    var R = Rotate(rot, -a);
                    right.Add(new(pt.Point.X + R.X, pt.Point.Y + R.Y));
                }
                pl = left[^1];
                pr = right[^1];
                prevVector = pt.Vector;
                continue;
            }

            // Blend of next and current direction weighted by dpr: a straight path (dpr 1) uses
            // the current vector and a right angle (dpr 0) uses the next one. The perpendicular
            // scaled by r gives both rail points.
            var offset = Normalized(Lerp(nextVector, pt.Vector, dpr));
            var offL = new CGPoint(offset.Y * r, -offset.X * r);
            var tl = new CGPoint(pt.Point.X - offL.X, pt.Point.Y - offL.Y);
            var tr = new CGPoint(pt.Point.X + offL.X, pt.Point.Y + offL.Y);
            // The first two samples and the last are always kept; the others only after moving
            // more than minMove from the previous kept point on that rail.
            if (i <= 1 || atEnd || Dist2(pl, tl) > minMove) { left.Add(tl); pl = tl; }
            if (i <= 1 || atEnd || Dist2(pr, tr) > minMove) { right.Add(tr); pr = tr; }
            prevVector = pt.Vector;
        }

        // Caps.
        double firstR = radii[0];
        double lastR = radii[^1];
        var secondPt = pts[Math.Min(1, pts.Count - 1)].Point;
        var secondLastPt = pts[Math.Max(0, pts.Count - 2)].Point;
        var startDir = Normalized(new CGPoint(secondPt.X - first.Point.X, secondPt.Y - first.Point.Y));
        var endDir = Normalized(new CGPoint(last.Point.X - secondLastPt.X, last.Point.Y - secondLastPt.Y));

        var capEnd = new List<CGPoint>();
        var capStart = new List<CGPoint>();

        // Without an end taper, 13 points from turning the perpendicular in steps of π/14 round
        // off the end, leaving out the two endpoints the rails already supply. With a taper, the
        // cap is only the tip point.
        if (o.TaperEnd <= 0)
        {
            var rot = new CGPoint(endDir.Y, -endDir.X);
            const int steps = 14;
            for (int i = 1; i < steps; i++)
            {
                var p = Rotate(rot, Math.PI * i / steps);
                capEnd.Add(new(last.Point.X + p.X * lastR, last.Point.Y + p.Y * lastR));
            }
        }
        else capEnd.Add(last.Point);

        // Mirrors the end cap with the opposite perpendicular, so it sweeps from the right rail's
        // first point back to the left rail's.
        if (o.TaperStart <= 0)
        {
            var rot = new CGPoint(-startDir.Y, startDir.X);
            const int steps = 14;
            for (int i = 1; i < steps; i++)
            {
                var p = Rotate(rot, Math.PI * i / steps);
                capStart.Add(new(first.Point.X + p.X * firstR, first.Point.Y + p.Y * firstR));
            }
        }
        else capStart.Add(first.Point);

        // Reversing right makes one loop: down the left rail, around the end cap, back along the
        // right rail, then around the start cap.
        right.Reverse();
        var outline = new List<CGPoint>(left.Count + right.Count + capEnd.Count + capStart.Count);
        outline.AddRange(left);
        outline.AddRange(capEnd);
        outline.AddRange(right);
        outline.AddRange(capStart);
        return outline;
    }

    /// <summary>Midpoint quadratic outline path.</summary>
    public static ScratchPath Path(IReadOnlyList<CGPoint> polygon)
    {
        CGPoint Mid(CGPoint a, CGPoint b) => new((a.X + b.X) / 2, (a.Y + b.Y) / 2);

        var pts = polygon;
        var p = new ScratchPath();
        int count = pts.Count;
        // Fewer than three points give an empty path.
        if (count <= 2) return p;

        // Starts at the midpoint of the closing edge. For each vertex, it adds a quadratic segment
        // ending at the midpoint of the vertex's next edge, with the vertex passed as the other
        // point.
        p.MoveTo(Mid(pts[count - 1], pts[0]));
        for (int i = 0; i < count; i++) p.AddQuadCurve(Mid(pts[i], pts[(i + 1) % count]), pts[i]);
        p.CloseSubpath();
        return p;
    }

    /// <summary>
    /// Builds the outline polygon and traces it in one call.
    /// </summary>
    public static ScratchPath Path(IReadOnlyList<ScratchPoint> points, Options o)
        => Path(Polygon(points, o));

    // MARK: - Shape helpers

    static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
    /// <summary>
    /// Ease-out t(2 − t) on t clamped to 0..1; 0.5 gives 0.75.
    /// </summary>
    static double Ease(double t) { t = CGMath.Clamp(t, 0, 1); return t * (2 - t); }

    /// <summary>
    /// Rotates v by a radians with the standard rotation matrix.
    /// </summary>
    static CGPoint Rotate(CGPoint v, double a)
    {
        double c = Math.Cos(a), s = Math.Sin(a);
        return new(v.X * c - v.Y * s, v.X * s + v.Y * c);
    }

    static CGPoint Normalized(CGPoint v)
    {
        double length = Hypot(v.X, v.Y);
        // A zero vector falls back to (1, 0), so cap directions stay defined when two samples
        // coincide.
        return length > 0 ? new(v.X / length, v.Y / length) : new(1, 0);
    }

    static CGPoint Lerp(CGPoint a, CGPoint b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    /// <summary>
    /// Squared distance, matching the squared minMove threshold.
    /// </summary>
    static double Dist2(CGPoint a, CGPoint b) { var d = a.X - b.X; var e = a.Y - b.Y; return d * d + e * e; }
}
