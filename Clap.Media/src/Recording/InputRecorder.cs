/* RECORDER ----------------------------------------------- SESSION CLOCK
 * Turns raw input into the pointer track: one timed sample every
 * PointerInterval, plus every event the source delivers, pinned at
 * its own T. A sample is written even when the position is unchanged,
 * because it carries the new timestamp.
 *
 * The recorder holds the timing and the cursor atlas: each pointer
 * sample names the id of the cursor it was shown under. In window
 * mode the window's frame is sampled too, and a row is added only
 * when it changed.
 *
 * Thread safety: all access to _log/_lastShape/_lastFrame/_running
 * happens under the _gate lock, so ticks and input events are fully
 * serialized.
 */

using Clap.Core;

namespace Clap.Media.Recording;

/// <summary>
/// Samples the pointer, the cursor shape and (optionally) a window's
/// frame on a fixed cadence, and records input events at their own
/// timestamps into an InputLog.
/// </summary>
public sealed class InputRecorder
{
    public const double PointerInterval = 1.0 / 60;
    public const double ShapeInterval = 0.1;
    public const double FrameInterval = 0.1;

    private readonly IInputSource _source;
    private readonly nint? _window;
    private PreciseTicker? _timer;
    private bool _running;
    private int _cursorId;
    private bool _shapeTold;

    /// <summary>(cursor id, T, shape) whenever the cursor id changes,
    /// and for the first reading. Called while the recorder's lock is
    /// held.</summary>
    public Action<int, double, CursorShape>? OnShape { get; set; }

    /// <summary>The window frame every time it changed - the FIRST
    /// one too. Called while the recorder's lock is held.</summary>
    public Action<CGRect>? OnWindowFrame { get; set; }

    /// <summary>A copy of the log recorded so far.</summary>
    public InputLog Log
    {
        get
        {
            lock (_gate)
                return _log.Copy();
        }
    }

    private readonly Lock _gate = new();
    private InputLog _log = new();
    private double _lastShape = double.NegativeInfinity;
    private double _lastFrame = double.NegativeInfinity;

    public CursorAtlas Atlas { get; } = new();

    /// <summary>source: what feeds the events. Not disposed - the
    /// caller owns it.</summary>
    public InputRecorder(IInputSource source, nint? window = null)
    {
        _source = source;
        _window = window;
    }

    /// <summary>Begins sampling. `timed` false leaves time to the
    /// caller, who drives it through Tick() instead of a timer.
    /// A second Start while running is ignored.</summary>
    public void Start(bool timed = true)
    {
        lock (_gate)
        {
            if (_running)
                return;
            _running = true;
        }
        // Handle is wired before sample 0 is taken; any event arriving in between is logged, since
        // _running is already true.
        _source.Start(Handle);
        // Untimed callers also get this first sample, so the log always opens with a position at
        // Start's clock reading.
        Tick();    // sample 0 before anything else lands
        if (timed)
            _timer = new PreciseTicker(PointerInterval, Tick, "input-recorder");
    }

    /// <summary>Ends the session: stop the timer first so a sample
    /// cannot interleave with the close, take one final sample, stop
    /// the source, then return a copy of the log with the atlas's
    /// cursors.</summary>
    public InputLog Stop()
    {
        // Dispose joins the ticker thread (up to two seconds), so no timed tick can run TickLocked
        // while the final sample and the close below execute.
        _timer?.Dispose();
        _timer = null;
        lock (_gate)
        {
            // The closing sample is taken only if the session actually started; a Stop without
            // Start adds no row.
            if (_running)
                TickLocked();
            _running = false;
        }
        // The source is stopped outside the lock, so a callback already inside Handle can finish;
        // once _running is false it returns without logging.
        _source.Stop();
        lock (_gate)
        {
            InputLog copy = _log.Copy();
            copy.Cursors = [.. Atlas.Cursors];
            return copy;
        }
    }

    /// <summary>The timer calls this at PointerInterval; an untimed
    /// caller calls it directly. Takes the lock first.</summary>
    public void Tick()
    {
        lock (_gate)
            TickLocked();
    }

    /// <summary>Precondition: _gate held. A stopped recorder samples
    /// nothing.</summary>
    private void TickLocked()
    {
        if (!_running)
            return;
        double t = _source.Now;
        SampleShape(t);
        SampleWindow(t);
        _log.AddMove(t, _source.PointerLocation, _cursorId);
    }

