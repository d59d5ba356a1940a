namespace Clap.Media.Audio;

/// <summary>
/// Keeps one stream's capture on the track's own timeline: where there is a gap, there's silence.
/// <para/>
/// A packet that arrives more than <see cref="GapThreshold"/> late is preceded by silence; one
/// more than <see cref="OverlapThreshold"/> early loses its overdue head. A smaller lead or lag
/// is resampled away over <see cref="DriftHorizon"/>, the rate changing by at most
/// <see cref="MaxRateChange"/>.
/// </summary>
public sealed class AudioTimeline
{
    /// <summary>The track's sample rate.</summary>
    public const int Rate = 48_000;

    private const double TicksPerSecond = 1e7;

    /// <summary>Seconds a packet may start after the track's end before the gap is filled with silence.</summary>
    public const double GapThreshold = 0.050;

    /// <summary>Seconds a packet may start before the track's end before its overlapping head is dropped.</summary>
    public const double OverlapThreshold = 0.050;

    /// <summary>How far the resampling ratio may differ from 1.</summary>
    public const double MaxRateChange = 0.002;

    /// <summary>Seconds over which a smaller lead or lag is resampled away.</summary>
    public const double DriftHorizon = 2.0;

    private readonly Action<float[], long> _output;
    private long? _origin;
    private long _written;
    private double _phase;
    private float _prevL;
    private float _prevR;

    /// <param name="output">Receives the interleaved 48 kHz frames and the recording tick of their first frame, in order.</param>
    public AudioTimeline(Action<float[], long> output) => _output = output;

    /// <summary>Frames this timeline has delivered.</summary>
    public long Written => _written;

    /// <summary>The tick of the track's first frame, once there is one.</summary>
    public long? Origin => _origin;

    private long TimeOf(long sample) => _origin!.Value + (long)Math.Round(sample * TicksPerSecond / Rate);
    private long SampleAt(long ticks) => (long)Math.Round((ticks - _origin!.Value) * Rate / TicksPerSecond);

    /// <summary>Adds a packet of <paramref name="frames"/> interleaved stereo frames that began at <paramref name="ticks"/>.</summary>
    public void Push(ReadOnlySpan<float> interleaved, int frames, long ticks)
    {
        if (frames <= 0) return;
        // The first packet fixes the origin, so its lead is 0.
        _origin ??= ticks;
        var lead = SampleAt(ticks) - _written;

        // 0.050 × 48,000 = 2,400 frames, in either direction.
        if (lead > GapThreshold * Rate)
        {
            Silence(lead); lead = 0;                         // a genuine gap — fill first, then resample
        }
        else if (-lead > OverlapThreshold * Rate)
        {
            // Older than the track's end: keep only the tail, so the next packet doesn't start
            // behind by this one's length.
            var drop = (int)Math.Min(frames, -lead);
            // Each frame is two floats.
            interleaved = interleaved[(drop * 2)..];
            frames -= drop;
            // A packet that is wholly older than the track's end adds nothing.
            if (frames == 0) return;
            lead = 0;
        }

        // lead is in frames. 48 frames (1 ms) ahead gives 1 + 48/96,000 = 1.0005, while 960 frames
        // gives 0.01, clamped to 1.002. A ratio above 1 makes more frames and closes a gap; below
        // 1 it makes fewer.
        var ratio = 1 + Math.Clamp(lead / (DriftHorizon * Rate), -MaxRateChange, MaxRateChange);
        Resample(interleaved, frames, ratio);
    }

    /// <summary>Extends the track with silence up to <paramref name="ticks"/>.</summary>
    public void FillTo(long ticks)
    {
        if (_origin is null) return;
        // A tick at or before the track's end adds nothing.
        var owed = SampleAt(ticks) - _written;
        if (owed > 0) Silence(owed);
    }

    /// <summary>Frames of silence onto the track, a second at most per output.</summary>
    private void Silence(long samples)
    {
        while (samples > 0)
        {
            // A fresh array per burst, since the output may keep what it gets.
            var burst = (int)Math.Min(samples, Rate);
            var at = TimeOf(_written);
            _written += burst;
            _output(new float[burst * 2], at);
            samples -= burst;
        }
        _prevL = _prevR = 0; _phase = 0;         // the next resampled packet interpolates from silence
    }

    /// <summary>Linear interpolation, with the phase carried across packets.</summary>
    private void Resample(ReadOnlySpan<float> x, int n, double ratio)
    {
        // Copied because the caller's buffer may be overwritten after Push returns.
        if (ratio == 1 && _phase == 0)
        {
            var exact = x[..(n * 2)].ToArray();
            var epoch = TimeOf(_written);
            _written += n;
            _prevL = exact[^2]; _prevR = exact[^1];
            _output(exact, epoch);
            return;
        }

        var step = 1 / ratio;
        var outCount = 0;
        // Room for n × ratio frames plus slack; the loop doubles the buffer if that runs out.
        var buffer = new float[(int)Math.Ceiling((n + 2) * ratio) * 2 + 4];
        var t = _phase;
        while (t <= n - 1)
        {
            var i = (int)Math.Floor(t);
            var j = (float)(t - i);
            float L0, R0;
            // The phase carried in is above -1, so i is at least -1. At -1 the output lies between
            // the previous packet's last frame and this one's first.
            if (i < 0) { L0 = _prevL; R0 = _prevR; }
            else { L0 = x[2 * i]; R0 = x[2 * i + 1]; }
            var L1 = L0; var R1 = R0;
            // At the last frame there is nothing to look ahead to, so the value holds at L0.
            if (i + 1 < n) { L1 = x[2 * (i + 1)]; R1 = x[2 * (i + 1) + 1]; }
            if (outCount * 2 + 1 >= buffer.Length) Array.Resize(ref buffer, buffer.Length * 2);
            buffer[2 * outCount] = L0 + j * (L1 - L0);
            buffer[2 * outCount + 1] = R0 + j * (R1 - R0);
            outCount++;
            t += step;
        }
        _phase = t - n;                                    // <1: where the next packet continues
        _prevL = x[2 * (n - 1)]; _prevR = x[2 * (n - 1) + 1];

        if (outCount == 0) return;                         // can't happen at MaxRateChange, but cheap
        var epoch2 = TimeOf(_written);
        _written += outCount;
        // When the buffer was filled exactly, the whole buffer is passed, saving a copy.
        _output(outCount * 2 == buffer.Length ? buffer : buffer[..(outCount * 2)], epoch2);
    }
}
