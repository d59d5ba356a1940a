namespace Clap.Core;

using Clap.Core.Mp4;

/// <summary>
/// Writes H.264 chunks that arrive with microsecond timestamps (the Chrome extension's encoder)
/// into an MP4 file. A chunk's duration is known only when the next one arrives, so each chunk is
/// held until then; the last one gets the average frame length. Any failure to write is thrown as
/// <see cref="Failure"/>, and the half-written file is removed.
/// </summary>
public sealed class VideoWriter
{
    /// <summary>Writing the video failed; the message says why.</summary>
    public sealed class Failure(string message, Exception? inner = null) : Exception(message, inner);

    private const uint Timescale = 1_000_000;
    private const long DefaultFrame = 1_000_000 / 30;

    private readonly string _url;
    private readonly Mp4H264Muxer _muxer;
    private (byte[] Data, long Time, bool Key)? _pending;

    public VideoWriter(string url, int width, int height, byte[] avcC)
    {
        _url = url;
        _muxer = Guarded(() => new Mp4H264Muxer(url, width, height, avcC, Timescale));
    }

    /// <summary>Chunks appended so far.</summary>
    public int FrameCount { get; private set; }

    /// <summary>Seconds covered by the chunks written, the last one included.</summary>
    public double Duration => (_muxer.MediaDuration + (_pending is null ? 0 : LastFrame)) / (double)Timescale;

    private long LastFrame => _muxer.SampleCount > 0 ? Math.Max(1, _muxer.MediaDuration / _muxer.SampleCount) : DefaultFrame;

    /// <summary>Adds one encoded chunk at <paramref name="time"/> microseconds; a chunk earlier
    /// than the one before it gets a zero duration.</summary>
    public void Append(byte[] data, long time, bool key)
    {
        if (_pending is { } p) Guarded(() => _muxer.Append(p.Data, Math.Max(0, time - p.Time), p.Key));
        _pending = (data, time, key);
        FrameCount++;
    }

    /// <summary>Writes the file and gives its path.</summary>
    public string Finish()
    {
        if (_pending is { } p)
        {
            var last = LastFrame;
            Guarded(() => _muxer.Append(p.Data, last, p.Key));
            _pending = null;
        }
        Guarded(() => _muxer.Finish());
        return _url;
    }

    /// <summary>Abandons the file, deleting what was written.</summary>
    public void Cancel()
    {
        _pending = null;
        _muxer.Cancel();
    }

    private T Guarded<T>(Func<T> body)
    {
        try { return body(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Mp4Exception or ArgumentException or InvalidOperationException)
        {
            throw new Failure(e.Message, e);
        }
    }

    private void Guarded(Action body)
    {
        try { body(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or Mp4Exception or ArgumentException or InvalidOperationException)
        {
            _muxer.Cancel();
            throw new Failure(e.Message, e);
        }
    }
}
