namespace Clap.Core;

using static Clap.Core.ScratchGeometry;

/// <summary>
/// Eraser math, pure: split a stroke into the pieces the eraser didn't touch. A swept eraser
/// path is treated as a polyline, and every sample of the stroke is tested against all of its
/// segments at once.
/// </summary>
public static class ScratchErase
{
    /// <summary>
    /// The strokes *<paramref name="item"/>* becomes after erasing a disc of
    /// <paramref name="radius"/> along <paramref name="path"/> — zero or more pieces. Only
    /// strokes split: text and images hit-test whole, so a partial erase of them would just be
    /// an edit.
    /// </summary>
    public static List<ScratchItem> Split(ScratchItem item, IReadOnlyList<CGPoint> path, double radius)
    {
        if (!item.Kind.IsStroke || path.Count == 0)
        {
            return [item];
        }

        // An eraser disc touches the stroke's edge rather than its centreline, so half the stroke
        // width is added to the reach.
        double reach = radius + item.StrokeWidth / 2;
        // A one-point path becomes a zero-length segment, so Distance measures from that point and
        // the eraser acts as a dot.
        var segs = path.Count == 1 ? new[] { (path[0], path[0]) } : Pairs(path).ToArray();
        bool Erased(CGPoint p) => segs.Any(s => Distance(p, s.Item1, s.Item2) <= reach);

        // Densify: sample points lie some distance apart, so straight *between* two of them
        // the stroke can run through the eraser entirely. Walk the polyline in sub-radius steps
        // instead (pressure interpolated along, so the surviving parts keep their line), then
        // cut per sample.
        List<ScratchPoint> walked = [];
        for (var k = 0; k + 1 < item.Points.Length; k++)
        {
            var a = item.Points[k];
            var b = item.Points[k + 1];
            walked.Add(a);
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // The step is half the reach, so consecutive samples cannot both fall outside a disc
            // that still crosses the line between them. The 0.5 floor stops a zero or tiny reach
            // from producing endless samples.
            double length = Math.Sqrt(dx * dx + dy * dy), step = Math.Max(reach / 2, 0.5);
            if (length > step)
            {
                for (int n = (int)(length / step), j = 1; j <= n; j++)
                {
                    // Interior samples are spaced at j/(n + 1), so neither endpoint is repeated.
                    // For a length of 10 and a step of 3, n is 3 and samples land at 2.5, 5 and
                    // 7.5.
                    double u = (double)j / (n + 1);
                    walked.Add(new(a.X + dx * u, a.Y + dy * u, a.P + (b.P - a.P) * u));
                }
            }
        }
        if (item.Points.Length > 0)
        {
            walked.Add(item.Points[^1]);
        }

        List<List<ScratchPoint>> runs = [];
        List<ScratchPoint> run = [];
        foreach (var p in walked)
        {
            if (Erased(p.Cg))
            {
                if (run.Count > 0)
                {
                    runs.Add(run);
                    run = [];
                }
            }
            else
            {
                run.Add(p);
            }
        }
        if (run.Count > 0)
        {
            runs.Add(run);
        }

        // Nothing cut: hand the original back unchanged, id and all.
        if (runs is [var single] && single.Count == walked.Count)
        {
            return [item];
        }

        // The first piece keeps the original id; the rest are new pieces with fresh identities
        // and everything *else* inherited.
        return runs.Where(r => r.Count >= 2).Select((r, i) =>
        {
            // The copy is changed, not the input, so the original item is left as it was.
            var piece = item;
            if (i > 0)
            {
                piece.Id = Guid.NewGuid();
            }
            piece.Points = [.. r];
            return piece;
        }).ToList();
    }
}
