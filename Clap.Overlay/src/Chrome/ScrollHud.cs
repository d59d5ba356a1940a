using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Clap.Core;
using Clap.Platform;
using Clap.Platform.Chrome;
using Clap.Overlay.Drawer;

namespace Clap.Overlay.Chrome;

internal static class HandCursor
{
    [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
    private static extern nint LoadCursor(nint instance, nint name);

    [DllImport("user32.dll", EntryPoint = "SetCursor")]
    private static extern nint SetCursorNative(nint cursor);

    private static readonly nint Hand = LoadCursor(0, 32649); // IDC_HAND

    public static void Set() => _ = SetCursorNative(Hand);
}

public sealed class ScrollHud
{
    public static ScrollHud Shared { get; } = new();

    private readonly ScrollHudView _view = new();
    private Action<Action> _post = a => a();
    private IPipeTransport _transport = SecurePipeTransport.Shared;
    private string _prefix = ChromePipes.Prefix(null);
    private HudWindow? _panel;
    private Timer? _hideTimer;
    private Timer? _watchdog;
    private EscapeWatcher? _esc;
    private int _generation;           // to drop a hide that lost the race with a new run
    private string? _gaveUpOn;          // a run we timed out on, whose late outcome may still arrive
    private bool _animating;
    private (double Start, double From, double To, double Rise, double Seconds, int Generation, bool Fading)? _fade;
    private CGRect _target;

    public ScrollProgress? Current { get; private set; }
    public bool IsActive => Current?.IsRunning == true;

    /// <summary>For tests. Whether the panel is showing and where.</summary>
    public (bool Visible, CGRect Frame, string Title, string Percent)? Snapshot =>
        _panel is { } p ? (p.IsVisible, p.Frame, _view.Title, _view.Percent) : null;

    /// <summary>The run's window, in physical pixels, or null when it cannot be
    /// found. Replaceable for tests.</summary>
    public Func<ScrollProgress, CGRect?> WindowFrame { get; set; } = DefaultWindowFrame;

    /// <summary>Handles a command for a run this process hosts, instead of the pipe.</summary>
    public Action<string>? Local { get; set; }

    /// <summary>Hand work back to the UI thread.</summary>
    public void Start(Action<Action> post, IPipeTransport? transport = null,
        string? prefix = null)
    {
        _post = post;
        _transport = transport ?? SecurePipeTransport.Shared;
        _prefix = prefix ?? ChromePipes.Prefix(null);
    }

    /// <summary>Show or update a run from its progress.</summary>
    public void Update(ScrollProgress p)
    {
        if (Current is { } have)
        {
            // Another run's end does not close this one while it is running.
            if (have.Id != p.Id && have.IsRunning && !p.IsRunning) return;
            // A finished run stays finished; after a timeout, only its late
            // outcome is let through.
            if (have.Id == p.Id && !have.IsRunning && (_gaveUpOn != have.Id || p.IsRunning)) return;
        }
        // Cleared so a second late message for the same run is dropped by the check above.
        if (_gaveUpOn == p.Id) _gaveUpOn = null; // it did answer, after all

        // A new id, or no panel yet, restarts the fade-in and resets the buttons in Show.
        bool fresh = Current?.Id != p.Id || _panel is null;
        Current = p;
        _view.Subject = p.Subject;
        // Any pending hide is cancelled, so a run that carries on is not faded away.
        _hideTimer?.Dispose();
        _hideTimer = null;

        _view.SetState(p.Phase switch
        {
            ScrollProgress.PhaseKind.Starting => new HudState.Starting(),
            ScrollProgress.PhaseKind.Capturing => p.Kind == ScrollProgress.CaptureKind.Screenshot
                ? new HudState.Capturing(p.Fraction)
                : new HudState.Recording(p.Fraction, p.Elapsed, p.Total),
            ScrollProgress.PhaseKind.Saving => new HudState.Saving(),
            ScrollProgress.PhaseKind.Done => new HudState.Done(),
            ScrollProgress.PhaseKind.Cancelled => new HudState.Cancelled(),
            _ => new HudState.Failed(p.Message ?? "The capture failed."),
        });
        Show(p, fresh);

        if (p.IsRunning)
        {
            // Fail the run if nothing more arrives; saving is given longer.
            ArmWatchdog(p.Phase == ScrollProgress.PhaseKind.Saving ? 180 : 30);
            WatchEsc(true);
            Animate(true);
        }
        else
        {
            _watchdog?.Dispose();
            _watchdog = null;
            WatchEsc(false);
            // Done hides at once; Cancelled lingers 0.9 s and a failure 3.5 s so its message can
            // be read.
            HideAfter(p.Phase == ScrollProgress.PhaseKind.Done ? 0
                : p.Phase == ScrollProgress.PhaseKind.Cancelled ? 0.9
                : 3.5);
        }
    }

