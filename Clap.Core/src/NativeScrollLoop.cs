using System.Globalization;

namespace Clap.Core;

/// <summary>
/// The capture loop that takes a full-page picture of a scrolling window: scroll a little, read
/// how far it has gone, take the picture and stitch it onto the same image, until the end of the
/// content or a limit is reached.
/// </summary>
public static class NativeScrollLoop
{
    /// <summary>
    /// Whether the app's own scroll offsets can be trusted.
    /// </summary>
    public enum AppOffsets
    {
        /// <summary>Too early to say — no steps measured yet.</summary>
        Unverified,

        /// <summary>The app's offsets agreed with the pixels.</summary>
        Yes,

        /// <summary>The app's offsets are not used; only the pixels say how far the window went.</summary>
        No,
    }

    /// <summary>
    /// The most the capture stitches, in points.
    /// </summary>
    public const double MaxHeight = 30000;

    /// <summary>
    /// The note a capture ends with when it loses track of the content.
    /// </summary>
    public const string LostTrackNote = "Stopped: couldn’t follow the content";

    public const double DriverRate = 120;

    /// <summary>
    /// How often, in seconds, progress is reported while capturing.
    /// </summary>
    public const double ReportInterval = 0.25;

    /// <summary>
    /// The step sizes the capture cycles through, as fractions of the view height.
    /// </summary>
    public static readonly IReadOnlyList<double> Steps = [0.42, 0.55, 0.33, 0.48];

    /// <summary>
    /// The default timing for scrolling and waiting on the window's repaint.
    /// </summary>
    public static NativeScrollTimings WindowsTimings { get; } = new();

    public sealed class SessionError : Exception
    {
        public SessionError(string message) : base(message) { }
    }

    /// <summary>
    /// The pixel distance between two offsets, or <c>null</c> when either is unknown.
    /// </summary>
    public static int? Pixels(double? before, double? after, double scale)
        => before is double from && after is double to ? (int)CGMath.Rounded((to - from) * scale) : null;

    /// <summary>
    /// The scroll value per point, when the content is taller than the view.
    /// </summary>
    public static double? InitialUnitsPerPoint(double? contentHeight, double viewHeight)
        => contentHeight is double height && height > viewHeight + 1 ? 1 / (height - viewHeight) : null;

    /// <summary>
    /// Averages the scroll value per point with what the last step measured.
    /// </summary>
    public static double? Calibrate(double? unitsPerPoint, double delta, double moved)
    {
        // Moves of a point or less are too small to divide by reliably, so the old figure stands.
        if (moved <= 1) return unitsPerPoint;
        // Example: current 0.001, delta 0.1 over 50 pt gives 0.5 × 0.001 + 0.5 × 0.002 = 0.0015.
        return unitsPerPoint is double current ? 0.5 * current + 0.5 * delta / moved : delta / moved;
    }

    /// <summary>
    /// Decides what a step did from the app's reading and the pixels, and whether the app's
    /// readings are still to be believed.
    /// </summary>
    public static (ScrollStep step, AppOffsets trust, int disagreements, string? log) Judge(
        AppOffsets trust,
        int disagreements,
        int? app,
        int? pixels,
        int stepIndex)
    {
        string? log = null;
        ScrollStep step;
        switch (trust)
        {
            case AppOffsets.Unverified:
                // A zero pixel move cannot confirm or refute the app, so trust stays unverified
                // until a real move is seen.
                if (app is int said && pixels is int seen && seen != 0)
                {
                    // The first real comparison decides trust: within one pixel the app is
                    // believed, otherwise the app is ignored from then on.
                    trust = Math.Abs(said - seen) <= 1 ? AppOffsets.Yes : AppOffsets.No;
                    if (trust == AppOffsets.No)
                        log = $"the app says {said} px, the pixels {seen} px: going by the pixels";
                }
                step = ScrollStep.Decide(trust != AppOffsets.No ? app : null, pixels);
                break;
            case AppOffsets.No:
                step = ScrollStep.Decide(null, pixels);
                break;
            default:
                step = ScrollStep.Decide(app, pixels);
                // Once trusted, one disagreement is logged; a second, or the app reporting no move
                // while pixels moved, drops trust and takes the pixels' figure for this step.
                if (app is int reported && pixels is int measured && measured != 0 && Math.Abs(reported - measured) > 1)
                {
                    disagreements++;
                    log = $"step {stepIndex}: the app says {reported} px, the pixels {measured} px";
                    if (reported == 0 || disagreements >= 2)
                    {
                        trust = AppOffsets.No;
                        step = ScrollStep.Moved(measured);
                    }
                }
                break;
        }
        return (step, trust, disagreements, log);
    }

