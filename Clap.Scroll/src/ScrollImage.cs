using System.Buffers;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Clap.Scroll;

/// <summary>
/// The finished image of a scrolling capture. <see cref="Read"/> gives bounded random access for streaming, and
/// <see cref="ToPixelFrame"/> gives a one-shot copy. The image keeps the compositor's row store alive, so dispose it
/// when done.
/// </summary>
public sealed class ScrollImage : IDisposable
{
    /// <summary>
    /// Shared with the compositor, which holds its own reference; the store is freed only after
    /// both have released it.
    /// </summary>
    readonly RowStore store;
    readonly IntRange rows, cols;
    /// <summary>
    /// An int rather than a bool so that Dispose can flip it atomically with Interlocked.Exchange.
    /// </summary>
    int disposed;

    internal ScrollImage(RowStore store, IntRange rows, IntRange cols)
    {
        // Retained before anything else so that a compositor disposed right after Finish cannot
        // free the rows this image still reads.
        store.Retain();
        this.store = store;
        this.rows = rows;
        this.cols = cols;
    }

    public int Width => cols.Count;
    public int Height => rows.Count;
    public int BytesPerRow => cols.Count * 4;
    public long ByteCount => (long)BytesPerRow * Height;

    /// <summary>Up to <c>buffer.Length</c> bytes from <paramref name="position"/> of the content, stopping at the image's end.</summary>
    public unsafe int Read(long position, Span<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(disposed != 0, this);
        // Position counts bytes over the cropped width, so 4 bytes per pixel. With 100 columns,
        // position 850 is row 2 at byte offset 50.
        int bw = BytesPerRow, n = buffer.Length, done = 0;
        while (done < n)
        {
            long at = position + done;
            long y = at / bw;
            int x = (int)(at % bw);
            // Reaching the end returns a short count rather than throwing, so a count below
            // buffer.Length means the image is exhausted.
            if (y >= rows.Count) break;
            // Each pass copies at most to the end of the current image row, because rows are not
            // contiguous in the store.
            int chunk = Math.Min(bw - x, n - done);
            var dest = buffer.Slice(done, chunk);
            // The row index is offset by the composition's Top, which can be negative because
            // frames may sit above the first one.
            byte* row = store.ExistingRow(rows.LowerBound + (int)y);
            if (row != null)
                new ReadOnlySpan<byte>(row + cols.LowerBound * 4 + x, chunk).CopyTo(dest);
            else
                dest.Clear();
            done += chunk;
        }
        return done;
    }

    /// <summary>One row of the image — for when the image is being streamed onward and holding it all is the problem.</summary>
    public void CopyRow(int y, Span<byte> destination)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(y, Height);
        // A destination shorter than BytesPerRow throws from the range slice, and any extra bytes
        // past one row are left untouched.
        Read((long)y * BytesPerRow, destination[..BytesPerRow]);
    }

    /// <summary>The whole image as one PixelFrame, for callers that want it in hand. This copies the image.</summary>
    public PixelFrame ToPixelFrame()
    {
        // The checked cast throws OverflowException for images above 2 GB instead of wrapping.
        // Read fills every byte, so no zeroing is needed.
        var pixels = GC.AllocateUninitializedArray<byte>(checked((int)ByteCount), pinned: false);
        Read(0, pixels);
        return new PixelFrame(Width, Height, pixels);
    }

    public void Dispose()
    {
        // Exchange makes a second Dispose, even one from another thread, a no-op, so the store is
        // released only once.
        if (Interlocked.Exchange(ref disposed, 1) == 0) store.Release();
    }
}

/// <summary>
/// Stitches a scrolling capture into one long image. Each new frame is compared with its predecessor cell by cell
/// (row × tile), both at the same position and at the scroll offset, which marks cells that moved with the page and
/// cells that stayed put. Rows are committed tile by tile from whichever held frame a minimum-cost path down the
/// tile picks, with a penalty for switching frames.
/// </summary>
public sealed class ScrollCompositor : IDisposable
{
    /// <summary>
    /// Pos is the frame's top row in composition coordinates. Moving has one flag per cell, indexed
    /// as y times tile count plus tile, in frame rows.
    /// </summary>
    sealed class Slot(int index, PixelFrame frame, FrameFeatures features, int pos, bool[] moving)
    {
        public readonly int Index = index;
        public readonly PixelFrame Frame = frame;
        public readonly FrameFeatures Features = features;
        public readonly int Pos = pos;
        public readonly bool[] Moving = moving;
    }

