using System.Diagnostics;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Media;
using Clap.Media.ScrollCapture;
using Clap.Overlay.Cards;
using Clap.Overlay.Chrome;
using Clap.Platform;
using Clap.Scroll;
using Microsoft.UI.Dispatching;
using static Clap.App.Services;
using static Clap.Core.NativeScrollLoop;

namespace Clap.App.ScrollCapture;

/// <summary>
/// One scrolling capture: steps a window's scroll area and stitches the frames into one tall
/// image, or scrolls it down at a set speed and records it as a video.
/// </summary>
public sealed class NativeScrollSession
{
    /// <summary>The clock progress reports and the video driver are timed against.</summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>The levers a scrolling capture is driven by.</summary>
    public sealed class Options
    {
        /// <summary>The file to write; null names a new one in the capture folder.</summary>
        public string? Output { get; init; }

        /// <summary>Returns the window to the offset it was at before the run.</summary>
        public bool Restore { get; init; } = true;

        /// <summary>Called on the UI thread when the run ends, with the file written (null when the
        /// run produced none) and the failure or note, empty when there is neither.</summary>
        public Action<string?, string>? Done { get; init; }
    }

    /// <summary>
    /// What one run did and what it cost. Published just before Done is called, so a waiter is
    /// never told the run ended before the summary is there to read.
    /// </summary>
    public sealed record Outcome(
        string? File, string? Note, string? Failure, bool Cancelled, double Seconds, int Steps,
        string Trust, int ImageHeight, long PeakWorkingSet,
        int FramesWritten, int FramesDropped);

    /// <summary>The last run's own account, or null before any has finished.</summary>
    public static Outcome? Last { get; private set; }

    internal static void ClearLast() => Last = null;

    public static NativeScrollSession? Current => _current;
    public static bool IsActive => _current is not null;

    /// <summary>What is being scrolled.</summary>
    public ScrollTarget Target { get; }

    public Kind What { get; }

    private static volatile NativeScrollSession? _current;

    private readonly Options _options;
    private readonly string _subject;
    private readonly string _id = Guid.NewGuid().ToString("D").ToUpperInvariant();
    private volatile bool _stopRequested, _cancelRequested;
    private double _lastReport = double.NegativeInfinity;
    private ImageCapture<PixelFrame>? _loop;
    private int _imageHeight;
    private int _framesWritten, _framesDropped;

    [DllImport("winmm.dll")]
    private static extern uint timeBeginPeriod(uint period);
    [DllImport("winmm.dll")]
    private static extern uint timeEndPeriod(uint period);

    /// <summary>Cancels the run in progress, if any, and starts a new one. The HUD's stop and
    /// cancel commands are routed to the new run.</summary>
    public static NativeScrollSession Start(ScrollTarget target, Kind kind, Options? options = null)
    {
        // A run still in progress only has its cancel flag raised here; it keeps running on its
        // own task and hands its result to the UI later, so two runs can overlap briefly.
        _current?.Cancel();
        var s = new NativeScrollSession(target, kind, options ?? new Options());
        _current = s;
        // The HUD callback captures this run, so a stop or cancel from the panel never reaches an
        // older run that is still winding down.
        ScrollHud.Shared.Local = c => { if (c == "stop") s.Stop(); else s.Cancel(); };
        _ = Task.Run(s.RunAsync);
        return s;
    }

    private NativeScrollSession(ScrollTarget target, Kind kind, Options options)
    {
        Target = target;
        What = kind;
        _options = options;
        _subject = target.Subject;
    }
    public void Stop() => _stopRequested = true;
    public void Cancel() => _cancelRequested = true;
    public bool IsStopping => _stopRequested;
    public bool IsCancelling => _cancelRequested;
    public int Steps => _loop?.StepsTaken ?? 0;

    private static void OnUI(Action a) => AppController.Shared.UI.TryEnqueue(() => a());

