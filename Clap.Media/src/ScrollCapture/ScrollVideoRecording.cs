using Clap.Core;
using Clap.Core.Mp4;
using Clap.Media.Recording;
using Clap.Platform;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics.Capture;

namespace Clap.Media.ScrollCapture;

/// <summary>
/// Records the scrolled window to an H.264 file while the scroll capture runs: the window's
/// frames, scaled to fit the quality's size and encoded at the chosen frame rate, then moved into
/// the capture folder as a finished video.
/// </summary>
public sealed partial class ScrollVideoRecording : IDisposable
{
    public Guid ProjectId { get; } = Guid.NewGuid();

    private readonly System.Threading.Lock _lock = new();
    private readonly nint _hwnd;
    private readonly RectI _source;
    private readonly string _folder;
    private readonly VideoQuality _quality;
    private readonly int _frameRate;
    private readonly string _work;
    private CaptureStream? _stream;
    private VideoScaler? _scaler;
    private H264Writer? _writer;
    private FrameChanges? _changes;
    private long? _firstTime;
    private long _lastTime;
    private ID3D11Texture2D? _lastFrame;
    private bool _stopped, _done;

    public int Width { get; }
    public int Height { get; }

    public int FramesWritten => _writer?.FramesWritten ?? 0;
    public int FramesDropped { get; private set; }
    public string EncoderName => _writer?.EncoderName ?? "?";