    // One comparison of adjacent frames, one byte per cell. Same: 1 where the cell matches at the same position.
    // Mov: 1 where it matches at the scroll offset, 0 where it does not, 2 where the offset leaves the frame.
    sealed class Pair(int next, int d, byte[] same, byte[] mov)
    {
        public readonly int Next = next;
        public readonly int D = d;
        public readonly byte[] Same = same;
        public readonly byte[] Mov = mov;
    }

    /// <summary>
    /// Set only by Finish. It lets the newest frame win still cells in its lower half, where no
    /// later frame can cover them.
    /// </summary>
    bool finishing;
    const int PairWindow = 8;       // adjacent pairs kept for the statistics
    readonly RowStore store;
    readonly int[] colStill, colMoving, colStillMid;
    readonly int[] stripColBad;
    int stripRowsSampled;
    /// <summary>
    /// Frames held before the oldest are committed. Keeping Window + 1 means each committed row has
    /// had up to three later frames competing for it.
    /// </summary>
    const int Window = 3;
    bool disposed;
    int[]? lastChoice;
    /// <summary>
    /// The same units as Cost, so a switch outweighs the gap between a moving cell (0 to 2) and a
    /// plain matching one (6).
    /// </summary>
    const int SwitchCost = 10;      // price of taking a tile's next row from a different frame

    public int Width { get; }
    public int FrameHeight { get; }
    public TileLayout Layout { get; }
    /// <summary>
    /// Assembly's account of one cell: for a row and a tile, every held frame that covered it with its cost and
    /// classification, and the index of the frame that was chosen. For diagnosing an image that came out wrong.
    /// </summary>
    public Action<int, int, IReadOnlyList<(int Index, int Y, string What)>, int>? Trace { get; set; }
    public int FrameCount { get; private set; }
    public int Top { get; private set; }        // composition y of the first/last row any added frame covers
    public int Bottom { get; private set; }
    public int Height => Bottom - Top;
    /// <summary>Composition y of the newest held frame.</summary>
    public int LastPosition => slots.Count > 0 ? slots[^1].Pos : 0;

    readonly List<Slot> slots = [];
    readonly List<Pair> pairs = [];      // the most recent comparisons of adjacent frames
    readonly List<IntRange> committed = [];   // rows already written to the store, as sorted disjoint runs
    bool[] band = [];            // rows where two frames agree almost everywhere, reused across pairs
    bool[] statStill = [];       // per-cell statistics, allocated once and refilled per tally
    float[] statBad = [];
    bool[] overlay = [];
    int[] tallyA = [], tallyB = [], tallyM = [];
    /// <summary>
    /// The composition row that lastChoice refers to. SwitchCost carries across ranges only when a
    /// new range starts on the next row.
    /// </summary>
    int lastChoiceRow = int.MinValue;
    int[] dpA = [], dpB = [];
    sbyte[] back = [];
    int[] choice = [];
    readonly List<IntRange> ranges = [];

    public ScrollCompositor(PixelFrame first, FrameFeatures features, string? scratch = null)
    {
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(features);
        Width = first.Width;
        FrameHeight = first.Height;
        Layout = features.Layout;
        // The compositor's own reference to the store, released in Dispose. Each ScrollImage adds
        // one more.
        store = new RowStore(first.Width, scratch);
        colStill = new int[first.Width];
        colStillMid = new int[first.Width];
        colMoving = new int[first.Width];
        var all = features.Layout.tiles;
        var last = all[^1];
        // Scrollbar evidence is counted per column of the rightmost tile only.
        stripColBad = new int[last.Count];
        slots.Add(new Slot(0, first, features, 0, new bool[first.Height * Layout.Count]));
        FrameCount = 1;
        Bottom = first.Height;
    }

    internal bool RowsInFile => store.UsesFile;

    /// <summary>Composites a frame the capture delivered d pixels above its predecessor (so d is almost always negative).</summary>
    public void Add(PixelFrame frame, FrameFeatures features, int d)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(features);
        if (frame.Width != Width || frame.Height != FrameHeight)
            throw new ArgumentException($"A {frame.Width}×{frame.Height} frame in a {Width}×{FrameHeight} capture", nameof(frame));

