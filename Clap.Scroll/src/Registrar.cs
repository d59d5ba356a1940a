/*
 * Estimates the vertical shift between two equally sized frames of per-cell features, where a cell
 * is one matchable tile in one row. Register first compares each cell with the same cell in the
 * other frame to mark it static or changed, and stops early when too few informative cells exist
 * or almost none changed. Changed cells in the new frame then vote for offsets by looking up their
 * tile key in a RowTable built from the previous frame. Vote peaks, a window around any expected
 * offset and the BlockSearch peaks with their neighbourhoods become candidates. Verify scores each
 * candidate, and the ranking, tie grouping and expectation rules choose the result. All working
 * buffers come from a per-thread Scratch instance and are reused on every call.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Clap.Scroll;

/// <summary>
/// Measures how far one frame scrolled relative to the next.
/// </summary>
public static partial class Registrar
{
    /// <summary>
    /// The summed difference below which two cells count as the same content.
    /// </summary>
    internal const int Tolerance = 48;

    /// <summary>
    /// The share of comparable cells the chosen offset must explain.
    /// </summary>
    internal const double MinConfidence = 0.30;

    // Multiplier for per-tile hash keys and for the row table's home slots.
    const ulong TileSalt = 11400714819323198485UL;

    /// <summary>
    /// Registers <paramref name="n"/> against <paramref name="p"/> and returns how far the
    /// viewport moved.
    /// </summary>
    public static unsafe Registration Register(FrameFeatures p, FrameFeatures n,
                                               RegistrationOptions options = default)
    {
        // Only NoMotion reports 1 in the confidence position, because an unchanged frame makes
        // offset 0 certain; every other failure reports 0, no inliers and no candidate list.
        static Registration Fail(RegistrationOutcome outcome, string why) =>
            new Registration(outcome, 0, outcome == RegistrationOutcome.NoMotion ? 1 : 0, 0, 0, false, why, null);

        ArgumentNullException.ThrowIfNull(p);
        ArgumentNullException.ThrowIfNull(n);

        // Cell index i = y * tc + t addresses both frames' arrays, so this is only valid when both
        // frames share the same height and layout.
        if (p.Width != n.Width || p.Height != n.Height || p.Layout != n.Layout)
        {
            throw new ArgumentException("The frames differ in size or tile layout.", nameof(n));
        }

        int rows = n.Height;
        int width = n.Width;
        int tc = n.Layout.Count;

        // Only the first mt tiles of a row take part, while tc stays the row stride. With tc = 10,
        // cell (y = 3, t = 2) sits at index 32.
        int mt = n.Layout.MatchCount;
        var tiles = n.Layout.tiles;

        // With rows = 600, margin = 60 and maxShift = 540, so every tested offset keeps at least
        // 60 overlapping rows. With rows = 50, the floor of 8 gives maxShift = 42.
        int margin = Math.Max(8, options.MinOverlap ?? rows / 10);
        int maxShift = rows - margin;

        var expected = options.Expected;

        var scratch = Scratch.Current;

        ulong[] hp = p.Hash;
        ulong[] hn = n.Hash;

        fixed (byte* pp = p.Gray.Pixels)
        fixed (byte* np = n.Gray.Pixels)
        {
            bool[] isStatic = scratch.Static(rows * tc);
            int detailed = 0, changed = 0;

            for (int y = 0; y < rows; y++)
            {
                for (int t = 0; t < mt; t++)
                {
                    int i = y * tc + t;
                    bool informative = n.Informative(i) || p.Informative(i);
                    // A cell counts as static when it matches the cell at the same row, by hash or
                    // by pixels. Static cells are later excluded from voting and verification, so
                    // unmoved content cannot argue for offset 0.
                    bool same = hp[i] == hn[i] || FrameFeatures.CellsMatch(np, y, pp, y, width, tiles[t]);
                    isStatic[i] = same;

                    if (informative)
                    {
                        detailed++;
                        if (!same) changed++;
                    }
                }
            }

            // Featureless means fewer than max(8, mt) cells are informative in either frame.
            if (detailed < Math.Max(8, mt))
            {
                return Fail(RegistrationOutcome.Featureless,
                    Inv($"only {detailed} detailed cells"));
            }

            // With 1000 detailed cells the limit is max(2, 4) = 4, so up to four changed cells
            // still count as no motion.
            if (changed <= Math.Max(2, detailed / 250))
            {
                return Fail(RegistrationOutcome.NoMotion,
                    Inv($"{changed} of {detailed} detailed cells changed"));
            }

            // Offsets from -rows to +rows map to indices 0..2*rows by adding rows. With rows =
            // 600, d = -540 lands at index 60.
            int span = 2 * rows + 1;
            int[] votes = scratch.Votes(span);
            int voted = 0;

            // The previous frame is hashed compactly: one entry per tile key keeping at most a
            // few rows, so each lookup of a new-frame tile reads a short list.
            RowTable table = scratch.Table;
            // The table is sized for the worst case of every matchable cell being informative.
            table.Reset(rows * mt);

            for (int y = 0; y < rows; y++)
            {
                for (int t = 0; t < mt; t++)
                {
                    int i = y * tc + t;
                    if (p.Informative(i))
                    {
                        // XOR with t * TileSalt lets equal hashes in different tile columns form
                        // different keys. Tile 0 keeps its raw hash.
                        table.Add(hp[i] ^ ((ulong)t * TileSalt), y);
                    }
                }
            }

            for (int y = 0; y < rows; y++)
            {
                for (int t = 0; t < mt; t++)
                {
                    int i = y * tc + t;
                    if (!n.Informative(i) || isStatic[i])
                    {
                        continue;
                    }

                    int slot = table.Find(hn[i] ^ ((ulong)t * TileSalt));
                    if (slot < 0)
                    {
                        continue;
                    }

                    var rowsWith = table.Rows(slot);

                    // Content tiles repeat over a uniform page, so hits from a key found on
                    // many rows would only blur the vote.
                    if (rowsWith.Length > 6)
                    {
                        // The table keeps at most seven rows per key, so a length of 7 means the
                        // key was seen on seven or more rows.
                        continue;
                    }

                    voted++;

                    foreach (var py in rowsWith)
                    {
                        // py - y matches Verify, which pairs new row y with previous row y + d. A
                        // shift of 0 is skipped because unchanged cells were already marked
                        // static.
                        int d = py - y;
                        if (d == 0 || Math.Abs(d) > maxShift)
                        {
                            continue;
                        }

                        votes[d + rows]++;
                    }
                }
            }

            var candidates = scratch.Candidates;
            candidates.Clear();
            // Up to four local vote peaks with at least three votes each become candidates.
            TopOffsets(votes, span, rows, 4, 3, candidates);

            // The expectation is used only if it lies within maxShift plus a fifth of the height.
            // With rows = 600 and e = 100, margin0 = 120 and the window is -20..220. Starting
            // bestVotes at 2 means the peak needs three or more votes, and ties keep the lowest d.
            if (expected is int e && Math.Abs(e) <= maxShift + rows / 5)
            {
                int margin0 = Math.Max(16, rows / 5);
                int from = Math.Max(-maxShift, e - margin0);
                int to = Math.Min(maxShift, e + margin0);
                int top = 0, bestVotes = 2;

                for (int d = from; d <= to; d++)
                {
                    if (d != 0 && votes[d + rows] > bestVotes)
                    {
                        bestVotes = votes[d + rows];
                        top = d;
                    }
                }

                if (top != 0)
                {
                    if (!candidates.Contains(top)) candidates.Add(top);

                    // A repeated row leaves the true offset just beside the peak, close enough
                    // to outvote it on a plateau. Prefer the nearest near-plateau shift to the
                    // expectation; the verification below decides which of the two then wins.
                    int refined = top;

                    for (int d = from; d <= to; d++)
                    {
                        // A shift qualifies when it has at least 30% of the peak's votes, lies
                        // closer to e than the current choice, and neither neighbour has more
                        // votes. With bestVotes = 20 it needs six or more votes.
                        if (d != 0 && votes[d + rows] * 10 >= bestVotes * 3
                            && Math.Abs(d - e) < Math.Abs(refined - e))
                        {
                            int v = votes[d + rows];
                            if (!(d - 1 + rows >= 0 && votes[d - 1 + rows] > v)
                                && !(d + 1 + rows < span && votes[d + 1 + rows] > v))
                            {
                                refined = d;
                            }
                        }
                    }

                    if (!candidates.Contains(refined)) candidates.Add(refined);
                }
            }

            // The vote search is the speed-up; verification decides.
            var found = scratch.Found;
            // Results are read from found, which the search fills; AddNeighbourhoods then turns
            // each entry into a run of candidates.
            BlockSearch(p, n, isStatic, maxShift, default, found, scratch);

            // A block peak and its vote candidate need not land on exactly the same shift, so
            // the neighbourhood of every block peak is put up for verification.
            AddNeighbourhoods(found, candidates, maxShift);

            // A repeated row gives the block search several near-equal peaks, so the expected
            // offset is searched around as well whenever it is usable.
            if (expected is int hint && hint != 0 && Math.Abs(hint) <= maxShift)
            {
                if (!candidates.Contains(hint)) candidates.Add(hint);

                // The window reaches at least 24 rows each side of the hint, or an eighth of the
                // height when that is larger.
                int range = Math.Max(24, rows / 8);
                BlockSearch(p, n, isStatic, maxShift, new IntRange(hint - range, hint + range + 1), found, scratch);
                AddNeighbourhoods(found, candidates, maxShift);
            }

            if (candidates.Count == 0)
            {
                return Fail(RegistrationOutcome.Mismatch,
                    Inv($"no candidate offset ({voted} cells voted)"));
            }

            var scored = scratch.Scored;
            scored.Clear();

            foreach (int d in candidates)
            {
                // Each candidate is scored independently against the same static mask.
                var (inliers, counted) = Verify(pp, np, p, n, d, isStatic);
                scored.Add(new Scored(d, inliers, counted));
            }

            // With mt = 8 the floor of 24 applies; with mt = 20 a winner needs 40 inliers.
            int minInliers = Math.Max(24, mt * 2);

            // Ranks by Score, which equals inliers minus outliers. Equal scores prefer the offset
            // nearest the expectation, or nearest zero when there is none.
            static bool CloserThanBest(Scored a, Scored b, int? target)
            {
                if (a.Score != b.Score)
                {
                    return a.Score > b.Score;
                }

                return target is int t
                    ? Math.Abs(a.D - t) < Math.Abs(b.D - t)
                    : Math.Abs(a.D) < Math.Abs(b.D);
            }

            // The sort is stable, so exact ties keep the order in which candidates were gathered.
            StableSort(scored, (a, b) => CloserThanBest(a, b, expected));

            Scored best = scored[0];

            // The expectation settles between nearby offsets the verification cannot separate.
            if (expected is int target0)
            {
                Scored? agreed = null;

                foreach (var s in scored)
                {
                    // best itself qualifies at distance 0. The result is therefore the qualifying
                    // offset nearest the expectation: within 3 rows of best, a ratio no more than
                    // 0.001 lower, and at least 80% of best's inliers.
                    if (Math.Abs(s.D - best.D) <= 3 && s.Ratio >= best.Ratio - 0.001
                        && s.Inliers * 10 >= best.Inliers * 8
                        && (agreed is not Scored a || Math.Abs(s.D - target0) < Math.Abs(a.D - target0)))
                    {
                        agreed = s;
                    }
                }

                best = agreed ?? best;
            }

            // A tie between widely separated offsets is often a repeated row picking up
            // coincidental agreement. Group tied offsets and record that it was a close call.
            var tied = new List<Scored>();

            foreach (var s in scored)
            {
                // A rival counts as tied only if it is more than 8 rows away, has enough inliers,
                // reaches 90% of best's ratio and passes the confidence floor.
                if (Math.Abs(s.D - best.D) > 8 && s.Inliers >= minInliers
                    && s.Ratio >= 0.90 * best.Ratio && s.Ratio >= MinConfidence)
                {
                    tied.Add(s);
                }
            }

            bool ambiguously = tied.Count > 0;

            if (ambiguously)
            {
                var all = new List<Scored>(tied.Count + 1) { best };
                all.AddRange(tied);
                // After sorting by score, each cluster within 8 rows is represented by its
                // highest-scoring member.
                StableSort(all, static (a, b) => a.Score > b.Score);

                var peaks = new List<Scored>();

                foreach (var s in all)
                {
                    bool near = false;

                    foreach (var keep in peaks)
                    {
                        if (Math.Abs(keep.D - s.D) <= 8) { near = true; break; }
                    }

                    if (!near)
                    {
                        peaks.Add(s);
                    }
                }

                if (expected is int target)
                {
                    // The peak nearest the target wins. Ambiguity remains only when the runner-up
                    // is not clearly farther: with rows = 600 the required gap is 30, so distances
                    // of 10 and 35 stay ambiguous.
                    best = FirstMin(peaks, s => Math.Abs(s.D - target));

                    int runnerUp = int.MaxValue;

                    foreach (var s in peaks)
                    {
                        if (s.D != best.D)
                        {
                            runnerUp = Math.Min(runnerUp, Math.Abs(s.D - target));
                        }
                    }

                    ambiguously = runnerUp - Math.Abs(best.D - target) < Math.Max(8, rows / 20);
                }
                else
                {
                    // Without an expectation, the smallest absolute shift wins among the distinct
                    // peaks.
                    best = FirstMin(peaks, s => Math.Abs(s.D));
                }
            }

            // A credible offset requires an expectation, a ratio of at least 0.15, at least
            // max(60, 4*mt) inliers, a position within max(12, |target|/10) of the target, and
            // twice the inliers of every scored offset more than 8 rows away. With target = 200
            // the window is 20 rows.
            bool CredibleReplacement(Scored c)
            {
                if (c.Ratio < 0.15 || c.Inliers < Math.Max(60, mt * 4) || expected is not int target1)
                {
                    return false;
                }

                if (Math.Abs(c.D - target1) > Math.Max(12, Math.Abs(target1) / 10))
                {
                    return false;
                }

                int contender = 0;

                foreach (var s in scored)
                {
                    if (Math.Abs(s.D - c.D) > 8)
                    {
                        contender = Math.Max(contender, s.Inliers);
                    }
                }

                return c.Inliers >= 2 * contender;
            }

            // A weak winner may give way to an offset near the expectation with enough inliers
            // and a decisive lead over distant contenders.
            if (best.Ratio < MinConfidence || best.Inliers < minInliers)
            {
                // A weak best that is itself credible is kept. Otherwise the credible candidate
                // with the most inliers, earliest on ties, replaces it and clears the ambiguity.
                if (!CredibleReplacement(best))
                {
                    Scored? replacement = null;

                    foreach (var c in scored)
                    {
                        if (CredibleReplacement(c)
                            && (replacement is not Scored keep || c.Inliers > keep.Inliers))
                        {
                            replacement = c;
                        }
                    }

                    if (replacement is Scored r)
                    {
                        best = r;
                        ambiguously = false;
                    }
                }
            }

            double confidence = best.Ratio;
            // A credible, unambiguous best is exempt from the confidence floor below, though not
            // from the inlier floor.
            bool denied = !ambiguously && CredibleReplacement(best);

            // The list is copied out of the per-thread scratch in ranked order, so it outlives the
            // next call.
            var candidatesOut = new (int D, int Inliers, int Counted)[scored.Count];

            for (int i = 0; i < candidatesOut.Length; i++)
            {
                candidatesOut[i] = (scored[i].D, scored[i].Inliers, scored[i].Counted);
            }

            // Too few comparable cells in the overlap is reported as Featureless with confidence
            // 0, even though an offset was chosen.
            if (best.Counted < Math.Max(12, mt * 2))
                return new Registration(RegistrationOutcome.Featureless, best.D, 0, best.Inliers, best.Counted,
                    false,
                    Inv($"only {best.Counted} comparable cells in the overlap"),
                    candidatesOut);

            if (best.Inliers < minInliers || (confidence < MinConfidence && !denied))
                return new Registration(RegistrationOutcome.Mismatch, best.D, confidence, best.Inliers,
                    best.Counted,
                    ambiguously,
                    Inv($"best offset {best.D} explains {(int)(confidence * 100)}% of {best.Counted} cells"),
                    candidatesOut);

            // An ambiguous match is still returned but at half confidence.
            return new Registration(RegistrationOutcome.Matched, best.D,
                ambiguously ? confidence * 0.5 : confidence,
                best.Inliers, best.Counted, ambiguously, "", candidatesOut);
        }

    }

    /// <summary>
    /// Counts comparable and matching cells over the overlap for offset d. With rows = 100 and d =
    /// 30, new rows 0..69 meet previous rows 30..99; with d = -30, new rows 30..99 meet 0..69. A
    /// cell is comparable when neither side is static and either side is informative or their means
    /// differ by more than 3. It is an inlier when the hashes are equal or the pixels match.
    /// </summary>
    internal static unsafe (int Inliers, int Counted) Verify(byte* pp, byte* np, FrameFeatures p, FrameFeatures n, int d,
                                                             bool[] isStatic)
    {
        int rows = n.Height;
        int width = n.Width;
        int tc = n.Layout.Count;

        int mt = n.Layout.MatchCount;
        var tiles = n.Layout.tiles;

        ulong[] hp = p.Hash;
        ulong[] hn = n.Hash;

        int inliers = 0, counted = 0;

        int from = Math.Max(0, -d), to = Math.Min(rows, rows - d);

        // The range is empty only when |d| is at least the height.
        if (from >= to)
        {
            return (0, 0);
        }

        for (int y = from; y < to; y++)
        {
            int py = y + d;

            for (int t = 0; t < mt; t++)
            {
                int i = y * tc + t, j = py * tc + t;

                if (!isStatic[i] && !isStatic[j]
                    && (n.Informative(i) || p.Informative(j)
                        || Math.Abs(n.Mean(i, t) - p.Mean(j, t)) > 3))
                {
                    counted++;

                    if (hn[i] == hp[j] || FrameFeatures.CellsMatch(np, y, pp, py, width, tiles[t]))
                    {
                        inliers++;
                    }
                }
            }
        }

        return (inliers, counted);
    }

    // Candidate offsets are the strongest vote peaks: each must reach the minimum vote and be
    // no smaller than its neighbours.
    internal static void TopOffsets(int[] votes, int length, int h, int count, int minVotes,
                                    List<int> into)
    {
        // count is small, so a short sorted run beats allocating and sorting a whole profile.
        Span<int> offsets = stackalloc int[count];
        Span<int> counts = stackalloc int[count];
        int filled = 0;

        for (int i = 0; i < length; i++)
        {
            int v = votes[i];

            // Equal neighbours do not exclude a bin, so every bin of a flat plateau can enter.
            if (v < minVotes || (i > 0 && votes[i - 1] > v) || (i + 1 < length && votes[i + 1] > v))
            {
                continue;
            }

            int slot = filled;

            // The insertion point moves left only past strictly smaller counts, so an equal count
            // stays behind the offset already kept.
            while (slot > 0 && counts[slot - 1] < v)
            {
                slot--;
            }

            // The slot can only reach count when the list is full and v is no larger than its
            // smallest entry.
            if (slot >= count)
            {
                continue;
            }

            // The shift drops the last entry once the list is full. Counts [9,7,5,3] with v = 6
            // become [9,7,6,5].
            for (int k = Math.Min(filled, count - 1); k > slot; k--)
            {
                offsets[k] = offsets[k - 1];
                counts[k] = counts[k - 1];
            }

            // Subtracting h converts the vote index back to a signed shift.
            offsets[slot] = i - h;
            counts[slot] = v;
            if (filled < count) filled++;
        }

        for (int k = 0; k < filled; k++)
        {
            into.Add(offsets[k]);
        }
    }

    // Every shift within ±3 of a found peak becomes a candidate.
    static void AddNeighbourhoods(List<int> found, List<int> candidates, int maxShift)
    {
        foreach (int c in found)
        {
            // Zero and out-of-range shifts are skipped, and Contains keeps duplicates out with a
            // linear scan.
            for (int d = c - 3; d <= c + 3; d++)
            {
                if (d != 0 && Math.Abs(d) <= maxShift && !candidates.Contains(d))
                {
                    candidates.Add(d);
                }
            }
        }
    }

    // Insertion sort is stable, which Array.Sort is not.
    static void StableSort(List<Scored> list, Func<Scored, Scored, bool> before)
    {
        // Because before is strict, equal items never pass each other.
        for (int i = 1; i < list.Count; i++)
        {
            var item = list[i];
            int j = i - 1;

            while (j >= 0 && before(item, list[j]))
            {
                list[j + 1] = list[j];
                j--;
            }

            list[j + 1] = item;
        }
    }

    // FirstOrDefault-min semantics: the earliest element with the strictly smallest key.
    static Scored FirstMin(List<Scored> list, Func<Scored, int> key)
    {
        // The list must be non-empty. A strict comparison keeps the earliest element on equal
        // keys.
        var best = list[0];
        int bestKey = key(best);

        for (int i = 1; i < list.Count; i++)
        {
            int k = key(list[i]);

            if (k < bestKey)
            {
                best = list[i];
                bestKey = k;
            }
        }

        return best;
    }

    /// <summary>
    /// Formatting with the invariant culture keeps the numbers in reason strings independent of the
    /// thread's locale.
    /// </summary>
    static string Inv(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);


    internal readonly record struct Scored(int D, int Inliers, int Counted)
    {
        /// <summary>
        /// An example: 80 inliers out of 100 counted gives Score 60 and Ratio 0.8; nothing counted
        /// gives Ratio 0.
        /// </summary>
        public int Score => 2 * Inliers - Counted;

        public double Ratio => Counted > 0 ? Inliers / (double)Counted : 0;
    }

    // Grow-only scratch for Register, one per thread, so registration allocates nothing per
    // pair once warm.
    internal sealed class Scratch
    {
        /// <summary>
        /// A ThreadStatic field gets no per-thread initializer, so Current creates each thread's
        /// instance on first use.
        /// </summary>
        [ThreadStatic]
        static Scratch? current;

        public static Scratch Current => current ??= new Scratch();

        /// <summary>
        /// Only the first n elements are cleared; the array may be longer than requested.
        /// </summary>
        public bool[] Static(int n)
        {
            Grow(ref isStatic, n);
            Array.Clear(isStatic, 0, n);
            return isStatic;
        }

        public int[] Votes(int n)
        {
            Grow(ref votes, n);
            Array.Clear(votes, 0, n);
            return votes;
        }

        /// <summary>
        /// MeansP, MeansN and Usable return whatever contents were left from earlier calls.
        /// </summary>
        public int[] MeansP(int n)
        {
            Grow(ref meansP, n);
            return meansP;
        }

        public int[] MeansN(int n)
        {
            Grow(ref meansN, n);
            return meansN;
        }

        public bool[] Usable(int n)
        {
            Grow(ref usable, n);
            return usable;
        }

        /// <summary>
        /// Growing replaces the array without copying its old contents.
        /// </summary>
        static void Grow<T>(ref T[] array, int n)
        {
            if (array.Length < n)
            {
                array = new T[n];
            }
        }

        bool[] isStatic = [];
        int[] votes = [];
        int[] meansP = [];
        int[] meansN = [];
        bool[] usable = [];

        public readonly RowTable Table = new();
        public readonly List<int> Candidates = [];
        public readonly List<int> Found = [];
        public readonly List<Scored> Scored = [];
        public readonly List<(int, int)> Blocks = [];
        public readonly List<double> Ratios = [];
    }

    // An open-addressed hash from tile key to the previous-frame rows that carry it, with the
    // rows flat so Reset reuses the buffers. Each entry keeps the first seven rows.
    internal sealed class RowTable
    {
        /// <summary>
        /// counts is a byte array, and Keep must stay well below its range.
        /// </summary>
        const int Keep = 7;

        int mask;
        int shift;

        ulong[] keys = [];
        byte[] counts = [];
        int[] rows = [];

        public void Reset(int entries)
        {
            // The table uses at least 64 slots and at least twice the entry count, capped at 2^30.
            // For 4800 entries, bits becomes 14, giving 16384 slots.
            int bits = 6;

            while ((1 << bits) < 2 * entries && bits < 30)
            {
                bits++;
            }

            int size = 1 << bits;

            if (keys.Length < size)
            {
                keys = new ulong[size];
                counts = new byte[size];
                rows = new int[size * Keep];
            }
            else
            {
                // Only counts are cleared, because a zero count marks a slot empty; stale keys and
                // rows in empty slots are never read. Newly allocated arrays start zeroed.
                Array.Clear(counts, 0, size);
            }

            mask = size - 1;
            shift = 64 - bits;
        }

        /// <summary>
        /// Multiplying by the odd constant and keeping the top bits spreads nearby keys across the
        /// table. shift = 64 - bits yields an index below the table size.
        /// </summary>
        int Home(ulong key) => (int)((key * TileSalt) >> shift);

        public void Add(ulong key, int row)
        {
            int slot = Home(key);

            // Linear probing stops at the key's own slot or the first empty one; with at most half
            // the slots used, an empty slot is always reached.
            while (counts[slot] != 0 && keys[slot] != key)
            {
                slot = (slot + 1) & mask;
            }

            int count = counts[slot];

            if (count == 0)
            {
                keys[slot] = key;
            }

            // Rows beyond the seventh are dropped, so the first seven added are kept; Register
            // adds them in ascending row order.
            if (count < Keep)
            {
                rows[slot * Keep + count] = row;
                counts[slot] = (byte)(count + 1);
            }
        }

        public int Find(ulong key)
        {
            int slot = Home(key);

            // The search ends at the first empty slot, giving -1 when the key was never added.
            while (counts[slot] != 0)
            {
                if (keys[slot] == key)
                {
                    return slot;
                }

                slot = (slot + 1) & mask;
            }

            return -1;
        }

        /// <summary>
        /// The span views the shared buffer and is valid only until the next Reset.
        /// </summary>
        public ReadOnlySpan<int> Rows(int slot) => rows.AsSpan(slot * Keep, counts[slot]);
    }
}