    /// <summary>Stop the run gracefully; ask the extension to, if the capture is
    /// running in the browser.</summary>
    public void Stop()
    {
        // Only once, and only while the run is running.
        if (Current?.IsRunning != true || _view.IsStopping || _view.IsCancelling) return;
        _view.IsStopping = true;
        Redraw();
        Send("stop");
    }

    /// <summary>Abandon the run.</summary>
    public void Cancel()
    {
        // Cancel is still allowed after Stop, so a stop that hangs can be abandoned.
        if (Current?.IsRunning != true || _view.IsCancelling) return;
        _view.IsCancelling = true;
        Redraw();
        Send("cancel");
    }

    private void Send(string command)
    {
        if (Current is not { IsRunning: true } run) return;

        // A run this process hosts is handled in-process.
        if (run.Host == Environment.ProcessId) { Local?.Invoke(command); return; }

        string pipe = ChromeCommandSocket.PipeName(_prefix, run.Browser, run.Host);
        var transport = _transport;
        // Sent on a worker so the UI thread does not wait up to the 3-second send timeout.
        _ = Task.Run(() =>
        {
            if (ChromeCommandSocket.Send(transport, command, pipe, 3) is null)
            {
                Log.Warn("chrome", $"{command}: host {run.Host} didn't answer");
                // No answer: end the run here, so the panel and the Escape
                // watch do not stay behind.
                _post(() => Update(new ScrollProgress(
                    run.Id, ScrollProgress.PhaseKind.Cancelled,
                    ScrollProgress.CaptureKind.Screenshot, 0, 0, 0,
                    null, run.Window, 0, 0)));
            }
        });
    }

    public static CGRect? DefaultWindowFrame(ScrollProgress p)
    {
        if (p.Browser > 0 && ChromeWindows.Find(p.Browser, p.Window) is { } hwnd
            && ChromeWindows.Frame(hwnd) is { } frame)
            return frame;

        // Otherwise the run's window as reported, in DIPs, scaled to pixels on
        // the screen it is on.
        if (p.Window is not { } dip) return null;
        // The run's centre picks the screen; with no screen under it, there is no frame.
        if (Monitors.All().FirstOrDefault(m => DisplayProfile.DipBounds(m).Contains(new CGPoint(dip.MidX, dip.MidY)))
            is not { } screen) return null;
        double scale = screen.Scale;
        return new CGRect(dip.X * scale, dip.Y * scale, dip.Width * scale, dip.Height * scale);
    }

    private void Show(ScrollProgress p, bool fresh)
    {
        // Where the page is, to sit over it, and where the screen is otherwise.
        CGSize points = _view.FittingSize;
        var (area, scale) = Place(p, points);

        var panel = _panel ??= new HudWindow(this, area);
        // A hidden panel is treated like a fresh one, so a reshown run fades in again.
        if (fresh || !panel.IsVisible)
        {
            // A fresh run starts with its buttons ready and fades in.
            _generation++;
            _view.IsStopping = false;
            _view.IsCancelling = false;
            _target = area;
            panel.Opacity = 0;
            // Starts 8 DIPs low; the fade raises it onto the target as it fades in.
            panel.SetFrame(area.OffsetBy(0, 8 * scale));
            panel.Show();
            _fade = (FrameClock.Now, 0, 1, 8, 0.18, _generation, false);
            Animate(true);
        }
        else
        {
            // An update moves the panel, unless a fade is moving it.
            _target = area;
            // During a fade, Tick sets the frame from _target, so only a redraw is needed here.
            if (_fade is null) panel.SetFrame(area); else panel.Render();
        }
    }

