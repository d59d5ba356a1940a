namespace Clap.Core;

/// <summary>
/// How the displayed clip's thumbnails lie along the time ruler: cells step evenly
/// in timeline time and each samples the source time under it. Cached by source
/// time only (ms-exact), so toggling speeds doesn't re-extract.
/// TImage is the thumbnail's image type, so this whole policy is testable without
/// any graphics framework.
/// </summary>
public sealed class Filmstrip<TImage> where TImage : class
{
    readonly Dictionary<int, TImage> _cache = new();
    readonly List<int> _keys = new();

    /// <summary>One visible cell the filmstrip can cover: the playhead time it starts at,
    /// the source it samples (ms, exact) and a slack in source ms.</summary>
    public readonly record struct Slot(double T, int Source, int Slack);

    /// <summary>
    /// What to draw: one cell of film height × aspect wide, stepped along each placed
    /// clip, across the visible time plus one cell either side.
    /// </summary>
    public static List<Slot> Slots(
        TimelineScale scale, double filmHeight, double aspect, EditSequence sequence)
    {
        // A cell of 4 points or less, or a NaN cell or scale, draws nothing.
        var cell = filmHeight * aspect;
        if (!(cell > 4) || !(scale.PointsPerSecond > 0)) return new List<Slot>();
        // Cell width in seconds of timeline time, e.g. 60 wide at 120 pt/s gives 0.5 s.
        var dur = cell / scale.PointsPerSecond;
        var from = scale.Time(0) - dur;
        var to = scale.Time(scale.Width) + dur;

        var slots = new List<Slot>();
        foreach (var p in sequence.Placed)
        {
            if (p.End < from || p.Start > to) continue;
            for (double t = p.Start; t < p.End; t += dur)
            {
                if (t < from || t > to) continue;
                var source = p.SourceTime(t);
                // Slack is half a cell in source ms, scaled by the speed there, e.g. 0.5 s at 2x
                // gives 500.
                slots.Add(new Slot(t, (int)CGMath.Rounded(source * 1000), (int)(dur * p.SpeedAtSource(source) * 0.5 * 1000)));
            }
        }
        return slots;
    }

    /// <summary>
    /// Sources without a cached thumbnail, distinct and in ascending order — what to extract.
    /// </summary>
    public List<int> Missing(IEnumerable<Slot> wanted)
    {
        return wanted.Select(w => w.Source).Where(s => !_cache.ContainsKey(s)).Distinct().Order().ToList();
    }

    public void Store(TImage image, int key, IReadOnlySet<int> wanted)
    {
        // Past 800 entries, drop everything not currently wanted and rebuild the sorted key list.
        if (_cache.Count > 800)
        {
            foreach (var k in _cache.Keys.Where(k => !wanted.Contains(k)).ToList()) _cache.Remove(k);
            _keys.Clear();
            _keys.AddRange(_cache.Keys.Order());
        }
        var added = !_cache.ContainsKey(key);
        _cache[key] = image;
        // Keeps _keys sorted and duplicate-free, which the nearest lookup relies on.
        if (added) _keys.Insert(InsertionIndex(key), key);
    }

    int InsertionIndex(int key)
    {
        int a = 0, b = _keys.Count;
        while (a < b)
        {
            // Lower bound: first index whose key is not less than the given key.
            int m = (a + b) / 2;
            if (_keys[m] < key) a = m + 1;
            else b = m;
        }
        return a;
    }

    /// <summary>The slot's own thumbnail, else any already cached at the closest
    /// source — a held frame beats a blank, and the exact one takes over when it lands.</summary>
    public TImage? Image(Slot slot)
    {
        if (_cache.TryGetValue(slot.Source, out var exact)) return exact;
        var index = InsertionIndex(slot.Source);
        int? best = null;
        // Only the neighbours either side of the insertion point can be closest; on a tie the
        // lower key wins.
        foreach (var index2 in new[] { index - 1, index }) {
            if (index2 >= 0 && index2 < _keys.Count) {
                if (best is int best2 && Math.Abs(_keys[index2] - slot.Source) >= Math.Abs(best2 - slot.Source)) continue;
                best = _keys[index2];
            }
        }
        return best is int k ? _cache[k] : null;
    }
}
