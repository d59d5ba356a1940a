using Clap.Media.Playback;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Clap.Media.Recording;

/// <summary>
/// Writes decoded camera frames into the camera file of a recording. Frames that arrive before the
/// recording starts are held (only the latest), frames the encoder has no room for are dropped, and
/// frames that would run the clock backwards or past the cutoff are skipped.
/// </summary>
public sealed class WebcamWriter
{
    public const long MaxLead = 10_000_000;
    private const long HoldThreshold = 10_000;
    private readonly Spec _spec;
    private readonly H264Writer _writer;
    private readonly VideoScaler _scaler;
    private readonly long _frame;
    private long? _start;
    private long? _sessionStart;
    private ID3D11Texture2D? _pending;
    private long _pendingTime;
    private ID3D11Texture2D? _last;
    private long _lastTime;
    private bool _ended;
    public int FrameCount { get; private set; }
    public int DroppedFrames { get; private set; }
    public bool Failed { get; private set; }
    // Frames stamped after this are dropped.
    public long? Cutoff { get; set; }

    // Whether the encoder takes a video frame now.
    public bool IsReady => _writer.IsReadyForVideo;

    // Seconds between the recording's start and the camera file's first frame, once one is written.
    public double? StartOffset => _start is { } a && _sessionStart is { } b ? (b - a) / 10_000_000.0 : null;
    // MaxLead is how far after the start the first frame may come and still be placed at the start
    // (see Append); HoldThreshold is the gap the last frame must leave before the end for it to be
    // held there (see Finish).

    public WebcamWriter(Spec spec, bool inputIsVideo = false)
    {
        _spec = spec;
        // One frame's length in 100 ns ticks, truncated: at 30 fps, 10_000_000 / 30 = 333_333.
        _frame = MaxLead / spec.FrameRate;
        try
        {
            if (File.Exists(spec.PartialPath))
                File.Delete(spec.PartialPath);
        }
        catch (IOException) { } // a leftover still held open: the writer below stops on it right after
        // The encoder writes to PartialPath; only Finish moves the result to Path.
        _writer = new H264Writer(spec.PartialPath, spec.Width, spec.Height, spec.EncodedBitrate, spec.FrameRate);
        _scaler = new VideoScaler(spec.Width, spec.Height, 8, Format.NV12, inputIsVideo);
    }

    // The frame held from before the start, if any, is written at the start time and the camera
    // file's timeline begins there.
    public void Start(long time)
    {
        // Only the first call counts, and a failed writer ignores it.
        if (_start is not null || Failed) return;
        _start = time;
        if (_pending is { } held)
        {
            // Set before Write, which measures every time from _sessionStart.
            _sessionStart = time;
            Write(held, time);
        }
    }