        var prev = slots[^1];
        // Slots are always added in capture order, so Index equals the frame's ordinal and Pos
        // accumulates the d values.
        var slot = new Slot(FrameCount, frame, features, prev.Pos + d, new bool[FrameHeight * Layout.Count]);

        // Runs before the slot is appended so that the pair it records refers to the previous
        // frame.
        Compare(prev, slot, d);

        slots.Add(slot);
        FrameCount++;
        Top = Math.Min(Top, slot.Pos);
        Bottom = Math.Max(Bottom, slot.Pos + FrameHeight);

        // Commit and drop the oldest frames, with the statistics rebuilt from the pairs held now.
        if (slots.Count > Window + 1)
        {
            ScreenStats();
            while (slots.Count > Window + 1)
            {
                // Always the oldest frame first. Commit skips rows already written, so each row is
                // written only once, by whichever commit reaches it first.
                Commit(slots[0]);
                slots.RemoveAt(0);
            }
        }
    }

    /// <summary>Commits every frame still held and returns the image, cropped to <see cref="ContentColumns"/>.</summary>
    public ScrollImage Finish()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // Must be set before ScreenStats and the commits, because Cost reads it.
        finishing = true;
        ScreenStats();
        foreach (var slot in slots)
            Commit(slot);
        // Rows that no commit covered remain absent from the store and read back as zeros.
        return store.Image(new IntRange(Top, Bottom), ContentColumns());
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        store.Release();
    }

    /// <summary>
    /// Horizontal extent of the scrolled view: columns that stayed still while the page moved are trimmed from either
    /// side until a column that moved with the page is reached, and a detected scrollbar is cut off on the right.
    /// Falls back to the full width when less than a quarter would remain.
    /// </summary>
    public IntRange ContentColumns()
    {
        // A column needs at least 8 still samples, with 3 of them in the middle half, and more
        // than 4 times as many still samples as moving ones.
        bool Still(int x) => colStill[x] >= 8 && colStillMid[x] >= 3 && colStill[x] > 4 * colMoving[x];
        bool Moving(int x) => colMoving[x] >= 8 && 4 * colMoving[x] >= colStill[x];

        int left = 0;
        for (int x = 0; x < Width; x++)
        {
            if (Moving(x)) break;
            // Trimming continues past ambiguous columns. It stops only at the first moving one, so
            // left lands just after the last still column before it.
            if (Still(x)) left = x + 1;
        }
        int right = Width;
        // The scan stops at left, so the two trims never cross.
        for (int x = Width - 1; x >= left; x--)
        {
            if (Moving(x)) break;
            if (Still(x)) right = x;
        }
        if (ScrollbarColumns() is { } bar)
            right = Math.Min(right, bar.LowerBound);
        // This guards against over-trimming. If the remainder is under a quarter of the width, the
        // evidence is treated as unreliable.
        if (right - left < Width / 4) return new IntRange(0, Width);
        return new IntRange(left, right);
    }

    /// <summary>Per column: how often it matched at the same position but not at the scroll offset (overall and in the
    /// middle half of the frame), and how often it matched at the offset but not in place.</summary>
    public (int still, int stillMid, int moving) ColumnEvidence(int x) => (colStill[x], colStillMid[x], colMoving[x]);

    /// <summary>The columns from the first one in the rightmost tile that disagrees at the scroll offset on rows whose
    /// neighbourhood agrees — a scrollbar — to the right edge, or null when the evidence is too thin.</summary>
    public IntRange? ScrollbarColumns()
    {
        if (stripRowsSampled < 20 || stripColBad.Length == 0) return null;
        int peak = stripColBad.Max();
        // A column must be bad on at least 6 rows and on at least 4% of sampled rows. For example,
        // 500 sampled rows give a threshold of 20.
        if (peak < Math.Max(6, stripRowsSampled / 25)) return null;
        // The first column reaching a quarter of the peak marks the bar's edge. Two extra columns
        // are cut, but never left of the strip.
        int first = Array.FindIndex(stripColBad, v => v * 4 >= peak);
        if (first < 0) return null;
        var strip = Layout.tiles[^1];
        return new IntRange(Math.Max(strip.LowerBound, strip.LowerBound + first - 2), Width);
    }

    /// <summary>The last <paramref name="rows"/> rows of the composition, from the store where committed and from the
    /// newest held frame covering them otherwise.</summary>
    public unsafe PixelFrame Tail(int rows)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // This is clamped at Top, so asking for more rows than exist returns the whole height.
        int top = Math.Max(Top, Bottom - rows), h = Bottom - top, bw = Width * 4;
        var pixels = new byte[bw * h];
        for (int y = top; y < Bottom; y++)
        {
            var dest = pixels.AsSpan((y - top) * bw, bw);
            if (IsCommitted(y))
            {
                byte* r = store.ExistingRow(y);
                if (r != null) { new ReadOnlySpan<byte>(r, bw).CopyTo(dest); continue; }
            }
            Slot? s = null;
            // Newest first, so uncommitted rows show the latest view.
            for (int i = slots.Count - 1; i >= 0; i--) if (y >= slots[i].Pos && y < slots[i].Pos + FrameHeight) { s = slots[i]; break; }
            if (s is not null) s.Frame.Pixels.AsSpan((y - s.Pos) * bw, bw).CopyTo(dest);
        }
        return new PixelFrame(Width, h, pixels);
    }

    unsafe void Compare(Slot prev, Slot next, int d)
    {
        int h = FrameHeight, w = Width, n = Layout.Count;
        var tiles = Layout.tiles;
        FrameFeatures prevFeatures = prev.Features, nextFeatures = next.Features;
        ulong[] prevHash = prevFeatures.Hash, nextHash = nextFeatures.Hash;
        byte[] same, mov;
        // Once the window is full, the oldest pair's buffers are recycled. Mov needs no clear
        // because Fill(2) rewrites all of it.
        if (pairs.Count >= PairWindow)
        {
            same = pairs[0].Same;
            mov = pairs[0].Mov;
            pairs.RemoveAt(0);
            Array.Clear(same);
        }
        else
        {
            same = new byte[h * n];
            mov = new byte[h * n];
        }
        mov.AsSpan().Fill(2);
        fixed (byte* prevGray = prevFeatures.Gray.Pixels, nextGray = nextFeatures.Gray.Pixels)
        {
            for (int y = 0; y < h; y++)
            {
                for (int t = 0; t < tiles.Length; t++)
                {
                    var tile = tiles[t];
                    int idx = y * n + t;
                    if (prevHash[idx] == nextHash[idx] || FrameFeatures.CellsMatch(nextGray, y, prevGray, y, w, tile))
                        same[idx] = 1;
                    int shifted = y + d;
                    if (shifted >= 0 && shifted < h)
                    {
                        int shiftedIdx = shifted * n + t;
                        // Equal hashes are accepted without a pixel check, and CellsMatch is only
                        // the fallback when the hashes differ.
                        mov[idx] = nextHash[idx] == prevHash[shiftedIdx] || FrameFeatures.CellsMatch(nextGray, y, prevGray, shifted, w, tile)
                            ? (byte)1 : (byte)0;
                    }
                }
            }
            for (int i = 0; i < h * n; i++)
            {
                // A cell counts as moving only when it matches at the offset and not in place.
                // Content that matches both ways gives no evidence.
                if (mov[i] == 1 && same[i] != 1)
                {
                    next.Moving[i] = true;
                    // The same cell in the previous frame sits d rows away. Mov is only 1 where y
                    // + d is inside the frame, so this index is in range.
                    prev.Moving[i + d * n] = true;
                }
            }
            GatherColumnEvidence(prevGray, nextGray, d);
        }
        pairs.Add(new Pair(next.Index, d, same, mov));
    }

    unsafe void GatherColumnEvidence(byte* prevGray, byte* nextGray, int d)
    {
        int h = FrameHeight, w = Width, n = Layout.Count;
        // These are the rows y where y + d is also inside the frame.
        int from = Math.Max(0, -d), to = Math.Min(h, h - d);
        if (from >= to) return;
        int margin = Math.Min(h / 8, 48);
        if (band.Length < h) band = new bool[h];
        for (int y = 0; y < h; y++)
        {
            int agree = 0, sampled = 0;
            byte* nextRow = nextGray + y * w;
            byte* prevRow = prevGray + y * w;
            for (int x = 0; x < w; x += 4)
            {
                if (Math.Abs(nextRow[x] - prevRow[x]) <= 2) agree++;
                sampled++;
            }
            // A row counts as agreeing when at least 90% of every fourth pixel is within 2 grey
            // levels of the other frame. Such rows carry no motion evidence.
            band[y] = agree * 10 >= sampled * 9;
        }
        for (int y = from; y < to; y += 4)
        {
            // Rows within the margin of either edge are skipped, because headers and footers sit
            // there. The margin is an eighth of the height, capped at 48.
            if (y >= margin && y < h - margin && y + d >= margin && y + d < h - margin && !band[y] && !band[y + d])
            {
                byte* nextRow = nextGray + y * w;
                byte* inPlace = prevGray + y * w;
                byte* shifted = prevGray + (y + d) * w;
                bool mid = 4 * y >= h && 4 * y < 3 * h;
                for (int x = 0; x < w; x++)
                {
                    byte v = nextRow[x];
                    bool still = Math.Abs(v - inPlace[x]) <= 2;
                    bool moved = Math.Abs(v - shifted[x]) <= 2;
                    if (still && !moved)
                    {
                        colStill[x]++;
                        if (mid) colStillMid[x]++;
                    }
                    else if (moved && !still)
                    {
                        colMoving[x]++;
                    }
                }
            }
        }
        if (n > 1)
        {
            var strip = Layout.tiles[n - 1];
            // Only rows whose 24 columns just left of the strip line up at the offset are used, so
            // disagreement inside the strip points to the strip itself.
            int probeFrom = Math.Max(0, strip.LowerBound - 24), probeTo = strip.LowerBound;
            for (int y = from; y < to; y += 2)
            {
                // This also drops rows where the frames agree almost everywhere, since those show
                // no scroll to compare against.
                if (band[y] || band[y + d]) continue;
                byte* nextRow = nextGray + y * w;
                byte* shifted = prevGray + (y + d) * w;
                bool aligned = true;
                for (int x = probeFrom; x < probeTo; x++)
                {
                    if (Math.Abs(nextRow[x] - shifted[x]) > 2) { aligned = false; break; }
                }
                if (!aligned) continue;
                stripRowsSampled++;
                for (int x = strip.LowerBound; x < strip.UpperBound; x++)
                    if (Math.Abs(nextRow[x] - shifted[x]) > 6) stripColBad[x - strip.LowerBound]++;
            }
        }
    }

    // Rebuilds the per-cell statistics from the pairs held: tallied twice, the second time with the cells the first
    // tally found still or badly located left out of the clash evidence.
    void ScreenStats()
    {
        int m = FrameHeight * Layout.Count;
        if (statStill.Length != m)
        {
            statStill = new bool[m];
            statBad = new float[m];
            overlay = new bool[m];
            tallyA = new int[m];
            tallyB = new int[m];
            tallyM = new int[m];
        }
        bool haveOverlay = false;
        for (int iteration = 0; iteration < 2; iteration++)
        {
            Tally(haveOverlay);
            // Cells found still, or that failed to match at the offset over two thirds of the
            // time, are excluded from clash evidence in the second pass.
            for (int i = 0; i < m; i++) overlay[i] = statStill[i] || statBad[i] > 0.67f;
            haveOverlay = true;
        }
    }

    void Tally(bool haveOverlay)
    {
        int h = FrameHeight, n = Layout.Count, m = h * n;
        int[] stillVotes = tallyA, motionVotes = tallyB, missVotes = tallyM;
        Array.Clear(stillVotes);
        Array.Clear(motionVotes);
        Array.Clear(missVotes);
        foreach (var pair in pairs)
        {
            byte[] mov = pair.Mov, same = pair.Same;
            for (int rowY = 0; rowY < h; rowY++)
            {
                int prevRow = rowY - pair.D, nextRow = rowY + pair.D;
                bool across = prevRow >= 0 && prevRow < h;
                for (int t = 0; t < n; t++)
                {
                    int idx = rowY * n + t;
                    byte here = mov[idx], before = across ? mov[prevRow * n + t] : (byte)2;
                    // Any match at the offset, in either direction, counts as motion and outranks
                    // stillness.
                    if (here == 1 || before == 1) motionVotes[idx]++;
                    else if (same[idx] != 0)
                    {
                        // This is indexed by nextRow, which equals y + D. It is reached only when
                        // here is 0, and that happens only when y + D is inside the frame.
                        bool clashHere = here == 0 && (!haveOverlay || !overlay[nextRow * n + t]);
                        bool clashBefore = before == 0 && (!haveOverlay || !overlay[prevRow * n + t]);
                        // A cell that matched in place with no offset comparison available on
                        // either side counts as still.
                        if (clashHere || clashBefore || (here == 2 && before == 2))
                            stillVotes[idx]++;
                    }
                }
            }
        }
        // A cell with no votes of either kind is never still.
        for (int i = 0; i < m; i++) statStill[i] = stillVotes[i] > 0 && stillVotes[i] > motionVotes[i];
        foreach (var pair in pairs)
        {
            byte[] mov = pair.Mov, same = pair.Same;
            for (int rowY = 0; rowY < h; rowY++)
            {
                int nextRow = rowY + pair.D, prevRow = rowY - pair.D;
                bool across = prevRow >= 0 && prevRow < h;
                for (int t = 0; t < n; t++)
                {
                    int idx = rowY * n + t;
                    if (same[idx] == 1) continue;
                    if (mov[idx] == 0 && !statStill[nextRow * n + t])
                        missVotes[idx]++;
                    if (across && mov[prevRow * n + t] == 0 && !statStill[prevRow * n + t])
                        missVotes[idx]++;
                }
            }
        }
        // A smoothed miss ratio. With no votes the value is 0.5, which falls in the middle cost
        // band.
        for (int i = 0; i < m; i++) statBad[i] = (missVotes[i] + 0.5f) / (missVotes[i] + motionVotes[i] + 1f);
    }

    // Price of taking cell (y, t) from slot s: cheapest where the cell moved with the page, dearest where it stayed
    // still, and rising toward the frame's top and bottom edges.
    int Cost(Slot s, int y, int t)
    {
        int h = FrameHeight, idx = y * Layout.Count + t;
        // Ranges from 0 at mid-frame to 6 at the top and bottom rows. A moving cell pays a third
        // of that.
        int edge = Math.Abs(2 * y - h) * 6 / Math.Max(1, h);
        if (s.Moving[idx]) return edge / 3;
        if (statStill[idx])
        {
            if (finishing && s.Index == FrameCount - 1 && 2 * y >= h) return 0;
            // Above mid-frame older frames cost more, and below it newer ones do, both capped at
            // 20.
            return 100 + Math.Min(20, 2 * y < h ? s.Index : FrameCount - 1 - s.Index);
        }
        float bad = statBad[idx];
        return (bad > 0.67f ? 60 : bad < 0.34f ? 6 : 20) + edge + (s.Features.Informative(idx) ? 0 : 4);
    }

    bool IsCommitted(int row)
    {
        foreach (var range in committed)
            if (range.Contains(row)) return true;
        return false;
    }

    unsafe void Commit(Slot slot)
    {
        // A quarter of int.MaxValue, so adding costs to it never overflows.
        const int Infinity = int.MaxValue / 4;
        int h = FrameHeight, n = Layout.Count, count = slots.Count;
        var tiles = Layout.tiles;

        ranges.Clear();
        int y = slot.Pos;
        while (y < slot.Pos + h)
        {
            IntRange? committedAt = null;
            foreach (var c in committed)
                if (c.Contains(y)) { committedAt = c; break; }
            // Skips to the end of the committed run, so the ranges collect only uncommitted rows.
            if (committedAt is { } c0) { y = c0.UpperBound; continue; }
            int start = y;
            while (y < slot.Pos + h && !IsCommitted(y)) y++;
            ranges.Add(new IntRange(start, y));
        }

        if (dpA.Length < count)
        {
            dpA = new int[count];
            dpB = new int[count];
        }
        foreach (var range in ranges)
        {
            int r = range.Count;
            if (choice.Length < n * r) choice = new int[n * r];
            // Back holds slot indices as sbyte, which is enough because at most Window + 1 slots
            // are held here.
            if (back.Length < r * count) back = new sbyte[r * count];
            for (int t = 0; t < n; t++)
            {
                int[] cur = dpA, nxt = dpB;
                Array.Fill(cur, Infinity, 0, count);
                Array.Fill(back, (sbyte)-1, 0, r * count);
                for (int i = 0; i < count; i++)
                {
                    var s = slots[i];
                    // A slot that does not cover the first row stays at Infinity, so the path can
                    // only enter it later through a switch.
                    if (range.LowerBound >= s.Pos && range.LowerBound < s.Pos + h)
                    {
                        int cost = Cost(s, range.LowerBound - s.Pos, t);
                        if (lastChoice != null && lastChoiceRow == range.LowerBound - 1 && lastChoice[t] != s.Index)
                            cost += SwitchCost;
                        cur[i] = cost;
                    }
                }
                for (int k = 1; k < r; k++)
                {
                    int row = range.LowerBound + k;
                    int best = 0;
                    for (int i = 1; i < count; i++)
                        if (cur[i] < cur[best]) best = i;
                    Array.Fill(nxt, Infinity, 0, count);
                    for (int i = 0; i < count; i++)
                    {
                        var s = slots[i];
                        if (row < s.Pos || row >= s.Pos + h) continue;
                        int stay = cur[i], jump = cur[best] + SwitchCost;
                        // Ties stay with the same frame.
                        int from = stay > jump ? best : i;
                        int prior = stay > jump ? jump : stay;
                        if (prior < Infinity)
                        {
                            nxt[i] = prior + Cost(s, row - s.Pos, t);
                            back[k * count + i] = (sbyte)from;
                        }
                    }
                    (cur, nxt) = (nxt, cur);
                }
                int pick = 0;
                for (int i = 1; i < count; i++)
                    if (cur[i] < cur[pick]) pick = i;
                for (int k = r - 1; k >= 0; k--)
                {
                    choice[t * r + k] = pick;
                    // Backpointers at row k give the frame chosen for row k - 1.
                    if (k > 0) pick = back[k * count + pick];
                }
            }
            for (int k = 0; k < r; k++)
            {
                int row = range.LowerBound + k;
                byte* dest = store.Row(row);
                for (int t = 0; t < tiles.Length; t++)
                {
                    var tile = tiles[t];
                    var s = slots[choice[t * r + k]];
                    if (Trace is { } trace) TraceCell(trace, row, t, s);
                    int frameRow = row - s.Pos;
                    s.Frame.Pixels.AsSpan((frameRow * Width + tile.LowerBound) * 4, tile.Count * 4)
                        .CopyTo(new Span<byte>(dest + tile.LowerBound * 4, tile.Count * 4));
                }
                MarkCommitted(row);
            }
            lastChoice ??= new int[n];
            // This is stored as a frame Index rather than a slot position, because slots shift
            // when old frames are dropped.
            for (int t = 0; t < n; t++) lastChoice[t] = slots[choice[t * r + r - 1]].Index;
            lastChoiceRow = range.UpperBound - 1;
        }
    }

    void TraceCell(Action<int, int, IReadOnlyList<(int Index, int Y, string What)>, int> trace, int row, int t, Slot best)
    {
        int h = FrameHeight, n = Layout.Count;
        var candidates = new List<(int Index, int Y, string What)>();
        foreach (var s in slots)
        {
            if (row >= s.Pos && row < s.Pos + h)
            {
                int idx = (row - s.Pos) * n + t;
                candidates.Add((s.Index, row - s.Pos, string.Create(CultureInfo.InvariantCulture,
                    $"cost {Cost(s, row - s.Pos, t)} mv{(s.Moving[idx] ? 1 : 0)} sst{(statStill[idx] ? 1 : 0)} bad{statBad[idx]:F2}")));
            }
        }
        trace(row, t, candidates, best.Index);
    }

    /// <summary>
    /// Keeps committed sorted and disjoint by extending or merging neighbouring runs. Rows are
    /// expected to be marked only once.
    /// </summary>
    void MarkCommitted(int row)
    {
        for (int i = 0; i < committed.Count; i++)
        {
            if (committed[i].UpperBound == row)
            {
                committed[i] = new IntRange(committed[i].LowerBound, row + 1);
                if (i + 1 < committed.Count && committed[i + 1].LowerBound == row + 1)
                {
                    committed[i] = new IntRange(committed[i].LowerBound, committed[i + 1].UpperBound);
                    committed.RemoveAt(i + 1);
                }
                return;
            }
        }
        for (int i = 0; i < committed.Count; i++)
        {
            if (committed[i].LowerBound == row + 1)
            {
                committed[i] = new IntRange(row, committed[i].UpperBound);
                return;
            }
        }
        int at = 0;
        while (at < committed.Count && committed[at].LowerBound < row) at++;
        committed.Insert(at, new IntRange(row, row + 1));
    }
}