    /// <summary>
    /// How far through the content the capture is: from the app's offsets when they are
    /// trusted, otherwise the scroll value itself.
    /// </summary>
    public static double Fraction(AppOffsets trust, double? start, double? now, double? contentHeight, double viewHeight, double value)
        => trust != AppOffsets.No && start is double from && now is double to && contentHeight is double height && height > viewHeight
            ? (to - from) / (height - viewHeight)
            : value;

    /// <summary>
    /// A full-page picture of the window's content: scrolls it, reads where it has gone, and
    /// stitches the pictures on, top to bottom.
    /// </summary>
    public sealed class ImageCapture<TFrame> where TFrame : class
    {
        public required IScrollArea Target { get; init; }

        public required IScrollFrames<TFrame> Frames { get; init; }
        public required Func<TFrame, IScrollStitch<TFrame>> Stitch { get; init; }

        /// <summary>
        /// The window's view height, in points.
        /// </summary>
        public required double ViewHeight { get; init; }

        /// <summary>
        /// Points to device pixels.
        /// </summary>
        public required double Scale { get; init; }

        public Func<bool> Cancelled { get; init; } = () => false;

        /// <summary>
        /// Whether the capture has been asked to stop where it is and keep what it has.
        /// </summary>
        public Func<bool> Stopped { get; init; } = () => false;
        public Action<double>? Progress { get; init; }
        public Action<string>? Log { get; init; }

        /// <summary>
        /// Every scroll, the window's readings and the pixels behind them.
        /// </summary>
        public Action<string>? Trace { get; init; }

        /// <summary>
        /// When a moved step and the pixels agree within a pixel, the pixels' figure is taken.
        /// </summary>
        public bool PreferPixels { get; init; }

        /// <summary>
        /// The app's offsets and content height are not read at all.
        /// </summary>
        public bool NoAppOffsets { get; init; }

        /// <summary>
        /// The app's offsets trail the scroll, so they are not used to measure steps.
        /// </summary>
        public bool OffsetsLag { get; init; }
        public Func<double, Task> Delay { get; init; } = s => Task.Delay(TimeSpan.FromSeconds(s));

        /// <summary>
        /// Publishes the counters to the properties before returning, so callers see them on every
        /// exit, including cancel.
        /// </summary>
        private (IScrollStitch<TFrame>? picture, bool cancelled, string? note) ReportStop(
            IScrollStitch<TFrame>? pictures,
            bool cancelled,
            string? note,
            ref int stepIndex,
            ref AppOffsets trust,
            ref double? unitsPerPoint)
        {
            StepsTaken = stepIndex;
            Trust = trust;
            UnitsPerPoint = unitsPerPoint;
            return (pictures, cancelled, note);
        }

        public NativeScrollTimings Timings { get; init; } = NativeScrollLoop.WindowsTimings;
        public int StepsTaken { get; private set; }
        public AppOffsets Trust { get; private set; }
        public double? UnitsPerPoint { get; private set; }

