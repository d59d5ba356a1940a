using System.Numerics;

namespace Clap.Core;

/// <summary>The placed clips played back in time order as a one-shot stream of chunks. Each run of abutting clips is time-stretched by windowed overlap-add with correlation-aligned marks. Unmuted spans fade in and out over <see cref="Fade"/> frames at their edges and everything outside them is silent. The output is clipped to ±1 when several tracks mix. Per-instance, owned by its playback task.</summary>
public sealed class EditedSound
{
    public const double SampleRate = 48000;
    public const int Channels = 2;
    // Analysis window and hop in frames, the mark search's reach either side, and the span-edge fade length.
    public const int Window = 1024;
    public const int Hop = 512;
    public const int Tolerance = 240;
    public const int Fade = 144;
    public Exception? Failure { get; private set; }
    public readonly record struct Chunk(int Start, float[] Samples) { public int Frames => Samples.Length / Channels; }
    private EditedSound(EditSequence sequence, Func<double, double, IPcmReader> open, int trackCount, (double Lo, double Hi) trackRange, Func<bool> cancelled)
    {
        _sequence = sequence;
        _open = open;
        _trackCount = trackCount;
        _trackRange = trackRange;
        _cancelled = cancelled;
        // Placed clips that continue their source without a gap join one run.
        var runs = new List<Run>();
        for (var i = 0; i < sequence.Placed.Count; i++)
        {
            var piece = sequence.Placed[i];
            var end = Sample(piece.End);
            // The comparison uses the previous placed clip's source end, so a run joins only clips
            // that continue their source seamlessly; start and end samples come from output
            // placement.
            if (runs.Count > 0 && Math.Abs(sequence.Placed[i - 1].Clip.End - piece.Clip.Start) < 1e-6)
                runs[^1] = runs[^1] with { Last = i, End = end };
            else
                runs.Add(new(i, i, Sample(piece.Start), end));
        }
        // Runs that round to zero or negative length are dropped here so Next never starts a
        // reader for them.
        _runs = runs.Where(r => r.End > r.Start).ToList();

        // Periodic Hann.
        _hann = new float[Window];
        // Periodic rather than symmetric, so Hann windows at a hop of half the window sum to
        // exactly one and overlap-add keeps unity gain.
        for (var j = 0; j < Window; j++) _hann[j] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * j / Window));
    }
    private readonly EditSequence _sequence;
    private readonly Func<double, double, IPcmReader> _open;
    private readonly int _trackCount;
    private readonly (double Lo, double Hi) _trackRange;
    private readonly Func<bool> _cancelled;
    private readonly List<Run> _runs;
    private int _runIndex;
    private SourceReader? _source;
    private int _frameStart;       // output frame of the next window
    private int? _previous;        // the previous analysis mark (source frame)
    // Overlap-added output not yet emitted, starting at output frame _accumulatedStart.
    private readonly SampleBuffer _accumulated = new();
    private int _accumulatedStart;
    private readonly List<(int From, int To)> _gains = new();
    private readonly float[] _hann;

    /// <summary>Null when there is nothing to play in the requested range.</summary>
    public static EditedSound? Make(EditSequence sequence, Func<double, double, IPcmReader> open, int trackCount, (double Lo, double Hi) trackRange, Func<bool>? cancelled = null)
    {
        var (lo, hi) = trackRange;
        // Any unmuted span touching the track range keeps the sound; a zero track count or
        // all-muted or out-of-range spans yield null instead of an empty stream.
        if (trackCount <= 0 || !sequence.Placed.SelectMany(p => p.Spans).Any(s => !s.Muted && s.SourceEnd > lo && s.SourceStart < hi)) return null;
        return new(sequence, open, trackCount, trackRange, cancelled ?? (() => false));
    }
    // Seconds to the nearest frame on the 48 kHz grid.
    public static int Sample(double t) => (int)CGMath.Rounded(t * SampleRate);

    /// <summary>The next chunk of at most 4800 frames, in playback order. Null at the end, on cancellation, or on failure.</summary>
    public Chunk? Next()
    {
        while (!_cancelled())
        {
            if (_runIndex >= _runs.Count || Failure != null) return null;
            var run = _runs[_runIndex];
            if (_source == null && !StartRun(run)) return null;
            if (_source?.Failure is { } opened) { Failure = opened; _source?.Dispose(); _source = null; return null; }
            // Windows already added cover everything before _frameStart, but nothing past the
            // run's end is ever emitted.
            var ready = Math.Min(_frameStart, run.End); // frames before the next window are complete
            // Emits a full 4800-frame chunk as soon as one is complete, or whatever remains once
            // the run has no more windows to add.
            if (ready - _accumulatedStart >= 4800 || (_frameStart >= run.End && ready > _accumulatedStart))
                return Emit(Math.Min(ready, _accumulatedStart + 4800));
            // Reached only after everything up to the run's end has been emitted; the reader is
            // released before moving to the next run.
            if (_frameStart >= run.End)
            {
                _source?.Dispose();
                _source = null;
                _runIndex++;
                continue;
            }
            AddWindow(run);
        }
        _source?.Dispose();
        _source = null;
        return null;
    }

    /// <summary>Every chunk in order, pulled lazily through <see cref="Next"/>.</summary>
    public IEnumerable<Chunk> All()
    {
        while (Next() is { } chunk) yield return chunk;
    }

    #region Stretch

    private bool StartRun(Run run)
    {
        var first = _sequence.Placed[run.First];
        var last = _sequence.Placed[run.Last];
        // Reads 0.05 s either side of the run so the lead-in window and mark search have source
        // audio, but never outside the track range.
        var lo = Math.Max(first.Clip.Start - 0.05, _trackRange.Lo);
        var hi = Math.Min(last.Clip.End + 0.05, _trackRange.Hi);
        // Math.Max keeps the upper bound from falling below the lower one when the clip lies
        // outside the track range.
        try { _source = new SourceReader(_open(lo, Math.Max(lo, hi)), Sample(lo)); }
        catch (Exception error) when (error is not OutOfMemoryException) { Failure = error; return false; }
        // Starting one Hop early gives the first emitted frame a full overlap of two windows; the
        // lead-in is dropped in Emit.
        _frameStart = run.Start - Hop;
        _previous = null;
        _accumulatedStart = run.Start - Hop;
        _accumulated.Clear();
        _gains.Clear();
        for (var index = run.First; index <= run.Last; index++) foreach (var span in _sequence.Placed[index].Spans) if (!span.Muted)
        {
            var from = Sample(span.OutputStart);
            var to = Sample(span.OutputEnd);
            // Spans that abut are merged so no fade is applied at the join; empty spans are
            // skipped.
            if (_gains.Count > 0 && _gains[^1].To == from) _gains[^1] = (_gains[^1].From, to); else if (to > from) _gains.Add((from, to));
        }
        return true;
    }

    /// <summary>The source sample (at 48 kHz) a run plays at a point on the shared output grid, extrapolated past the run's edges.</summary>
    private double SourceSample(double j, Run run)
    {
        var t = j / SampleRate;
        var first = _sequence.Placed[run.First];
        var last = _sequence.Placed[run.Last];
        if (t <= first.Start) return first.SourceTimeExtrapolating(t) * SampleRate;
        if (t >= last.End) return last.SourceTimeExtrapolating(t) * SampleRate;
        // Index may return null or a clip outside this run near its edges, so it is clamped to the
        // run's own clips.
        var index = Math.Min(Math.Max(_sequence.Index(t) ?? run.First, run.First), run.Last);
        return _sequence.Placed[index].SourceTime(t) * SampleRate;
    }

    /// <summary>Reads the next window at the source mark for the output frame one Hop ahead. When that mark does not follow the previous one by a Hop, it slides within ±<see cref="Tolerance"/> to best match the previous window's continuation. The window is then overlap-added, Hann-weighted, at <see cref="_frameStart"/>.</summary>
    private void AddWindow(Run run)
    {
        var source = _source;
        if (source == null) return;
        // Maps the output frame one Hop ahead and steps back a Hop, so the mark is the source
        // start of this window.
        var mark = (int)CGMath.Rounded(SourceSample(_frameStart + Hop, run)) - Hop; // source frame of this window's start
        var previous = _previous;
        // A mark exactly one Hop after the previous one is already continuous and skips the
        // search.
        if (previous is { } p && mark != p + Hop)
        {
            // The centre is what would have followed the previous window, the continuation each
            // candidate is compared with.
            var centre = source.Mono(p + Hop, Window);
            // Every candidate from Tolerance before to Tolerance after the mark.
            var search = source.Mono(mark - Tolerance, Window + 2 * Tolerance);
            // 481 is 2 × Tolerance + 1, one slot per candidate offset.
            var raw = new float[481];
            for (var offset = 0; offset <= 2 * Tolerance; offset++) raw[offset] = Dot(search.AsSpan(offset, Window), centre);
            float energy = 0f;
            for (var j = 0; j < Window; j++) energy += search[j] * search[j];
            var best = Tolerance;
            var score = float.NegativeInfinity;
            for (var offset = 0; offset <= 2 * Tolerance; offset++)
            {
                // Running energy of the candidate window; the score is the normalised correlation with a slight pull toward the unshifted mark.
                if (offset > 0) { var drop = search[offset - 1]; var add = search[offset + Window - 1]; energy += add * add - drop * drop; }
                // The bias is at most 0.05 % at ±Tolerance, enough only to break near ties toward
                // the unshifted mark; the 1e-6 keeps silence from dividing by zero.
                var peak = raw[offset] / MathF.Sqrt(Math.Max(energy, 0) + 1e-6f) * (1f - 0.0005f * Math.Abs(offset - Tolerance) / Tolerance);
                if (peak > score) { score = peak; best = offset; }
            }
            mark = mark - Tolerance + best;
        }
        _previous = mark;

        // Frames the reader did not decode come back as zeros, so windows past the source end add
        // silence.
        var frames = source.Interleaved(mark, Window);
        var at = (_frameStart - _accumulatedStart) * Channels;
        // Later windows start a Hop further on, so the buffer grows a Hop at a time and newly
        // added space is zero before accumulating.
        _accumulated.EnsureLength(at + Window * Channels);
        var span = _accumulated.Span;
        for (var j = 0; j < Window; j++)
        {
            var win = _hann[j];
            for (var c = 0; c < Channels; c++) span[at + j * Channels + c] += frames[j * Channels + c] * win;
        }
        // Keeps source audio back to a Tolerance and a Hop before this mark, which the next search
        // and centre may still read.
        source.Discard(mark - Tolerance - Hop);
        _frameStart += Hop;
    }

    // Dot product, vectorised where the hardware allows.
    private static float Dot(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        float sum = 0;
        var i = 0;
        if (Vector.IsHardwareAccelerated && a.Length >= Vector<float>.Count)
        {
            var acc = Vector<float>.Zero;
            // Slicing with a[i..] reads Vector<float>.Count elements from i; the loop condition
            // keeps that inside both spans.
            for (; i <= a.Length - Vector<float>.Count; i += Vector<float>.Count) acc += new Vector<float>(a[i..]) * new Vector<float>(b[i..]);
            sum = Vector.Dot(acc, Vector<float>.One);
        }
        for (; i < a.Length; i++) sum += a[i] * b[i];
        return sum;
    }

    /// <summary>A growable float queue: it appends zeroed space at the end and drops from the front without copying.</summary>
    private sealed class SampleBuffer
    {
        private float[] _data = new float[8192];
        private int _head, _length;
        public int Length => _length;
        public Span<float> Span => _data.AsSpan(_head, _length);
        public void Clear() { _head = 0; _length = 0; }
        public void EnsureLength(int length)
        {
            if (length <= _length) return;
            if (_head + length > _data.Length)
            {
                // Doubling keeps appends amortised; the copy also moves the live data back to the
                // front.
                var data = new float[Math.Max(length * 2, _data.Length)];
                Array.Copy(_data, _head, data, 0, _length);
                _data = data;
                _head = 0;
            }
            // Reused space may hold old samples, and accumulation relies on it starting at zero.
            Array.Clear(_data, _head + _length, length - _length);
            _length = length;
        }
        public void RemoveFirst(int n)
        {
            n = Math.Min(n, _length);
            _head += n; _length -= n;
            // Resetting the head when empty lets later appends reuse the array from the start
            // without copying.
            if (_length == 0) _head = 0;
        }
    }

    /// <summary>Emits the frames from <see cref="_accumulatedStart"/> up to <paramref name="end"/>.</summary>
    private Chunk? Emit(int end)
    {
        var run = _runs[_runIndex];
        // Drop the lead-in before the run's start.
        if (_accumulatedStart < run.Start)
        {
            // Limited to the frames actually buffered, so the discard never runs past what has
            // been accumulated.
            var discard = Math.Min(run.Start - _accumulatedStart, _accumulated.Length / Channels);
            _accumulated.RemoveFirst(discard * Channels);
            _accumulatedStart += discard;
            // This calls Next recursively to keep producing instead of returning an empty chunk.
            if (end <= _accumulatedStart) return Next(); // nothing is emitted before the run's start
        }

        var frames = end - _accumulatedStart;
        var output = new float[frames * Channels];
        // Output frames past the buffered data stay zero.
        var at = Math.Min(frames * Channels, _accumulated.Length);
        _accumulated.Span[..at].CopyTo(output);
        _accumulated.RemoveFirst(at);
        // Silence outside the unmuted spans, fades at their edges.
        for (var j = 0; j < frames; j++)
        {
            var gain = Gain(_accumulatedStart + j);
            if (gain < 1) for (var c = 0; c < Channels; c++) output[j * Channels + c] *= gain;
        }
        if (_trackCount > 1)
        {
            // Hard clipping only when several tracks share the output, where summed tracks can
            // exceed ±1.
            for (var i = 0; i < output.Length; i++)
                if (MathF.Abs(output[i]) > 1)
                    output[i] = output[i] > 0 ? 1 : -1;
        }
        var chunkStart = _accumulatedStart;
        _accumulatedStart = end;
        return output.Length == 0 ? null : new Chunk(chunkStart, output);
    }

    #endregion

    // A linear ramp over Fade frames at each end of an unmuted span; silence outside them.
    private float Gain(int j)
    {
        foreach (var (from, to) in _gains)
        {
            if (j < from || j >= to) continue;
            // For example at a span from 0 to 1000, frame 72 gets 72/144 = 0.5 and frame 999 gets
            // 0, so both edges reach silence.
            return (float)Math.Min(1, Math.Min(j - from, to - 1 - j) / (double)Fade);
        }
        return 0;
    }

    /// <summary>A PCM reader with a sliding decoded window. A read failure ends the reading and is reported through <see cref="Failure"/>. Held only while a run is being played.</summary>
    private sealed class SourceReader : IDisposable
    {
        private IPcmReader _reader;
        private readonly SampleBuffer _samples = new();
        private int _start;
        private bool _done;
        private const int C = Channels;
        public SourceReader(IPcmReader reader, int start) { _reader = reader; _start = start; }
        public Exception? Failure { get; private set; }
        private int End => _start + _samples.Length / C;
        private void Ensure(int j)
        {
            while (!_done && End <= j)
            {
                (int Start, float[] Samples)? read;
                try { read = _reader.Next(); }
                catch (Exception error) when (error is not OutOfMemoryException) { _done = true; Failure = error; break; }
                if (read is not { } block) { _done = true; return; }
                var (frameStart, played) = block;
                var count = played.Length / C;
                // The first block sets the window origin, since the reader may start before or
                // after the requested frame.
                if (_samples.Length == 0) _start = frameStart;
                var firstNew = End;
                // A gap before the block is filled with zeros so the frame positions stay aligned.
                if (frameStart > firstNew) { _samples.EnsureLength(_samples.Length + (frameStart - firstNew) * C); firstNew = frameStart; }
                var overlap = Math.Max(0, firstNew - frameStart);
                // Frames already held are skipped, so overlapping blocks never add audio twice.
                if (overlap < count) { var at = _samples.Length; _samples.EnsureLength(at + (count - overlap) * C); played.AsSpan(overlap * C, (count - overlap) * C).CopyTo(_samples.Span[at..]); }
            }
        }
        /// <summary><paramref name="count"/> interleaved stereo frames from source frame <paramref name="from"/>, zero where nothing was decoded.</summary>
        public float[] Interleaved(int from, int count)
        {
            Ensure(from + count);
            var result = new float[count * C];
            var a = Math.Max(from, _start);
            var b = Math.Min(from + count, End);
            if (b > a) _samples.Span.Slice((a - _start) * C, (b - a) * C).CopyTo(result.AsSpan((a - from) * C));
            return result;
        }
        public float[] Mono(int from, int count)
        {
            var frames = Interleaved(from, count);
            var result = new float[count];
            // Channels are summed, not averaged; correlation is normalised, so only the relative
            // shape matters.
            for (var j = 0; j < count; j++) { float sum = 0; for (var c = 0; c < C; c++) sum += frames[j * C + c]; result[j] = sum; }
            return result;
        }
        /// <summary>Frees decoded audio up to frame <paramref name="j"/> once more than a second of it has built up.</summary>
        public void Discard(int j)
        {
            var n = Math.Min(Math.Max(0, j - _start), _samples.Length / C);
            // Discarding only after more than a second of 48 kHz audio keeps front-removal
            // infrequent.
            if (n <= 48_000) return;
            _samples.RemoveFirst(n * C);
            _start += n;
        }
        public void Dispose() => _reader.Dispose();
    }

    private readonly record struct Run(int First, int Last, int Start, int End);
}
