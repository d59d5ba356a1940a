using System.Runtime.CompilerServices;
using Clap.Core;
using SharpGen.Runtime;
using Vortice.Direct2D1;

namespace Clap.Overlay.Scratch;

/// <summary>
/// Geometry realizations kept per path, keyed by kind, tolerance, stroke width
/// and stroke style, so a path's fills and strokes are not realized again on
/// every draw. Each path's realizations are released together with the path.
/// </summary>
internal static class ScratchRealizations
{
    /// <summary>
    /// Even-odd and winding fills of one path are kept apart.
    /// </summary>
    enum Kind { Fill, FillEvenOdd, Stroke }

    /// <summary>
    /// The style goes by its key string, so equal styles share a realization.
    /// </summary>
    readonly record struct Key(Kind Kind, float Tolerance, float Width, string? Style);

    sealed class Entry
    {
        public readonly List<(Key Key, ID2D1GeometryRealization Realization)> Items = new();

        ~Entry()
        {
            // Realizations are released with their path when its entry is finalized.
            foreach (var (_, realization) in Items) realization.Dispose();
        }
    }

    static readonly ConditionalWeakTable<ScratchPath, Entry> Table = new();

    // At most this many realizations are kept per path; the oldest goes first.
    const int PerPath = 4;

    /// <summary>
    /// The key has no geometry, so one path is taken to keep one geometry.
    /// </summary>
    public static ID2D1GeometryRealization Filled(ID2D1DeviceContext1 dc, ScratchPath path, bool evenOdd, ID2D1Geometry geometry, float tolerance) =>
        Get(path, new Key(evenOdd ? Kind.FillEvenOdd : Kind.Fill, tolerance, 0, null), () => dc.CreateFilledGeometryRealization(geometry, tolerance));

    public static ID2D1GeometryRealization Stroked(ID2D1DeviceContext1 dc, ScratchPath path, ID2D1Geometry geometry, float width, StrokeStyles.Entry style, float tolerance) =>
        Get(path, new Key(Kind.Stroke, tolerance, width, style.Key), () => dc.CreateStrokedGeometryRealization(geometry, tolerance, width, style.Style));

    static ID2D1GeometryRealization Get(ScratchPath path, Key key, Func<ID2D1GeometryRealization> make)
    {
        var entry = Table.GetValue(path, static _ => new Entry());
        // Locked per path so two threads do not realize the same key twice.
        lock (entry)
        {
            for (int i = 0; i < entry.Items.Count; i++)
                if (entry.Items[i].Item1 == key) return entry.Items[i].Item2;
            // Made before eviction, so a throwing factory leaves the cache untouched.
            var made = make();
            // A full entry drops its oldest realization.
            if (entry.Items.Count >= PerPath) { entry.Items[0].Item2.Dispose(); entry.Items.RemoveAt(0); }
            entry.Items.Add((key, made));
            return made;
        }
    }
}