    /// <summary>
    /// Runs the capture, returns the window to its offset, records the outcome and hands the
    /// result to the UI thread: the caller's Done when there is one, otherwise a result card.
    /// </summary>
    private async Task RunAsync()
    {
        var clock = Stopwatch.StartNew();
        Log.Info("scroll", $"{(What == Kind.Video ? "scroll video" : "scrolling capture")} of {Target}");
        Report(ScrollProgress.PhaseKind.Starting);
        // Raises the system timer resolution to 1 ms for the run so the driver's short sleeps land
        // close to their target; it is paired with timeEndPeriod in the finally below, which must
        // stay.
        timeBeginPeriod(1);
        // Read before anything moves the window; a null value means Restore leaves the offset
        // alone.
        var saved = Target.Value;
        var src = new FrameSource(Target.Hwnd, Target.RectInWindow);
        string? file = null, note = null, failure = null;
        var ending = ScrollProgress.PhaseKind.Done;
        try
        {
            try
            {
                await src.StartAsync().ConfigureAwait(false);
                if (What == Kind.Screenshot)
                {
                    var (r, extra) = await CaptureImageAsync(src).ConfigureAwait(false);
                    try
                    {
                        // Restores before saving so the window is back in place while the slower
                        // PNG write runs.
                        if (_options.Restore) Restore(saved);
                        if (r is not null && !_cancelRequested)
                        {
                            Report(ScrollProgress.PhaseKind.Saving);
                            note = extra;
                            file = Save(r, note);
                        }
                    }
                    finally { r?.Dispose(); }
                }
                else
                {
                    (file, note) = await RecordVideoAsync(src).ConfigureAwait(false);
                    if (_options.Restore) Restore(saved);
                }
                // A cancel that arrives after the work finished still reports as cancelled, and
                // the result card is then skipped.
                if (_cancelRequested) ending = ScrollProgress.PhaseKind.Cancelled;
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                if (_options.Restore) Restore(saved);
                failure = e is SessionError ? e.Message : Describe(e);
                // A failure raised after a cancel is shown as a cancel, since the cancel usually
                // caused it.
                ending = _cancelRequested ? ScrollProgress.PhaseKind.Cancelled : ScrollProgress.PhaseKind.Failed;
                Log.Error("scroll", "scrolling capture failed", e);
            }
        }
        finally
        {
            src.Stop();
            timeEndPeriod(1);
        }

        // Runs after the frame source is stopped and outside the try, so a failure here only logs
        // and never turns a finished capture into a failed one.
        try { Target.Finder?.RestoreApps(); }
        catch (Exception e) when (e is not OutOfMemoryException) { Log.Warn("scroll", "restore apps: " + e.Message); }
        var outcome = new Outcome(file, note, failure, _cancelRequested, clock.Elapsed.TotalSeconds, Steps,
            _loop?.Trust.ToString() ?? AppOffsets.Unverified.ToString(),
            _imageHeight, PeakWorkingSet(),
            _framesWritten, _framesDropped);
        Log.Info("scroll", (What == Kind.Video ? "scroll video" : "scrolling capture")
            + " " + (failure is not null ? "failed" : _cancelRequested ? "cancelled" : "done")
            + $" in {outcome.Seconds:0.0} s, {outcome.Steps} steps, app offsets {outcome.Trust}, image {_imageHeight} px tall"
            + (note is not null ? $" ({note})" : "") + (file is not null ? ": " + Path.GetFileName(file) : ""));
        // Copied to locals so the UI callback reads the values as they were when the run ended.
        var done = _options.Done;
        var cancelled = _cancelRequested;
        OnUI(() =>
        {
            // Report lets a final phase through regardless of the throttle, given ShouldReport's
            // rules, so the HUD always sees the ending.
            Report(ending, message: failure);
            // Published before Done so a waiter woken by Done always finds this run's outcome.
            Last = outcome;
            // Only clears the slot when no newer run has taken it, since Start replaces _current
            // before an older run finishes.
            if (_current == this) _current = null;
            if (done is not null)
            {
                done(file, failure ?? note ?? "");
                return;
            }
            if (file is null || cancelled) return;
            if (What == Kind.Video) Task.Run(() => ShowVideo(file, note));
            else Task.Run(() => ShowImage(file, note));
        });
    }

    private static long PeakWorkingSet()
    {
        // PeakWorkingSet64 is in bytes; 0 stands for a value the process could not provide.
        try { using var p = Process.GetCurrentProcess(); return p.PeakWorkingSet64; }
        catch (InvalidOperationException) { return 0; }
    }