        public async Task<(IScrollStitch<TFrame>? picture, bool cancelled, string? note)> RunAsync()
        {
            var t = Timings;
            var views = ViewHeight;

            // The first frame belongs to the top of the content: the stitch starts from it.
            TFrame first;
            var firstFrame = await NativeScrollLoop.ScrollToAsync(Target, Frames, 0, t).ConfigureAwait(false);
            if (firstFrame is null) throw new SessionError("Couldn’t see the window");
            first = firstFrame;
            var pictures = Stitch(first);

            // Both trackers come from the app: its offset for the steps, its content height for
            // the progress bar.
            double? start = NoAppOffsets || OffsetsLag ? null : Target.Offset;
            var start2 = start;
            double? startHeight = NoAppOffsets ? null : Target.ContentHeight;
            double? unitsPerPoint = NativeScrollLoop.InitialUnitsPerPoint(startHeight, views);
            var inView = 0.0;
            var stepIndex = 0;
            var unmoved = 0;
            string? note = null;
            // Without a starting offset the app is never consulted, so trust starts at No.
            var trust = start is null ? AppOffsets.No : AppOffsets.Unverified;

            var disagreements = 0;
            for (;;)
            {
                if (Cancelled()) return ReportStop(pictures, cancelled: true, note, ref stepIndex, ref trust, ref unitsPerPoint);
                if (Stopped())
                {
                    note = "Stopped early";
                    break;
                }
                // The position is a 0…1 value; 0.9999 rather than 1 absorbs rounding in the
                // clamped sum of guesses.
                if (inView >= 0.9999) break;

                var amount = views * Steps[stepIndex % Steps.Count];
                // With no calibration yet the step is a fixed 0.02 of the range, and no expected
                // pixel count is passed to the stitch, so the pixels alone must find the overlap.
                var guess = unitsPerPoint is double perPoint ? amount * perPoint : 0.02;
                // Example: a 600 pt view at step 0 moves 600 × 0.42 = 252 pt, which at scale 2
                // expects 504 px.
                var expectedPixels = unitsPerPoint is double u ? (int)(amount * Scale) : (int?)null;

                // One step; if the window scrolled, the picture behind it is kept, otherwise
                // scrolling more adds nothing.
                ScrollStep step;

                // The motion count is read before setting the position so a repaint that lands
                // during the set is not missed.
                var motion = Frames.MotionCount;
                // The position is clamped to 1, so near the end a step may move less than planned;
                // a step that then does not move counts toward the stop below.
                inView = Math.Min(1, inView + guess);
                Target.Set(inView);
                _ = await Frames.WaitForMotionAsync(motion, t.MotionTimeout).ConfigureAwait(false);
                var frame = await Frames.SettledFrameAsync(t.StepQuiet, t.StepTimeout).ConfigureAwait(false);
                if (frame is null) throw new SessionError("Lost the window’s picture");
                var after = Target.Offset;
                step = ScrollStep.Unknown;
                int? reading = null;
                int? pixels = null;
                // A step that is not yet painted is looked at again after a repaint wait, up to
                // Looks times; a failed re-read keeps the last frame.
                for (var look = 0; look < t.Looks; look++)
                {
                    if (look > 0)
                    {
                        await Delay(t.RepaintWait).ConfigureAwait(false);
                        var again = await Frames.SettledFrameAsync(t.RepaintQuiet, t.RepaintTimeout).ConfigureAwait(false);
                        if (again is null) break;
                        frame = again;
                        after = Target.Offset;
                    }

                    // The app's readings are only believed while they are trusted.
                    int? delta = trust == AppOffsets.No
                        ? null
                        : NativeScrollLoop.Pixels(start, after, Scale);
                    // The stitch is hinted with the app's distance when trusted, otherwise with
                    // the expected pixels; a negative result means no match and becomes null.
                    var read = pictures.Register(frame, delta ?? expectedPixels);
                    if (read < 0) read = null;
                    reading = delta;
                    pixels = read;
                    (step, trust, disagreements, var log) = NativeScrollLoop.Judge(trust, disagreements, delta, read, stepIndex);
                    // Only a moved step within a pixel of the measured figure is replaced, so the
                    // stitch seam follows the pixels without overriding a real disagreement.
                    if (PreferPixels && step.Kind == ScrollStep.StepKind.Moved
                        && pixels is int behind and > 0 && Math.Abs(behind - step.Pixels) <= 1)
                        step = ScrollStep.Moved(behind);
                    if (log is not null) Log?.Invoke(log);
                    if (step.Kind != ScrollStep.StepKind.NotPainted || Cancelled()) break;
                }

                Trace?.Invoke(string.Create(CultureInfo.InvariantCulture,
                    $"step {stepIndex}: bar {inView:0.000000}, app {reading?.ToString(CultureInfo.InvariantCulture) ?? "–"} px, pixels {pixels?.ToString(CultureInfo.InvariantCulture) ?? "–"} px: {step}"));
                switch (step.Kind)
                {
                    // A step with no positive move is not added and counts as unmoved, keeping
                    // stepIndex and the calibration unchanged.
                    case ScrollStep.StepKind.Moved or ScrollStep.StepKind.NotPainted:
                        if (step.Pixels <= 0)
                        {
                            unmoved++;
                            break;
                        }
                        pictures.Add(step.Pixels);
                        // The app's offset becomes the new base only after a step is kept, so the
                        // next delta spans exactly one stitched step.
                        start = after;
                        unmoved = 0;
                        stepIndex++;
                        // Calibration divides the scroll value used by the points actually moved,
                        // e.g. 0.1 over 250 pt gives 0.0004 per point, averaged with the previous
                        // figure.
                        unitsPerPoint = NativeScrollLoop.Calibrate(unitsPerPoint, guess, step.Pixels / Scale);
                        break;
                    case ScrollStep.StepKind.Still:
                        unmoved++;
                        break;
                    default:
                        note = LostTrackNote;
                        Log?.Invoke($"step {stepIndex}: no offset from the app and no match in the pixels");
                        break;
                }

                StepsTaken = stepIndex;
                Trust = trust;
                UnitsPerPoint = unitsPerPoint;
                // Two unmoved steps in a row end the capture; at the bottom one is enough, since
                // further sets cannot move it.
                if (note is not null || unmoved >= 2) break;
                if (unmoved >= 1 && inView >= 0.9999) break;
                // The limit is checked in points, so at scale 2 the image may hold up to 60,000
                // device pixels.
                if (pictures.Height / Scale >= NativeScrollLoop.MaxHeight)
                {
                    note = "Cut at the 30,000 px limit";
                    break;
                }
                // start2 is the offset at the top and start the last kept offset, so progress is
                // the distance covered over the scrollable range.
                Progress?.Invoke(NativeScrollLoop.Fraction(trust, start2, start, startHeight, views, inView));
            }

            return ReportStop(pictures, false, note, ref stepIndex, ref trust, ref unitsPerPoint);
        }
    }