    public void Append(ID3D11Texture2D texture, RectI crop, long time)
    {
        if (Failed) return;
        try
        {
            if (_start is not { } start)
            {
                // Before the start only the latest frame is kept; the feed reuses its textures, so
                // the converted frame is copied into a texture of our own.
                var frame = _scaler.Process(texture, crop);
                var gpu = GraphicsDevice.Shared;
                // Created once, from the first converted frame. CopyResource needs the same size
                // and format each time, and the scaler is set up for one size and NV12.
                _pending ??= gpu.Device.CreateTexture2D(frame.Description);
                // The shared device context is used from more than one place, so copies go under
                // its lock.
                using (gpu.ContextLock.EnterScope())
                    gpu.Context.CopyResource(_pending, frame);
                _pendingTime = time;
                return;
            }
            // A frame stamped past the cutoff would push the file past the length the timeline
            // settled on.
            if (Cutoff is { } top && time > top) return;
            var stamp = time;
            if (_sessionStart is null)
            {
                // The first frame: when it comes before the start or no more than MaxLead after it,
                // it is placed at the start.
                if (time < start || time - start <= MaxLead)
                    stamp = start;
                // The file's zero point. A first frame more than MaxLead late keeps its own time:
                // with start 0, a frame at 15_000_000 gives a StartOffset of 1.5 s.
                _sessionStart = stamp;
            }
            // A frame stamped before the camera file's timeline began would run the clock backwards.
            else if (time < _sessionStart)
            {
                return;
            }
            else if (_last is not null && time <= _lastTime)
            {
                // No later than the frame already written: the encoder needs increasing times.
                return;
            }
            // The encoder is busy: the frame is dropped.
            if (!_writer.IsReadyForVideo)
            {
                DroppedFrames++;
                return;
            }
            Write(_scaler.Process(texture, crop), stamp);
        }
        catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) { Fail(e); }
    }

    private void Write(ID3D11Texture2D nv12, long time)
    {
        // Start reaches here without Append's readiness check.
        if (!_writer.IsReadyForVideo)
        {
            DroppedFrames++;
            return;
        }
        try
        {
            // The first written frame sits at 0 on the file's timeline.
            _writer.WriteVideo(nv12, time - _sessionStart!.Value);
            FrameCount++;
            // Only written frames count as the last one, so a dropped frame never feeds the time
            // check in Append or the hold in Finish.
            _last = nv12;
            _lastTime = time;
        }
        catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) { Fail(e); }
    }

    private void Fail(Exception e)
    {
        Failed = true;
        Platform.Log.Warn("recorder", "camera file: " + e.Message);
    }

    // end: when the recording stopped, on the file's timeline. The last frame is written once more
    // a frame before the end, so it stands until then, when the spec holds to the end or the gap is
    // no more than 15 frames. Returns the finished file's path, or null when there is none.
    public string? Finish(long end)
    {
        // With no frame written or an earlier failure, the partial file is removed and there is no
        // result.
        if (Failed || _last is not { } held || _sessionStart is not { } session)
            { Cancel(); return null; }
        var tail = _lastTime + _frame;
        // At 30 fps, 15 frames is 5_000_000 ticks (0.5 s). The extra frame goes at end - _frame,
        // so this keeps it more than HoldThreshold after the last one and times still increase.
        if ((_spec.HoldsToEnd || end - _lastTime <= 15 * _frame)
            && tail + HoldThreshold < end)
        {
            // Waits through at most 200 short sleeps for the encoder. If it stays busy, the hold
            // is skipped and the file ends at the last frame.
            for (int i = 0; i < 200 && !_writer.IsReadyForVideo; i++) Thread.Sleep(1);
            if (_writer.IsReadyForVideo)
            {
                try
                {
                    // As in Write, _sessionStart is subtracted, so end is taken on the same clock
                    // as the frame times.
                    _writer.WriteVideo(held, end - _frame - session);
                    FrameCount++;
                }
                catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) { Fail(e); }
            }
        }
        _last = null;
        // Set before either Dispose below, so a later Cancel doesn't dispose a second time.
        _ended = true;
        try
        {
            // Finish is never called on a writer that failed.
            if (Failed) throw new IOException("the camera's file failed");
            _writer.Finish();
        }
        catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e))
        {
            Dispose();
            TryDelete(_spec.PartialPath);
            return null;
        }
        // Disposed before the move so the encoder no longer holds the partial file.
        Dispose();
        try
        {
            // An existing file at Path is replaced.
            File.Move(_spec.PartialPath, _spec.Path, overwrite: true);
            return _spec.Path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            TryDelete(_spec.PartialPath);
            return null;
        }
    }

    // Drops what was written and deletes the partial file.
    public void Cancel()
    {
        _last = null;
        if (!_ended) { _ended = true; Dispose(); }
        // The encoder may still hold the file for a moment after Dispose, so the delete is retried.
        for (int i = 0; i < 20 && File.Exists(_spec.PartialPath); i++)
        {
            // At most 20 tries with 50 ms pauses, about one second.
            TryDelete(_spec.PartialPath);
            if (File.Exists(_spec.PartialPath)) Thread.Sleep(50);
        }
    }

    private void Dispose()
    {
        // A media error from the encoder still lets the scaler and the held texture be released.
        try { _writer.Dispose(); } catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) { }
        _scaler.Dispose();
        _pending?.Dispose();
        _pending = null;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // A recording's camera file: where it goes, its size, bitrate and frame rate. HoldsToEnd makes
    // the last frame stand to the end at any gap (see Finish).
    public sealed record Spec(
        string Path,
        string PartialPath,
        int Width,
        int Height,
        int Bitrate,
        int FrameRate = 30,
        bool HighQuality = false,
        bool HoldsToEnd = false)
    {
        // High quality triples the bitrate.
        public int EncodedBitrate => HighQuality ? Bitrate * 3 : Bitrate;
    }
}