    /// <summary>Returns the window to the offset it had before the run, when one was read.</summary>
    private void Restore(double? saved)
    {
        if (saved is null) return;
        Target.Set(saved.Value);
    }

    /// <summary>The scroll target as the loop sees it: a move that leaves the target stuck ends
    /// the run with the stuck problem's message.</summary>
    private sealed class Guarded(ScrollTarget target) : IScrollArea
    {
        public double? Value => target.Value;
        public double? Offset => target.Offset;
        public double? ContentHeight => target.ContentHeight;

        public bool Set(double value)
        {
            var moved = target.Set(value);
            // Throwing here ends the loop mid-step; RunAsync catches SessionError and shows its
            // message unchanged rather than through Describe.
            if (target.Stuck) throw new SessionError(ScrollTargetProblem.CantScroll.Message());
            return moved;
        }
    }

    /// <summary>Plays the video plan's timeline on a thread of its own, timed against the shared
    /// clock: a set whenever the planned position changes, at most 120 steps a second, until the
    /// timeline's duration has passed or the driver is stopped.</summary>
    private sealed class TimelineDriver(IScrollArea target, VideoPlan plan)
    {
        public int Moves { get; private set; }
        public double Seconds { get; private set; }
        private volatile bool _running;
        private Thread? _thread;