    /// <summary>Records one input event exactly at its own timestamp,
    /// independent of the pointer cadence. A press is also a location
    /// event: shape and window are read first, forced, at the press's
    /// T, so the cursor a click happened under is in the atlas before
    /// the press names it. Lock first - the source's callback thread
    /// must not interleave half-updated state.</summary>
    private void Handle(InputEvent e)
    {
        lock (_gate)
        {
            if (!_running)
                return;
            switch (e)
            {
                case InputEvent.Down d:
                    // Forcing both samples at the press's T puts the cursor id and window frame
                    // current at that instant ahead of the move and press rows.
                    SampleShape(d.T, true);
                    SampleWindow(d.T, true);
                    // A move row is written at the press point first, so the track reaches the
                    // click position at exactly the click's time.
                    _log.AddMove(d.T, d.Point, _cursorId);
                    _log.AddPress(d.T, d.Point, d.Button);
                    break;
                case InputEvent.Up u:
                    _log.Release(u.T, u.Button);
                    break;
                case InputEvent.Key k:
                    _log.Keys.Add(k.T);
                    break;
            }
        }
    }

    /// <summary>Asks the source for the current cursor about every
    /// 0.1 s (or at once when forced). Identity is the atlas's job.
    /// The FIRST reading always counts as a change.</summary>
    private void SampleShape(double t, bool force = false)
    {
        // The 0.099999 threshold lets a reading roughly 0.1 s after the last one count even with
        // floating-point drift; six 1/60 s ticks sum to just under 0.1.
        if (!force && !(t - _lastShape >= 0.099999))
            return;
        // The time is recorded even when no cursor is found, so a missing picture is retried on
        // the next 0.1 s boundary rather than every tick.
        _lastShape = t;    // cadence follows the clock, picture or not
        CursorShape? found = _source.CurrentCursor();
        if (found == null)
            return;
        int id = Atlas.Id(found);
        // The first successful reading always reports, even when its id is 0 and so matches the
        // initial _cursorId.
        if (id != _cursorId || !_shapeTold)
            OnShape?.Invoke(id, t, found);
        _shapeTold = true;
        _cursorId = id;
    }

    /// <summary>Window mode only: reads the window's frame about every
    /// 0.1 s (or at once when forced) and adds a row when it
    /// changed.</summary>
    private void SampleWindow(double t, bool force = false)
    {
        if (_window is not { } h)
            return;
        if (!force && !(t - _lastFrame >= 0.099999))
            return;
        _lastFrame = t;
        if (_source.FrameOfWindow(h) is not { } frame)
            return;
        List<PointerTrack.WindowFrame> frames = _log.WindowFrames;
        // Only a change is stored; a frame equal to the last row is skipped, and the callback does
        // not fire.
        if (frames.Count > 0 && frames[^1].Frame == frame)
            return;
        // T is clamped to the previous row's T so the frame list stays non-decreasing in time,
        // even if a press's T is earlier than the last tick.
        frames.Add(new(Math.Max(t, frames.Count > 0 ? frames[^1].T : t), frame));
        OnWindowFrame?.Invoke(frame);
    }
}

/// <summary>
/// Calls a tick on a dedicated background thread at a fixed period.
/// Deadlines are measured from the start, not from the last wake, so
/// errors do not accumulate. When more than one period behind, it
/// resyncs instead of bursting through every missed tick.
/// </summary>
internal sealed class PreciseTicker : IDisposable
{
    private readonly Thread _thread;
    private readonly double _interval;
    private readonly Action _tick;
    private readonly ManualResetEventSlim _stop = new();

    public PreciseTicker(double interval, Action tick, string name)
    {
        _interval = interval;
        _tick = tick;
        _thread = new Thread(Run) { IsBackground = true, Name = name, Priority = ThreadPriority.AboveNormal };
        _thread.Start();
    }

    /// <summary>
    /// Waits on a high-resolution timer when one is available, else on
    /// the stop event, until each deadline, then runs the tick.
    /// </summary>
    private void Run()
    {
        using HighResolutionTimer? timer = HighResolutionTimer.Create();
        // Deadlines are next + n * interval; with a 1/60 s interval, tick 60 targets exactly one
        // second after next, however late earlier waits woke.
        double next = HostClock.Seconds;
        long tickCount = 0;
        while (!_stop.IsSet)
        {
            tickCount++;
            double remaining = next + tickCount * _interval - HostClock.Seconds;
            // Resync if we've fallen far behind (e.g. the process was
            // suspended) rather than bursting catch-up ticks.
            if (remaining < -_interval)
            {
                next = HostClock.Seconds;
                tickCount = 0;
                continue;
            }
            if (remaining > 0)
            {
                if (timer is not null) timer.Wait(remaining, _stop.WaitHandle);
                else _stop.Wait(TimeSpan.FromSeconds(remaining));
            }
            // Checked after the wait so a Dispose during the wait never runs one more tick.
            if (_stop.IsSet) return;
            try { _tick(); }
            catch (Exception ex) { Clap.Platform.Log.Error("recorder", "input sampling failed", ex); }
        }
    }

    public void Dispose()
    {
        _stop.Set();
        // Joining from the ticker's own thread would deadlock, so a Dispose from inside a tick
        // only signals.
        if (Thread.CurrentThread != _thread)
            _thread.Join(TimeSpan.FromSeconds(2));
        _stop.Dispose();
    }
}
