using Clap.Core;

namespace Clap.Overlay.Cards;

/// <summary>
/// A layered window that animates its own position and opacity on the shared
/// frame clock. Animation is internal, so the external interface stays the
/// same: Show, Close, Resize, PlaceAt.
/// </summary>
public abstract class AnimatedOverlay : OverlayWindow
{
    /// <summary>
    /// One delegate instance is kept so the same reference is passed to FrameClock.Add and Remove.
    /// </summary>
    readonly Action<double> _tick;
    bool _ticking;
    /// <summary>
    /// NaN means no tick is drawing; Now then falls back to the live clock.
    /// </summary>
    double _drawTime = double.NaN;

    public AnimatedValue X { get; }
    public AnimatedValue Y { get; }
    public AnimatedValue Alpha { get; } = new(1);

    /// <summary>The window's pixel size, kept here so the clock can re-apply the frame.</summary>
    public int PixelWidth { get; private set; }
    public int PixelHeight { get; private set; }
    public bool IsClosed { get; private set; }
    public double LayoutScale { get; private set; }

    protected AnimatedOverlay(CGPoint topLeft, CGSize points, double scale, OverlayStyle style, string title)
        : base(new CGRect(Math.Round(topLeft.X), Math.Round(topLeft.Y), Math.Ceiling(points.Width * scale), Math.Ceiling(points.Height * scale)), style, title)
    {
        // Rounding and ceiling in the base call and here give the same pixel frame, so the first
        // ApplyFrame finds nothing changed.
        _tick = Tick;
        X = new(topLeft.X);
        Y = new(topLeft.Y);
        LayoutScale = scale;
        PixelWidth = (int)Math.Ceiling(points.Width * scale);
        PixelHeight = (int)Math.Ceiling(points.Height * scale);
    }

    /// <summary>The frame instant readers ask in — the tick's own, while a tick is
    /// drawing, so clock reads within one frame always agree.</summary>
    protected double Now => double.IsNaN(_drawTime) ? FrameClock.Now : _drawTime;

    /// <summary>
    /// Re-lays out at a new point size. Does not snap the frame position: the
    /// X and Y animations keep moving the window.
    /// </summary>
    public void Resize(CGSize points, double scale)
    {
        LayoutScale = scale;
        PixelWidth = (int)Math.Ceiling(points.Width * scale);
        PixelHeight = (int)Math.Ceiling(points.Height * scale);
        // Forced, because the size changed even if the animated position did not.
        ApplyFrame(FrameClock.Now, force: true);
    }

    /// <summary>Starts the shared frame clock until this overlay is idle.</summary>
    public void Animate()
    {
        // Guards against registering the same tick twice and against restarting a closed window.
        if (_ticking || IsClosed) return;
        _ticking = true;
        FrameClock.Add(_tick);
    }

    readonly List<(double At, Action Then)> _scheduled = new();

    /// <summary>
    /// Runs <paramref name="action"/> once the clock first reaches now +
    /// <paramref name="seconds"/>. Cancelled along with the rest when the
    /// overlay closes.
    /// </summary>
    public void Schedule(double seconds, Action action)
    {
        // The due time uses the live clock, not the tick's instant, even when called from inside a
        // tick.
        _scheduled.Add((FrameClock.Now + seconds, action));
        Animate();
    }

    public void CancelScheduled() => _scheduled.Clear();

    public void PlaceAt(CGPoint topLeft)
    {
        X.Set(topLeft.X);
        Y.Set(topLeft.Y);
        ApplyFrame(FrameClock.Now, force: true);
    }

    public virtual bool IsAnimating(double now) => X.IsAnimating(now) || Y.IsAnimating(now) || Alpha.IsAnimating(now);

    /// <summary>
    /// Re-presents at the window's current frame without touching it — for a
    /// panel whose content just changed. A no-op while the clock is still
    /// stepping animations (the next frame draws those) or once closed.
    /// </summary>
    public void Redraw()
    {
        if (IsClosed) return;
        if (_ticking) return;
        Render();
    }

    /// <summary>
    /// Shows the window above every other window, so a panel appears on top of
    /// whatever is already open rather than behind it, without activating it.
    /// </summary>
    public void ShowFront()
    {
        if (IsClosed) return;
        ApplyFrame(FrameClock.Now, force: true);
        Show();
        Raise();
    }

    /// <summary>
    /// Moves the window to the top of the topmost band without moving,
    /// resizing or activating it.
    /// </summary>
    public void Raise()
    {
        if (IsClosed) return;
        Windows.Win32.PInvoke.SetWindowPos(
            Handle, new(-1) /*HWND_TOPMOST*/, 0, 0, 0, 0,
            Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS.SWP_NOMOVE
            | Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS.SWP_NOSIZE
            | Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE);
    }

    void ApplyFrame(double now, bool force = false)
    {
        double px = Math.Round(X.Value(now)), py = Math.Round(Y.Value(now));
        // Unchanged geometry only needs a repaint; SetFrame is left to real moves and resizes.
        if (!force && px == Frame.X && py == Frame.Y && PixelWidth == (int)Frame.Width && PixelHeight == (int)Frame.Height)
        {
            Render();
            return;
        }
        SetFrame(new CGRect(px, py, PixelWidth, PixelHeight));
    }

    void Tick(double now)
    {
        // A window closed between frames unregisters itself on its next tick.
        if (IsClosed) { StopTicking(); return; }

        // One frame: readers ask for "now" and get the tick's instant, so their
        // animations agree with each other and with the frame's geometry.
        _drawTime = now;
        try
        {
            // Step runs before ApplyFrame so model changes are in the frame drawn this tick.
            Step(now);
            ApplyFrame(now);
        }
        finally { _drawTime = double.NaN; }

        if (_scheduled.Count > 0)
        {
            // Due actions are copied and removed first, so an action may schedule or cancel others
            // without changing the list being walked.
            var due = _scheduled.Where(s => s.At <= now).ToList();
            foreach (var s in due) _scheduled.Remove(s);
            foreach (var (_, action) in due)
            {
                // One failing action is logged and the others still run.
                try { action(); }
                catch (Exception e) { Platform.Log.Error("overlay", GetType().Name + " completion", e); }
            }
        }
        // Ticking stops only when nothing is moving and nothing is pending; Schedule and Animate
        // restart it.
        if (!IsClosed && !IsAnimating(now) && _scheduled.Count == 0) StopTicking();
    }

    void StopTicking()
    {
        if (!_ticking) return;
        _ticking = false;
        FrameClock.Remove(_tick);
    }

    /// <summary>Per-frame model update performed before layout/render.</summary>
    protected virtual void Step(double now)
    {
    }

    public void Close()
    {
        if (IsClosed) return;
        // Set first, so anything triggered while closing sees the window closed and returns early.
        IsClosed = true;
        StopTicking();
        _scheduled.Clear();
        OnClosing();
        Hide();
        Dispose();
    }

    protected virtual void OnClosing() { }
}