        public void Start()
        {
            _running = true;
            _thread = new Thread(() =>
            {
                var t0 = Clock.Elapsed.TotalSeconds;
                var last = -1.0;
                var next = 0.0;                       // seconds along the timeline of the next step
                const double Frame = 1.0 / 120;
                while (_running)
                {
                    var now = Clock.Elapsed.TotalSeconds - t0;
                    var pos = plan.Value(now);
                    // Sets the target only when the planned position changes, so a plan that holds
                    // still sends no redundant moves.
                    if (Math.Abs(pos - last) > 1e-7)
                    {
                        target.Set(pos);
                        Moves++;
                        last = pos;
                    }
                    Seconds = now;
                    // Checked after the set so the final planned position is applied before the
                    // thread exits.
                    if (now > plan.Timeline.Duration) break;
                    // Schedules against elapsed time rather than sleeping a fixed 1/120 s, so a
                    // slow set does not pile up delay: if a step overran, the next one is taken at
                    // once.
                    next = Math.Max(next + Frame, now);
                    var rest = next - (Clock.Elapsed.TotalSeconds - t0);
                    if (rest > 0) Thread.Sleep(TimeSpan.FromSeconds(rest));
                }
            })
            {
                // A background thread cannot keep the process alive if Stop's two-second join
                // times out.
                IsBackground = true,
                Name = "scroll-video-driver",
                Priority = ThreadPriority.AboveNormal,
            };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            _thread?.Join(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>Tells the HUD where the run is, as often as NativeScrollLoop.ShouldReport allows.</summary>
    private void Report(
        ScrollProgress.PhaseKind phase,
        double fraction = 0,
        double elapsed = 0,
        double total = 0,
        string? message = null,
        ScrollProgress.CaptureKind? kind = null
    )
    {
        double now = Clock.Elapsed.TotalSeconds;
        // Every call is throttled through ShouldReport, so callers may report as often as they
        // like.
        if (!NativeScrollLoop.ShouldReport(phase, now, _lastReport)) return;
        _lastReport = now;
        var p = new ScrollProgress(
            _id,
            phase,
            kind ?? (What == Kind.Video ? ScrollProgress.CaptureKind.Video : ScrollProgress.CaptureKind.Screenshot),
            fraction,
            elapsed,
            total,
            message,
            Target.Window,
            Environment.ProcessId,
            0,
            _subject);
        // Built off the UI thread and posted as a finished value, so the HUD never reads session
        // fields.
        OnUI(() => ScrollHud.Shared.Update(p));
    }

    /// <summary>
    /// The screenshot run: the loop steps the window, the pipeline stitches each frame into a
    /// hidden scratch file, and the finished image comes back with the loop's note, or nothing
    /// when the loop reports it stopped or no frame was ever stitched.
    /// </summary>
    private async Task<(ScrollRaster? Image, string? Note)> CaptureImageAsync(FrameSource src)
    {
        // With an explicit output, the scratch file sits beside it so the final write stays on the
        // same volume; otherwise it goes in the capture folder.
        var folder = _options.Output is { } o ? Path.GetDirectoryName(Path.GetFullPath(o)) ?? "." : CaptureService.EnsureFolder();
        Directory.CreateDirectory(folder);
        var scratch = CaptureFiles.TemporaryPath(folder, "rows");
        StitchPipeline? pipeline = null;
        _loop = new ImageCapture<PixelFrame>
        {
            Target = new Guarded(Target), Frames = src, ViewHeight = Target.ViewHeight, Scale = Target.Scale, OffsetsLag = Target.OffsetsLag,
            Stitch = first =>
            {
                pipeline = new StitchPipeline(first, Target.Scale, scratch);
                // Hiding the scratch file is best effort; an IO or access error leaves it visible
                // without failing the run.
                try { CaptureFiles.MarkHidden(scratch); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                return pipeline;
            },
            Cancelled = () => _cancelRequested, Stopped = () => _stopRequested,
            Progress = f => Report(ScrollProgress.PhaseKind.Capturing, fraction: f),
            Log = line => Log.Info("scroll", line),
            Trace = line => Log.Info("scroll", line),
            PreferPixels = true
        };
        try
        {
            var (pipe, stopped, failure) = await _loop.RunAsync().ConfigureAwait(false);
            // The pipeline is created lazily by the first stitched frame, so null means no frame
            // was ever stitched.
            if (stopped || pipeline is null)
            {
                pipeline?.Dispose();
                return (null, null);
            }
            Report(ScrollProgress.PhaseKind.Saving);
            var raster = pipeline.Finish();
            pipeline.Dispose();
            _imageHeight = raster?.Height ?? 0;
            // The loop's failure text is passed on as a note, so a partial image is still saved
            // with the reason attached.
            return (raster is null ? null : new ScrollRaster(raster), failure);
        }
        catch { pipeline?.Dispose(); throw; }
    }

    /// <summary>Writes the stitched image as a PNG: to the requested file, or to a new one in the
    /// capture folder.</summary>
    private string Save(ScrollRaster image, string? note)
    {
        var path = _options.Output ?? ChromeProtocol.NewFile(CaptureService.EnsureFolder(), null, "Scroll", "png");
        return Stitcher.WritePng(image, path, Target.Scale, note);
    }

    /// <summary>
    /// Presents a finished screenshot. One past 25 megapixels is not decoded: its card shows a
    /// thumbnail of its top and the clipboard gets the PNG alone.
    /// </summary>
    private static void ShowImage(string path, string? note)
    {
        try
        {
            var png = File.ReadAllBytes(path);
            var wh = Chrome.ChromeCaptureCards.PngSize(png);
            if (wh is not (int w, int h)) return;
            AnalyticsFeature.Capture(Clap.Core.AnalyticsEvents.ScrollingCapture("app", note is not null));

            // Widened to long so a very tall image cannot overflow int; for example 2000 × 20000
            // is 40 million pixels and takes the thumbnail path.
            if ((long)w * h <= 25_000_000L)
            {
                var (image, _) = ImageCodec.Decode(png);
                OnUI(() => CaptureService.Present(path, png, image, "Scrolling capture", note, null, null));
                return;
            }
            Log.Info("scroll", Path.GetFileName(path) + $": {w} × {h} px, past 25 MP: the card shows its top, the clipboard gets the PNG alone");
            var monitor = Monitors.UnderPointer();
            var (tw, th) = CardThumbnail.CardPixels(monitor.Scale);
            var top = CardThumbnail.FromFile(path, tw, th);
            OnUI(() =>
            {
                // Setting the environment variable to "1" leaves the clipboard untouched.
                if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_CLIPBOARD") != "1")
                    ClipboardService.SetImage(png, default, w, h);
                CaptureService.Flash?.Invoke(null);
                CaptureService.PlayShutter?.Invoke();
                CardStack.Show(new CardItem
                {
                    Image = top,
                    Title = "Scrolling capture", Subtitle = w + " × " + h + " px · " + (note ?? "Saved"), File = path, Note = note
                }, monitor);
            });
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Error("scroll", "couldn't show " + Path.GetFileName(path), e);
        }
    }

    /// <summary>Presents a finished video as a card with its first frame and length; the card's
    /// copy puts the file on the clipboard.</summary>
    private static void ShowVideo(string path, string? note)
    {
        try
        {
            var (first, w, h, seconds) = Chrome.ChromeCaptureCards.FirstFrame(path);
            var length = Chrome.ChromeCaptureCards.Length(seconds);
            var monitor = Monitors.UnderPointer();
            var (tw, th) = CardThumbnail.CardPixels(monitor.Scale);
            var picture = first is null ? null : CardThumbnail.FromImage(first, tw, th);
            OnUI(() =>
            {
                CardStack.Show(new CardItem
                {
                    Image = picture, Title = "Scroll video saved", Subtitle = $"{w} × {h} · {length}", File = path, Badge = length, Note = note,
                    Copy = () => ClipboardService.SetFiles([path])
                }, monitor);
            });
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Error("scroll", "couldn't show " + Path.GetFileName(path), e);
        }
    }

    /// <summary>
    /// The video run: measures how far the window can scroll, then records while a driver thread
    /// plays the planned scroll at the set speed.
    /// </summary>
    private async Task<(string? File, string? Note)> RecordVideoAsync(FrameSource src)
    {
        var scale = Target.Scale;
        var distance = await NativeScrollLoop.MeasureDistanceAsync<PixelFrame>(new Guarded(Target), src, (last, frame) =>
        {
            var layout = new TileLayout(last.Width, scale);
            var o = Registrar.Register(new FrameFeatures(last, layout), new FrameFeatures(frame, layout));
            return o.Outcome == RegistrationOutcome.Matched ? o.Offset : null;
        }, scale, null, Target.OffsetsLag, Target.ViewHeight).ConfigureAwait(false);
        if (_cancelRequested) return (null, null);
        var plan = NativeScrollLoop.VideoPlan.For(distance, Services.Settings.ScrollVideoSpeed.PointsPerSecond());
        Log.Info("scroll", $"scroll video: {distance:0} pt to scroll, {plan.Timeline.Duration:0.00} s at {plan.Timeline.Speed:0} pt/s{(plan.Capped ? " (cut at the limit)" : "")}");
        // The measuring frame source is stopped before the recorder starts capturing the same
        // window region.
        src.Stop();
        var folder = _options.Output is { } output ? Path.GetDirectoryName(Path.GetFullPath(output)) ?? "." : CaptureService.EnsureFolder();
        using var rec = new ScrollVideoRecording(Target.Hwnd, Target.RectInWindow, Services.Settings.VideoQuality, folder, 60);
        rec.Start();
        var driver = new TimelineDriver(Target, plan);
        // Taken just before the driver starts so the progress timeline and the driver's timeline
        // start together.
        var t0 = Clock.Elapsed.TotalSeconds;
        driver.Start();
        try
        {
            while (!_cancelRequested && !_stopRequested && Clock.Elapsed.TotalSeconds - t0 < plan.Timeline.Duration)
            {
                var t = Clock.Elapsed.TotalSeconds - t0;
                Report(ScrollProgress.PhaseKind.Capturing, fraction: t / plan.Timeline.Duration, elapsed: t, total: plan.Timeline.Duration, kind: ScrollProgress.CaptureKind.Video);
                await Task.Delay(100).ConfigureAwait(false);
            }
        }
        finally { driver.Stop(); }
        // A cancel discards the partial recording; a stop keeps it and finishes the file.
        if (_cancelRequested) { rec.Discard(); return (null, null); }
        Report(ScrollProgress.PhaseKind.Saving, kind: ScrollProgress.CaptureKind.Video);
        var path = rec.Finish();
        _framesWritten = rec.FramesWritten; _framesDropped = rec.FramesDropped;
        Log.Info("scroll", $"scroll video: {rec.FramesWritten} frames ({rec.FramesDropped} dropped), driver {driver.Moves} moves in {driver.Seconds:0.00} s");
        // The plan's note reflects whether the user stopped early.
        return (path, plan.Note(_stopRequested));
    }

    private static string Describe(Exception e)
    {
        // A COMException with E_INVALIDARG is shown as a plain message saying the window can't be
        // captured.
        const int E_INVALIDARG = unchecked((int)0x80070057);
        if (e is COMException c && c.HResult == E_INVALIDARG)
            return "That window can’t be captured";
        return e.Message;
    }

    public enum Kind { Screenshot, Video }
}