    private (CGRect Rect, double Scale) Place(ScrollProgress p, CGSize points)
    {
        CGRect? found;
        try
        {
            // A throwing frame lookup falls back to the screen placement instead of breaking the
            // update.
            found = WindowFrame(p);
        }
        catch (Exception ex)
        {
            Log.Warn("chrome", "panel placement: " + ex.Message);
            found = null;
        }

        if (found is { } window)
        {
            // The window's own rect is in physical pixels.
            double window_scale = Monitors.At((int)window.MidX, (int)window.MidY).Scale;
            var size = new CGSize(Math.Ceiling(points.Width * window_scale), Math.Ceiling(points.Height * window_scale));
            // Centred on the window, 28 DIPs above its bottom edge.
            return (new CGRect(CGMath.Rounded(window.MidX - size.Width / 2), CGMath.Rounded(window.MaxY - 28 * window_scale - size.Height),
                size.Width, size.Height), window_scale);
        }

        // No window: the bottom of the primary screen's work area.
        var screen = Monitors.All().FirstOrDefault(m => m.IsPrimary) ?? Monitors.UnderPointer();
        double scale = screen.Scale;
        var panelSize = new CGSize(Math.Ceiling(points.Width * scale), Math.Ceiling(points.Height * scale));
        var workArea = screen.WorkArea;
        // Centred 40 DIPs above the work area's bottom, clear of the taskbar.
        return (new CGRect(CGMath.Rounded(workArea.MidX - panelSize.Width / 2),
            CGMath.Rounded(workArea.MaxY - 40 * scale - panelSize.Height), panelSize.Width, panelSize.Height), scale);
    }

