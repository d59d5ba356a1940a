using System.Diagnostics;

namespace Clap.Overlay.Drawer;

using Clap.Core;
using Clap.Platform;

/// <summary>One clock for everything that moves. Wall-clock time it is, rather than a frame
/// count, so a slow frame shortens by seeing less of the animation and never stretches it.</summary>
public static class FrameLoop
{
    /// <summary>What stepping and drawing cost, off unless someone asks.</summary>
    public static FrameTiming? Timing { get; set; }

    private static readonly List<Action<double>> Animations = [];
    private static readonly List<DrawnOverlay>   Dirty      = [];
    private static bool   _listening;
    private static double _last;
    private static int    _idle;

    /// <summary>Caps how often the clock ticks; null (the default) lets it tick as often as
    /// the frame clock does.</summary>
    public static double? MaxRate { get; set; }

    /// <summary>Whether there is a thread loop to tick on.</summary>
    public static bool CanTick => SynchronizationContext.Current is not null;

    /// <summary>Adds a step that runs on every frame until removed.</summary>
    public static void Add(Action<double> animation)
    {
        // Adding the same delegate twice is ignored, so a step runs at most once per tick.
        if (!Animations.Contains(animation)) Animations.Add(animation);
        Listen();
    }

    public static void Remove(Action<double> animation) => Animations.Remove(animation);

    public static bool IsAnimating(Action<double> animation) => Animations.Contains(animation);

    /// <summary>Renders a surface at the next tick, once however often it was asked for meanwhile.</summary>
    public static void RequestRender(DrawnOverlay surface)
    {
        if (!Dirty.Contains(surface)) Dirty.Add(surface);
        Listen();
    }

    private static void Listen()
    {
        // With no synchronization context there is no loop to tick on; requests stay queued until
        // one exists.
        if (_listening || !CanTick) return;
        _listening = true;
        // Reset so each new request gets the full idle grace before the clock is dropped.
        _idle = 0;
        FrameClock.Add(Tick);
    }

    private static void Tick(double now)
    {
        // Early ticks are skipped; with a cap of 30, a tick runs once 31.8 ms have passed, the 1.5
        // ms slack absorbing timestamp jitter.
        if (MaxRate is double cap && now - _last < 1 / cap - 0.0015) return;

        long   t0      = Stopwatch.GetTimestamp();
        // _last moves only on ticks that run, so a period spans any ticks skipped by the cap.
        double period  = now - _last; _last = now;

        // Stepping first and drawing after, so a tween that finishes this
        // frame is seen at its end and not at its last 99%.
        foreach (Action<double> step in Animations.ToArray())
        {
            // Steps run over a copy, so one may add or remove steps; a throwing step is logged and
            // the rest still run.
            try { step(now); }
            catch (Exception ex) { Log.Error("drawer", "animation step", ex); }
        }

        // Cleared before rendering, so each surface renders at most once per tick.
        DrawnOverlay[] painted = Dirty.ToArray();
        Dirty.Clear();

        // Renders asked for while rendering wait for the next tick.
        foreach (DrawnOverlay surface in painted)
            if (!surface.IsDisposed) surface.RenderNow(now);

        // A window still animating is rendered again at the next tick.
        foreach (DrawnOverlay surface in painted)
            if (!surface.IsDisposed && surface.AnimatingUntil > now && !Dirty.Contains(surface))
                Dirty.Add(surface);

        // Work time covers both stepping and rendering; with Timing null nothing is recorded.
        Timing?.Add(now, period, Stopwatch.GetElapsedTime(t0).TotalMilliseconds, painted.Length);

        if (Animations.Count == 0 && Dirty.Count == 0)
        {
            // About half a second of idle ticks at 60 Hz before letting go, so short gaps don't
            // resubscribe every time.
            if (++_idle > 30) { FrameClock.Remove(Tick); _listening = false; }
        }
        else _idle = 0;
    }
}

/// <summary>What the clock has paid for: per frame, how long the period was and how long
/// stepping and rendering took.</summary>
public sealed class FrameTiming
{
    public IReadOnlyList<(double AtSeconds, double PeriodSeconds, double WorkMilliseconds, int Surfaces)> Frames => _frames;
    private readonly List<(double AtSeconds, double PeriodSeconds, double WorkMilliseconds, int Surfaces)> _frames = [];

