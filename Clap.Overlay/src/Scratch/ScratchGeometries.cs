/*
 * Turns a ScratchPath's elements into Direct2D path geometries, either built fresh by Create or
 * built once per path and fill rule by Cached. Stream walks the elements and opens a figure only
 * at the first drawing element after a move. It batches consecutive lines or cubics into single
 * sink calls. Cached geometries hang off the path in a weak table, and the entry's finalizer
 * disposes them once the path is gone.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Clap.Core;
using Vortice.Direct2D1;

namespace Clap.Overlay.Scratch;

/// <summary>
/// Path geometries built from an ink's elements.
/// </summary>
public static class ScratchGeometries
{
    private sealed class Entry
    {
        public ID2D1PathGeometry? Winding;
        public ID2D1PathGeometry? EvenOdd;

        ~Entry()
        {
            Winding?.Dispose();
            EvenOdd?.Dispose();
        }
    }

    private static readonly ConditionalWeakTable<ScratchPath, Entry> Table = new();

    /// <summary>
    /// The ink's own outline in overlay points, as a new geometry.
    /// </summary>
    public static ID2D1PathGeometry Create(ScratchPath path, bool evenOdd = false)
    {
        var geometry = OverlayGraphics.Factory.CreatePathGeometry();
        using var sink = geometry.Open();
        // Alternate is Direct2D's even-odd rule.
        sink.SetFillMode(evenOdd ? FillMode.Alternate : FillMode.Winding);
        Stream(path, sink);
        sink.Close();
        return geometry;
    }

    /// <summary>
    /// The path's geometry for this fill rule, built once and shared for as long as the path
    /// lives; callers must not dispose it.
    /// </summary>
    public static ID2D1PathGeometry Cached(ScratchPath path, bool evenOdd = false)
    {
        var entry = Table.GetValue(path, _ => new Entry());
        // Locking the shared entry means two threads asking for the same fill rule build only one
        // geometry.
        lock (entry)
        {
            return evenOdd
                ? entry.EvenOdd ??= Create(path, evenOdd: true)
                : entry.Winding ??= Create(path);
        }
    }

    private static Vector2 V(CGPoint p) => new((float)p.X, (float)p.Y);

    /// <summary>
    /// Every consecutive run of lines or cubics is one call; every move starts
    /// a new figure.
    /// </summary>
    internal static void Stream(ScratchPath path, ID2D1GeometrySink sink)
    {
        var lines = new List<Vector2>();
        var cubics = new List<BezierSegment>();
        bool begun = false;
        Vector2 start = Vector2.Zero;

        void Flush()
        {
            if (lines.Count > 0)
            {
                // A single pending segment uses the one-segment call rather than a one-element
                // array.
                if (lines.Count == 1) sink.AddLine(lines[0]); else sink.AddLines(lines.ToArray());
                lines.Clear();
            }
            if (cubics.Count > 0)
            {
                if (cubics.Count == 1) sink.AddBezier(cubics[0]); else sink.AddBeziers(cubics.ToArray());
                cubics.Clear();
            }
        }

        void Begin()
        {
            // A figure starts at the last move point, or at (0,0) if no move came first.
            if (begun) return;
            sink.BeginFigure(start, FigureBegin.Filled);
            begun = true;
        }

        void End(FigureEnd how)
        {
            if (!begun) return;
            Flush();
            sink.EndFigure(how);
            begun = false;
        }

        foreach (var element in path.Elements)
        {
            switch (element.Type)
            {
                case ScratchPathElementType.MoveToPoint:
                    // A move ends any pending figure as open. For example, move A, line B, move C
                    // leaves figure A→B open and sets C as the next start.
                    End(FigureEnd.Open);
                    start = V(element.Point0);
                    break;
                case ScratchPathElementType.AddLineToPoint:
                    Begin();
                    // Pending cubics are flushed before a line is queued, so segments reach the
                    // sink in path order.
                    if (cubics.Count > 0) Flush();
                    lines.Add(V(element.Point0));
                    break;
                case ScratchPathElementType.AddQuadCurveToPoint:
                    Begin();
                    // Quadratics are not batched, so both pending lists are flushed first.
                    Flush();
                    sink.AddQuadraticBezier(new QuadraticBezierSegment { Point1 = V(element.Point0), Point2 = V(element.Point1) });
                    break;
                case ScratchPathElementType.AddCurveToPoint:
                    Begin();
                    if (lines.Count > 0) Flush();
                    cubics.Add(new BezierSegment { Point1 = V(element.Point0), Point2 = V(element.Point1), Point3 = V(element.Point2) });
                    break;
                case ScratchPathElementType.CloseSubpath:
                    // After a close, the start is unchanged, so a following segment without a move
                    // begins a new figure at the same point.
                    End(FigureEnd.Closed);
                    break;
            }
        }
        // Ends a trailing figure left open. It does nothing if none was begun.
        End(FigureEnd.Open);
    }
}
