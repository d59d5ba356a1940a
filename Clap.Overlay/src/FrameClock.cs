using System.Runtime.InteropServices;
using Clap.Platform;

namespace Clap.Overlay;

/// <summary>Ticks its listeners once per composition pass.
/// A dedicated thread rather than anything on the UI thread, so a slow UI message can't make the animation
/// stall: the thread waits for the compositor and posts the tick, and the UI thread only ever does the work.</summary>
public static class FrameClock
{
    static readonly List<Action<double>> Listeners = new();
    static readonly AutoResetEvent Wake = new(false);
    static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    static SynchronizationContext? _ui;
    static Thread? _thread;
    static int _pending;    // at most one tick either sitting on the UI thread's queue or about to be posted

    [DllImport("dwmapi.dll")]
    static extern int DwmFlush();

    /// <summary>Seconds since the clock started. Every tick's argument is measured on it.
    /// A shared timeline so animations that began on different frames agree on "now".</summary>
    public static double Now => Clock.Elapsed.TotalSeconds;

    // Called on the UI thread.
    public static void Add(Action<double> tick)
    {
        // The context is captured on the first Add and reused for every later tick.
        _ui ??= SynchronizationContext.Current ?? throw new InvalidOperationException("FrameClock needs the UI thread's context");
        lock (Listeners)
            if (!Listeners.Contains(tick)) Listeners.Add(tick);
        if (_thread == null)
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "frame-clock", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
        }
        // If the thread is already running, the event stays set. Its next wait returns at once and
        // the loop rechecks the count.
        Wake.Set();     // a thread that was sleeping with nobody to tick starts again
    }

    public static void Remove(Action<double> tick) { lock (Listeners) Listeners.Remove(tick); }

    static void Run()
    {
        while (true)
        {
            int count;
            lock (Listeners) count = Listeners.Count;
            if (count == 0) { Wake.WaitOne(); continue; }   // nothing animating: no point even flushing

            // DwmFlush waits for the next composition pass; if it fails, fall back to a short sleep.
            if (DwmFlush() != 0) Thread.Sleep(8);

            // Post at most one tick at a time, so a stalled UI thread can't queue up a backlog of stale frames.
            if (Interlocked.Exchange(ref _pending, 1) == 1) continue;
            _ui!.Post(_ =>
            {
                // This is cleared before the listeners run, so the next frame can be posted while
                // this one works.
                Interlocked.Exchange(ref _pending, 0);
                Action<double>[] snapshot; lock (Listeners) snapshot = Listeners.ToArray();
                // One timestamp serves the whole pass, so every listener in a tick sees the same
                // time.
                var now = Now;
                // A listener that throws is logged, and the rest of the snapshot still ticks.
                foreach (var tick in snapshot) try { tick(now); } catch (Exception ex) { Log.Error("overlay", "frame tick", ex); }
            }, null);
        }
    }
}
