using System.Linq;
using Clap.Core;
using Vortice.Direct2D1;

namespace Clap.Overlay.Scratch;

/// <summary>
/// Interned Direct2D stroke styles for a Scratch line's cap/join/dash. Styles are device
/// independent and cheap to keep, but each is a COM object that must not be disposed while in use.
/// </summary>
internal static class StrokeStyles
{
    /// <summary>
    /// A cached style together with the text key it was interned under; the key holds cap, join and
    /// the dash widths already divided by the line width.
    /// </summary>
    internal sealed record Entry(ID2D1StrokeStyle1 Style, string Key);

    private static readonly Dictionary<string, Entry> Cache = new();
    private static readonly Entry[] Solid = new Entry[3 * 3];
    private static readonly Lock Gate = new();

    public static Entry Get(ScratchLineCap cap, ScratchLineJoin join, IReadOnlyList<double> dash,
        double lineWidth)
    {
        // An empty list, any negative width, or all zeros falls back to a solid line. For example,
        // [0, 0] and [4, -1] both draw solid.
        if (dash.Count <= 0 || !dash.All(d => d >= 0) || dash.All(d => d <= 0))
        {
            // The solid styles sit in a fixed table indexed as cap * 3 + join, so cap and join
            // values must stay within 0..2. They are built once per pair and are never evicted.
            ref var slot = ref Solid[(int)cap * 3 + (int)join];
            return Volatile.Read(ref slot) ?? (slot = Make(cap, join, null));
        }

        // An odd dash count is repeated to an even one, and the widths are given in units of the
        // line width, as Direct2D expects for custom dashes.
        var count = dash.Count % 2 == 0 ? dash.Count : dash.Count * 2;
        var dashes = new float[count];
        for (var i = 0; i < count; i++)
        {
            // For example, dash [6, 3, 2] at width 2 becomes [3, 1.5, 1, 3, 1.5, 1]. A zero line
            // width divides to infinity here.
            dashes[i] = (float)(dash[i % dash.Count] / lineWidth);
        }
        return Make(cap, join, dashes);
    }

    private static Entry Make(ScratchLineCap cap, ScratchLineJoin join, float[]? dashes)
    {
        // The round-trip format keeps keys distinct for floats that differ only in their last
        // bits. Solid keys end in an empty dash part.
        var key = $"{cap}/{join}/{(dashes == null ? "" : string.Join(",", dashes.Select(d => d.ToString("R",
            System.Globalization.CultureInfo.InvariantCulture))))}";
        using var _ = Gate.EnterScope();
        if (Cache.TryGetValue(key, out var entry))
        {
            return entry;
        }
        // A runaway sweep of distinct dash widths shouldn't grow the cache unbounded, so it's flushed
        // wholesale past the cap - lazy interning absorbs the refill.
        if (Cache.Count > 256)
        {
            // Clearing only drops the dictionary references. Entries already handed out keep their
            // styles, so nothing is disposed here.
            Cache.Clear();
        }
        var capStyle = cap switch
        {
            ScratchLineCap.Round => CapStyle.Round,
            ScratchLineCap.Square => CapStyle.Square,
            _ => CapStyle.Flat
        };
        var properties = new StrokeStyleProperties1
        {
            StartCap = capStyle,
            EndCap = capStyle,
            DashCap = capStyle,
            LineJoin = join switch
            {
                ScratchLineJoin.Round => LineJoin.Round,
                ScratchLineJoin.Bevel => LineJoin.Bevel,
                _ => LineJoin.MiterOrBevel
            },
            MiterLimit = 10,
            DashStyle = dashes == null ? DashStyle.Solid : DashStyle.Custom,
            DashOffset = 0,
            TransformType = StrokeTransformType.Normal
        };
        entry = new Entry(dashes == null
            ? OverlayGraphics.Factory.CreateStrokeStyle(properties)
            : OverlayGraphics.Factory.CreateStrokeStyle(properties, dashes), key);
        Cache[key] = entry;
        return entry;
    }
}