    private void HideAfter(double seconds)
    {
        // The run this hide belongs to; a run begun before it fires makes it a no-op.
        int generation = _generation;
        _hideTimer?.Dispose();
        _hideTimer = new Timer(_ => _post(() =>
        {
            if (generation != _generation || _panel is null) return; // a new run took over
            // Fades from the current opacity, so a hide during a fade-in does not jump.
            _fade = (FrameClock.Now, _panel.Opacity, 0, 0, 0.22, _generation, true);
            Animate(true);
        }), null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
    }

    /// <summary>If nothing more arrives for the run, fail it rather than leave
    /// the panel saying it is still running.</summary>
    private void ArmWatchdog(double seconds)
    {
        _watchdog?.Dispose();
        _watchdog = new Timer(_ => _post(() =>
        {
            if (Current is not { IsRunning: true } run) return;
            string app = run.Host == Environment.ProcessId ? "The app" : "Chrome";
            Update(new ScrollProgress(run.Id, ScrollProgress.PhaseKind.Failed,
                ScrollProgress.CaptureKind.Screenshot, 0, 0, 0,
                $"{app} stopped responding.", run.Window, run.Host, 0, run.Subject));
            // Set after Update, which would otherwise clear it, so the run's real outcome can
            // still replace this failure.
            _gaveUpOn = run.Id;
        }), null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
    }

    /// <summary>For tests: passes a key to the Escape watcher. Null when none
    /// is watching.</summary>
    public bool? KeyDownForTesting(uint vkCode, uint flags)
    {
        var watcher = _esc;
        return watcher is { IsActive: true } ? watcher.KeyDown(vkCode, flags) : null;
    }

    private void WatchEsc(bool on)
    {
        if (on && _esc is null)
            _esc = new EscapeWatcher(Cancel, _post);
        else if (!on && _esc is not null)
        {
            _esc.Dispose();
            _esc = null;
        }
    }

    private void Animate(bool on)
    {
        // Keeps Tick registered with the frame clock at most once.
        if (on == _animating) return;
        _animating = on;
        if (on) FrameClock.Add(Tick);
        else FrameClock.Remove(Tick);
    }

    private void Tick(double now)
    {
        if (_panel is null) { Animate(false); return; }

        // The running boost is an animation of its own, tied to the same tick.
        if (_view.Running) _view.Tick();

        if (_fade is { } f)
        {
            double t = Math.Clamp((now - f.Start) / f.Seconds, 0, 1);
            // Cubic ease-out: at t = 0.5, e = 0.875, so most of the fade and rise happen early.
            double e = 1 - (1 - t) * (1 - t) * (1 - t); // ease out
            _panel.Opacity = f.From + (f.To - f.From) * e;
            double rise = f.Rise * (1 - e) * _panel.Scale;
            var frame = _target.OffsetBy(0, rise);
            if (frame != _panel.Frame) _panel.SetFrame(frame); else _panel.Render();

            if (t >= 1)
            {
                _fade = null;
                // A hide that lost the race with a new run must not close it.
                if (f.Fading && f.Generation == _generation)
                {
                    _panel.Hide();
                    Animate(false);
                    return;
                }
            }
        }
        else if (_view.Running) _panel.Render();

        // The clock is left once neither a fade nor the running animation needs frames.
        if (_fade is null && !_view.Running) Animate(false);
    }

    private void Redraw()
    {
        if (_panel is null) return;
        // With no run, a placeholder still yields the screen position.
        var place = Place(Current ?? new ScrollProgress("", ScrollProgress.PhaseKind.Starting,
            ScrollProgress.CaptureKind.Screenshot, 0, 0, 0), _view.FittingSize);
        _target = place.Rect;
        // The view's size may change with its state, so the panel is placed again.
        if (_fade is null) _panel.SetFrame(place.Rect); else _panel.Render();
    }

    /// <summary>The panel's window: draws the view and handles its buttons.</summary>
    private sealed class HudWindow(ScrollHud hud, CGRect frame) : OverlayWindow(frame,
        OverlayStyle.NoActivate | OverlayStyle.ExcludeFromCapture, "Clap scrolling capture")
    {
        public double Opacity { get; set; } = 1;

        protected override void Draw(Vortice.Direct2D1.ID2D1DeviceContext dc)
        {
            var dip = SizeInPoints;
            if (Opacity <= 0.001) return;
            // Fully opaque skips the layer, which is needed only for partial opacity.
            if (Opacity >= 0.999) { hud._view.Render(dc, dip); return; }

            using var layer = dc.CreateLayer(null);
            dc.PushLayer(new Vortice.Direct2D1.LayerParameters1
            {
                ContentBounds = new Vortice.Mathematics.Rect(0f, 0f, (float)dip.Width, (float)dip.Height),
                Opacity = (float)Opacity, MaskTransform = System.Numerics.Matrix3x2.Identity,
                MaskAntialiasMode = Vortice.Direct2D1.AntialiasMode.PerPrimitive
            }, layer);
            hud._view.Render(dc, dip);
            dc.PopLayer();
        }

        protected override void OnMouseMove(OverlayMouse m)
        {
            var view = hud._view;
            var over = view.StopRect.Contains(m.Point) ? view.StopRect
                : view.CancelRect.Contains(m.Point) ? view.CancelRect : (CGRect?)null;
            if (over is not null) HandCursor.Set();
            // Redraws only when the hovered button changes, not on every move.
            if (over == view.Hover) return;
            view.Hover = over;
            Render();
        }

        protected override void OnMouseLeave()
        {
            if (hud._view.Hover is null) return;
            hud._view.Hover = null;
            Render();
        }

        protected override void OnMouseDown(OverlayMouse m)
        {
            if (m.Button != 0) return;
            var view = hud._view;
            if (view.StopRect.Contains(m.Point)) hud.Stop();
            else if (view.CancelRect.Contains(m.Point)) hud.Cancel();
        }
    }
}