    /// <summary>
    /// Sets the scroll position and waits for the window to move and its picture to settle.
    /// </summary>
    public static async Task<TFrame?> ScrollToAsync<TFrame>(
        IScrollArea target,
        IScrollFrames<TFrame> frames,
        double value,
        NativeScrollTimings? timings = null) where TFrame : class
    {
        var t = timings ?? WindowsTimings;
        var motion = frames.MotionCount;
        target.Set(value);
        _ = await frames.WaitForMotionAsync(motion, t.MotionTimeout).ConfigureAwait(false);
        return await frames.SettledFrameAsync(t.ScrollToQuiet, t.ScrollToTimeout).ConfigureAwait(false);
    }

    /// <summary>
    /// How far the content scrolls from top to bottom, in points: from the app's content
    /// height or offset when available, otherwise estimated from the pixels of a short scroll.
    /// Leaves the window at the top.
    /// </summary>
    public static async Task<double> MeasureDistanceAsync<TFrame>(
        IScrollArea target,
        IScrollFrames<TFrame> frames,
        Func<TFrame, TFrame, int?> register,
        double scale,
        NativeScrollTimings? timings = null,
        bool offsetsLag = false,
        double viewHeight = 0) where TFrame : class
    {
        await NativeScrollLoop.ScrollToAsync(target, frames, 0, timings).ConfigureAwait(false);
        double distance;
        if (offsetsLag && target.ContentHeight is double before)
        {
            // The offsets trail the scroll, so the view's height is taken off the content
            // height read at the bottom.
            await NativeScrollLoop.ScrollToAsync(target, frames, 1, timings).ConfigureAwait(false);
            // If the height can't be read at the bottom, the top reading is used; the result never
            // goes below zero.
            distance = Math.Max(0, (target.ContentHeight ?? before) - viewHeight);
        }
        else if (!offsetsLag && target.Offset is double top0)
        {
            await NativeScrollLoop.ScrollToAsync(target, frames, 1, timings).ConfigureAwait(false);
            distance = Math.Max(0, (target.Offset ?? top0) - top0);
        }
        else
        {
            var a = await NativeScrollLoop.ScrollToAsync(target, frames, 0, timings).ConfigureAwait(false)
                ?? throw new NativeScrollLoop.SessionError("Couldn’t see the window");
            var b = await NativeScrollLoop.ScrollToAsync(target, frames, 0.1, timings).ConfigureAwait(false)
                ?? throw new NativeScrollLoop.SessionError("Couldn’t see the window");
            var rows = register(a, b);
            if (rows is not { } d || d <= 0) throw new NativeScrollLoop.SessionError("Couldn’t tell how far this scrolls");
            // The rows moved by a scroll to 0.1 are taken as a tenth of the range: e.g. 300 px at
            // scale 2 gives 150 × 10 = 1500 pt.
            distance = d / scale * 10;
        }

        // Every branch returns to the top so the capture that follows starts from the first frame.
        await NativeScrollLoop.ScrollToAsync(target, frames, 0, timings).ConfigureAwait(false);
        return distance;
    }

    /// <summary>
    /// The scroll plan for a video recording: the timeline over the distance, capped at
    /// <see cref="MaxHeight"/>.
    /// </summary>
    public readonly record struct VideoPlan(ScrollTimeline Timeline, double FullDistance, bool Capped)
    {
        public static VideoPlan For(double distance, double speed)
            => new(new ScrollTimeline(speed, Math.Min(distance, MaxHeight), 0.6, 1.0, 0.4), distance, distance > MaxHeight);

        /// <summary>
        /// Positions are divided by the full distance, so a capped plan ends short of the bottom;
        /// zero distance stays at 0.
        /// </summary>
        public double Value(double t) => FullDistance > 0 ? Timeline.Position(t) / FullDistance : 0;

        public string? Note(bool stopped) => stopped ? "Stopped early" : Capped ? "Cut at the 30,000 px limit" : null;
    }

    /// <summary>
    /// Whether progress should be reported now: always outside capturing, and at most every
    /// <see cref="ReportInterval"/> seconds while capturing.
    /// </summary>
    public static bool ShouldReport(ScrollProgress.PhaseKind phase, double now, double lastReport)
        => phase != ScrollProgress.PhaseKind.Capturing || now - lastReport >= ReportInterval;
}
