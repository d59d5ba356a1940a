using System;
using System.Collections.Generic;

namespace Clap.Core;

/// <summary>
/// Keeps the recent positions and shapes of the pointer, so that where it was
/// and what it showed can be looked up for the moment something happened.
/// </summary>
public sealed class LivePointer
{
    /// <summary>Seconds of samples kept once the list grows long.</summary>
    public const double Kept = 2;

    /// <summary>Records where the pointer was at a moment.</summary>
    public void Moved(CGPoint p, double t)
    {
        // Samples out of order or at the same place as the last are skipped.
        if (_samples.Count > 0)
        {
            var last = _samples[^1];
            if (t < last.T) return;
            if (last.X == p.X && last.Y == p.Y) return;
        }
        _samples.Add((t, p.X, p.Y));
        // The list is trimmed only after it passes 512 samples, and then only samples older than
        // Kept seconds are removed.
        if (_samples.Count > 512)
        {
            int cut = _samples.FindLastIndex(s => s.T < t - Kept);
            // The sample at the cut index is kept, so there is still a point to ease from at the
            // start of the kept window.
            if (cut > 0) _samples.RemoveRange(0, cut);
        }
    }

    /// <summary>Records a change of pointer shape.</summary>
    public void Shaped(int cursor, double t)
    {
        if (_shapes.Count > 0 && _shapes[^1].Cursor == cursor) return;
        _shapes.Add((t, cursor));
        // Only the 64 most recent shapes are kept.
        if (_shapes.Count > 64) _shapes.RemoveRange(0, _shapes.Count - 64);
    }

    /// <summary>
    /// Where the pointer was at that moment. Between two samples far apart,
    /// the earlier point is held until a frame before the later one and then
    /// eased toward it.
    /// </summary>
    public CGPoint? Position(double t)
    {
        if (_samples.Count == 0) return null;
        // Times outside the recorded span are clamped to the first or last point.
        if (t <= _samples[0].T) return new CGPoint(_samples[0].X, _samples[0].Y);
        if (t >= _samples[^1].T) return new CGPoint(_samples[^1].X, _samples[^1].Y);
        int lo = 0, hi = _samples.Count - 1;
        while (lo < hi)
        {
            // Rounds up so that lo always advances; the loop ends at the last sample at or before
            // t.
            int mid = (lo + hi + 1) / 2;
            if (_samples[mid].T <= t) lo = mid; else hi = mid - 1;
        }
        var (a, b) = (_samples[lo], _samples[lo + 1]);
        // For a gap wider than 1/24 s the earlier point is held until 1/60 s before the later
        // sample. For example, with samples at 0 and 0.5, the point holds until about 0.483 s and
        // then eases over.
        double keep = b.T - a.T > 1.0 / 24 ? b.T - 1.0 / 60 : a.T;
        if (t <= keep) return new CGPoint(a.X, a.Y);
        double f = (t - keep) / Math.Max(b.T - keep, 1e-9);
        return new CGPoint(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
    }

    /// <summary>Which shape that moment is showing.</summary>
    public int Shape(double t)
    {
        // -1 means no shape has been recorded yet.
        if (_shapes.Count == 0) return -1;
        for (int i = _shapes.Count - 1; i >= 0; i--) if (_shapes[i].T <= t) return _shapes[i].Cursor;
        // A moment before the first recorded shape gets the earliest shape.
        return _shapes[0].Cursor;
    }

    readonly List<(double T, double X, double Y)> _samples = [];
    readonly List<(double T, int Cursor)> _shapes = [];
}