    public ScrollVideoRecording(nint hwnd, CGRect sourceRect, VideoQuality quality, string folder, int frameRate = 60)
    {
        _hwnd = hwnd;
        CGRect r = sourceRect.Integral;
        _source = new RectI((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
        _folder = folder;
        _quality = quality;
        _frameRate = frameRate;
        (Width, Height) = Fit(_source.Width, _source.Height, quality.MaxSize());
        Directory.CreateDirectory(folder);
        _work = CaptureFiles.TemporaryPath(folder, "mp4");
    }

    /// <summary>A pair that fits the box changes nothing, one that does not is shrunk to it; both
    /// sides come out even.</summary>
    public static (int Width, int Height) Fit(int w, int h, (int Width, int Height) box)
    {
        // Encoders need even sizes; the result is at least 2 on each side. Example: 1001 becomes
        // 1000.
        static int Even(double v) => Math.Max(2, (int)v / 2 * 2);
        // k never exceeds 1, so a small source is never enlarged. Example: 3000×1000 into
        // 1920×1080 gives k 0.64, so 1920×640.
        double k = Math.Min(1, Math.Min((double)box.Width / Math.Max(1, w), (double)box.Height / Math.Max(1, h)));
        return (Even(w * k), Even(h * k));
    }

    public void Start()
    {
        // The capture is scaled to NV12 in BT.709 studio range before it reaches the encoder.
        _scaler = new VideoScaler(Width, Height, 8, Format.NV12, false, ColorSpaceType.YcbcrStudioG22LeftP709);
        _writer = new H264Writer(_work, Width, Height, _quality.Bitrate(_frameRate), _frameRate, 0, 5, 0.5);
        _changes = new FrameChanges("scroll video", true, _frameRate);
        CaptureFiles.MarkHidden(_work);
        _stream = new CaptureStream(ScreenCapture.ForWindow(_hwnd), false, _frameRate, OnFrame);
        _stream.Start();
        Log.Info("scroll", $"scroll video: {Width}×{Height} from {_source.Width}×{_source.Height}, " +
            $"{_frameRate} fps, encoder {_writer.EncoderName}");
    }

    /// <summary>
    /// Stopwatch ticks converted to 100 ns units, the time base the writer takes.
    /// </summary>
    private static long Now => (long)(System.Diagnostics.Stopwatch.GetTimestamp() * (1e7 / System.Diagnostics.Stopwatch.Frequency)); // 100 ns units

    private void StopStream()
    {
        CaptureStream? stream;
        // Only the first call detaches the stream; later calls return at once, so `Finish` and
        // `Discard` may both run.
        lock (_lock) { if (_stopped) return; _stopped = true; stream = _stream; _stream = null; }
        stream?.Dispose();
        lock (_lock) { _changes?.Dispose(); }
    }

    public int Unchanged => _changes?.Unchanged ?? 0;

    /// <summary>
    /// Scales the source rectangle of each changed frame to the video's size and hands it to
    /// the encoder at its time since the first frame; a frame the encoder has no room for is
    /// dropped.
    /// </summary>
    private void OnFrame(CapturedFrame frame)
    {
        long now = Now;
        lock (_lock)
        {
            if (_stopped || _writer is null || _scaler is null || _changes is null) return;
            int left = Math.Clamp(_source.Left, 0, frame.ContentSize.Width), top = Math.Clamp(_source.Top, 0, frame.ContentSize.Height);
            var crop = new RectI(left, top,
                Math.Clamp(_source.Right, left, frame.ContentSize.Width) - left,
                Math.Clamp(_source.Bottom, top, frame.ContentSize.Height) - top);
            if (crop.Width <= 0 || crop.Height <= 0) return;
            // The first frame is always written; after it only frames that changed.
            if (_firstTime is not null && !_changes.HasChanged(frame.Texture, crop, frame.DirtyRegions)) return;
            if (!_writer.IsReadyForVideo)
            {
                FramesDropped++;
                _changes.Missed();
                return;
            }
            _firstTime ??= now;
            var nv12 = _scaler.Process(frame.Texture, crop, 0);
            _writer.WriteVideo(nv12, now - _firstTime.Value);
            _changes.Written(frame.Texture);
            _lastFrame = nv12;
            _lastTime = now;
        }
    }

    /// <summary>
    /// Ends the recording and gives the file its final place: the last frame is held to the end
    /// time, the container gets its faststart layout and the link to the project that produced it,
    /// and only then is it placed under the recording's name. A step that throws (disk full,
    /// writer failure) is `Discard`'s to clean up after.
    /// </summary>
    public string Finish()
    {
        // The end time is read before stopping so the held last frame reaches the moment `Finish`
        // was called.
        long end = Now;
        StopStream();
        long first;
        ID3D11Texture2D? last;
        lock (_lock)
        {
            if (_writer == null || _firstTime is not { } f) throw new InvalidOperationException("the scroll video got no frames");
            first = f; last = _lastFrame;
            // The last frame is written again only when more than one frame interval has passed
            // since it, so the video lasts until the end time.
            if (last != null && end - _lastTime > 10_000_000L / _frameRate)
            {
                // Waits up to about 500 ms for the writer to accept video, then writes regardless.
                for (int spin = 0; !_writer.IsReadyForVideo && spin++ < 500;) Thread.Sleep(1);
                _writer.WriteVideo(last, end - first);
            }
            _writer.Finish();
            _writer.Dispose();
            _writer = null;
        }
        string local = CaptureFiles.TemporaryPath(_folder, "mp4");
        try
        {
            Mp4File.Faststart(_work, local);
            Mp4Metadata.WriteSoftware(local, ProjectLink.Software(ProjectId, false));
            CaptureFiles.MarkHidden(local);
            string saved = CaptureFiles.Place(local, _folder, "Scroll Video", "mp4");
            // Set before the finally runs so the placed file is kept and `Dispose` skips
            // `Discard`.
            _done = true;
            return saved;
        }
        finally
        {
            // The working file is always removed; the faststart copy only when placing did not
            // complete.
            TryDelete(_work);
            if (!_done) TryDelete(local);
        }
    }

    /// <summary>Stops and deletes everything the recording wrote — the take-again path.</summary>
    public void Discard()
    {
        StopStream();
        lock (_lock)
        {
            try { _writer?.Dispose(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { Log.Warn("scroll", "scroll video discard: " + ex.Message); }
            _writer = null;
        }
        TryDelete(_work);
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        // A finished recording is kept; anything else is deleted along with its writer.
        if (!_done) Discard();
        _scaler?.Dispose();
        _scaler = null;
    }
}
