namespace Clap.Scroll;

/// <summary>
/// The block search: the second, hash-free way Register finds candidate offsets.
/// </summary>
public static partial class Registrar
{
    /// <summary>
    /// Rows per block. Sixteen cell means side by side are distinctive enough to place a block,
    /// and a 600-row frame still holds 37 blocks per tile.
    /// </summary>
    const int BlockRows = 16;

    /// <summary>
    /// The most blocks compared at each shift.
    /// </summary>
    const int MaxBlocks = 128;

    /// <summary>
    /// Finds the shifts at which blocks of cell means of <paramref name="n"/> line up with
    /// <paramref name="p"/>. Unlike the vote, this compares means rather than exact hashes, so it
    /// still finds the shift when a slight change of brightness or rendering leaves no hash
    /// equal. An empty <paramref name="window"/> searches every shift up to
    /// <paramref name="maxShift"/>. <paramref name="found"/> receives up to four peaks, strongest
    /// first.
    /// </summary>
    static void BlockSearch(FrameFeatures p, FrameFeatures n, bool[] isStatic, int maxShift, IntRange window,
                            List<int> found, Scratch scratch)
    {
        found.Clear();

        int rows = n.Height;
        int tc = n.Layout.Count;
        int mt = n.Layout.MatchCount;
        int cells = rows * tc;

        int[] meansP = scratch.MeansP(cells);
        int[] meansN = scratch.MeansN(cells);
        bool[] usable = scratch.Usable(cells);

        // Column-major, one run of rows per tile, so a block reads its cells in a row. A static
        // cell of the new frame has mean -1 and is left out of every comparison.
        for (int y = 0; y < rows; y++)
        {
            for (int t = 0; t < tc; t++)
            {
                int i = y * tc + t, j = t * rows + y;
                meansP[j] = p.Mean(i, t);
                meansN[j] = isStatic[i] ? -1 : n.Mean(i, t);
                // Static cells stayed where they were and flat ones fit anywhere; neither can place
                // a block.
                usable[j] = t < mt && !isStatic[i] && n.Substantial(i, t);
            }
        }

        // A block is kept when at least half of its cells are usable.
        var blocks = scratch.Blocks;
        blocks.Clear();

        for (int t = 0; t < mt; t++)
        {
            for (int y0 = 0; y0 + BlockRows <= rows; y0 += BlockRows)
            {
                int good = 0;
                for (int k = 0; k < BlockRows; k++)
                {
                    if (usable[t * rows + y0 + k]) good++;
                }

                if (good * 2 >= BlockRows) blocks.Add((y0, t));
            }
        }

        // Every shift is tried, so the blocks are thinned to at most MaxBlocks, taken evenly
        // over the frame; the share that matches needs no more.
        if (blocks.Count > MaxBlocks)
        {
            int kept = 0;
            for (int b = 0; b < MaxBlocks; b++) blocks[kept++] = blocks[(int)((long)b * blocks.Count / MaxBlocks)];
            blocks.RemoveRange(kept, blocks.Count - kept);
        }

        if (blocks.Count == 0)
        {
            return;
        }

        int from = -maxShift, to = maxShift;

        if (!window.IsEmpty)
        {
            from = Math.Max(from, window.LowerBound);
            to = Math.Min(to, window.UpperBound - 1);
        }

        // Ratios[d - from] is the share of the blocks inside the overlap that match at d.
        var ratios = scratch.Ratios;
        ratios.Clear();

        for (int d = from; d <= to; d++)
        {
            int compared = 0, matched = 0;

            if (d != 0)
            {
                foreach (var (y0, t) in blocks)
                {
                    // The block must lie wholly inside the previous frame at this shift.
                    if (y0 + d < 0 || y0 + d + BlockRows > rows) continue;

                    compared++;
                    int sum = 0;

                    int j = t * rows + y0;
                    for (int k = 0; k < BlockRows && sum < Tolerance; k++)
                    {
                        if (meansN[j + k] >= 0) sum += Math.Abs(meansN[j + k] - meansP[j + k + d]);
                    }

                    // Tolerance is the block's summed difference: 48 over 16 rows is a mean
                    // within ±3 per cell, as FrameFeatures.CellsMatch allows.
                    if (sum < Tolerance) matched++;
                }
            }

            // At least three matched blocks, as a vote peak needs three votes.
            ratios.Add(matched >= 3 ? matched / (double)compared : 0);
        }

        // Local peaks reaching the confidence floor, strongest first. Equal ratios keep the
        // shift nearer zero first, and a peak within 3 rows of a stronger one is already covered
        // by that one's neighbourhood.
        var peaks = new List<int>();

        for (int k = 0; k < ratios.Count; k++)
        {
            double r = ratios[k];

            if (r < MinConfidence || (k > 0 && ratios[k - 1] > r) || (k + 1 < ratios.Count && ratios[k + 1] > r))
            {
                continue;
            }

            peaks.Add(k + from);
        }

        peaks.Sort((a, b) =>
        {
            int byRatio = ratios[b - from].CompareTo(ratios[a - from]);
            return byRatio != 0 ? byRatio : Math.Abs(a).CompareTo(Math.Abs(b));
        });

        foreach (int d in peaks)
        {
            if (found.Count == 4) break;

            bool near = false;
            foreach (int f in found)
            {
                if (Math.Abs(f - d) <= 3) { near = true; break; }
            }

            if (!near) found.Add(d);
        }
    }
}