    public void Add(double at, double period, double workMs, int surfaces)
    {
        // Locked together with Summary, so a summary never reads the list mid-add.
        lock (_frames) _frames.Add((at, period, workMs, surfaces));
    }

    /// <summary>Frames measured, the median period, how many were over 1.5x that, and the cost.</summary>
    public (int Count, double MedianPeriodMilliseconds, int Stalls, double MaxWorkMilliseconds, double MeanWorkMilliseconds) Summary()
    {
        lock (_frames)
        {
            // The first period is measured from an old _last, so it is skipped; periods of a
            // second or more are pauses, not frames.
            var periods = _frames.Skip(1).Select(f => f.PeriodSeconds).Where(p => p > 0 && p < 1).OrderBy(p => p).ToList();
            // Upper median: with 4 periods, index 2 of the sorted list.
            double period = periods.Count > 0 ? periods[periods.Count / 2] : 0;
            // A stall is over 1.5 times the median: at 16.7 ms, anything above 25 ms.
            int    slow   = period > 0 ? periods.Count(p => p > period * 1.5) : 0;
            var    work   = _frames.Select(f => f.WorkMilliseconds).ToList();
            return (_frames.Count, period * 1000, slow, work.Count > 0 ? work.Max() : 0, work.Count > 0 ? work.Average() : 0);
        }
    }
}

/// <summary>One stretch of an animated value, from one number to another over a fixed
/// span and curve.</summary>
public readonly record struct Tween(double From, double To, double Start, double Duration, TimingCurve Curve)
{
    /// <summary>A tween holding one value, whose Value is that value at any moment.</summary>
    public static Tween At(double value) => new(value, value, 0, 0, TimingCurve.Linear);

    /// <summary>The value at the given time, clamped to whichever end its span has passed.</summary>
    public double Value(double now)
    {
        // A zero or negative duration goes straight to To.
        if (Duration <= 0 || now >= Start + Duration) return To;
        if (now <= Start) return From;
        return From + (To - From) * Curve.Evaluate((now - Start) / Duration);
    }

    /// <summary>Whether the given time is past the end of this tween, in which case Value
    /// returns the same number from then on.</summary>
    public bool Done(double now) => now >= Start + Duration;

    /// <summary>When this tween ends.</summary>
    public double End => Start + Duration;

    /// <summary>A tween to the given value starting from where this one is at the given
    /// time rather than from where it started, so interrupting a fade never jumps.</summary>
    public Tween Retarget(double now, double to, double duration, TimingCurve curve) =>
        new(From: Value(now), To: to, Start: now, Duration: duration, Curve: curve);
}

/// <summary>A delayed or repeating action, run on the loop of the thread that created it,
/// that can be cancelled so an event scheduled before a change of mind never fires
/// against the wrong state.</summary>
public sealed class PadTimer : IDisposable
{
    private readonly Action _action;
    private readonly SynchronizationContext? _context;
    private readonly Timer? _timer;
    private bool _valid = true;

    public PadTimer(double seconds, Action action, bool repeats = false)
    {
        _action  = action;
        _context = SynchronizationContext.Current;
        // With no loop to post to, no timer is made; it stays valid but only fires through Fire.
        if (_context is null) return;

        TimeSpan period = repeats ? TimeSpan.FromSeconds(seconds) : Timeout.InfiniteTimeSpan;
        // Fires on a pool thread and posts back, so the validity check and the action run on the
        // creating thread.
        _timer = new Timer(_ => _context.Post(_ =>
        {
            if (_valid)
            {
                // Cleared before the action, so a Fire from inside the action does nothing.
                if (!repeats) _valid = false;
                _action();
            }
        }, null), null, TimeSpan.FromSeconds(seconds), period);
    }

    /// <summary>Whether `Fire` and `Invalidate` can still do anything.</summary>
    public bool IsValid => _valid;

    public void Fire()
    {
        if (!_valid) return;
        // Cleared first, so a callback the timer has already posted finds it invalid and is
        // dropped.
        _valid = false;
        _timer?.Dispose();
        _action();
    }

    public void Invalidate()
    {
        // A callback already posted checks _valid when it arrives, so it is dropped too.
        _valid = false;
        _timer?.Dispose();
    }

    public void Dispose() => Invalidate();

    /// <summary>The delayed call made explicit.</summary>
    public static PadTimer After(double seconds, Action action) => new(seconds, action);
}
