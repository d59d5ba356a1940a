namespace Clap.App.Frame;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Clap.Core;
using Clap.Media;
using Clap.Overlay;
using Clap.Platform;
using Microsoft.UI.Dispatching;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;

/// <summary>
/// The eyedropper. One per trip out. It freezes the picture first, and a trip
/// that is abandoned comes back with nothing.
///
/// The colour you end up with is a pixel of that frozen picture.
/// </summary>
public sealed class Eyedropper
{
    private const uint VkEscape = 27;
    private const uint VkReturn = 13;
    private const uint VkSpace = 32;
    private const double AliasMargin = 4;
    private const double LoupeDpi = 96;

    public static Eyedropper? Current { get; private set; }

    /// <summary>
    /// The display counter ShowCursor returned the last time this process hid
    /// or showed the cursor.
    /// </summary>
    public static int CursorCount { get; private set; }

    /// <summary>
    /// What the last trip came back with: whether a colour was picked, and which.
    /// A null colour is a trip that changed nothing. It stays set after the trip
    /// ends, and the next trip to finish overwrites it.
    /// </summary>
    public static (bool Ours, SrgbColor? Colour)? LastOutcome { get; private set; }

    public IReadOnlyList<EyedropperOverlay> Overlays => _overlays;
    public int Level { get; private set; } = 2;
    public CGPoint Pointer { get; private set; }
    public bool IsFinished { get; private set; }

    private readonly List<EyedropperOverlay> _overlays = [];
    private readonly TaskCompletionSource<SrgbColor?> _done
        = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Action<double> _tick;
    private Windows.Win32.Foundation.HWND _before;
    private bool _cursorHidden;
    private bool _pressed;
    private bool _ticking;

    private Eyedropper() => _tick = Tick;

    // ── entry ───────────────────────────────────────────────────

    /// <summary>The colour under the pointer, or nothing. Freezes the screen.</summary>
    public static async Task<SrgbColor?> PickAsync()
    {
        // Any trip still out is put away before the new freeze starts, so its caller gets null and
        // its overlays are not captured in the new picture.
        var previous = Current;
        previous?.Finish(null);

        var monitors = Monitors.All();
        BgraImage[] shots;
        try
        {
            shots = await Task.WhenAll(monitors.Select(m =>
                ScreenCapture.GrabAsync(ScreenCapture.ForMonitor(m.Handle))));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Log.Warn("eyedropper", "couldn't freeze the screen: " + e.Message);
            return null;
        }

        var picker = new Eyedropper();
        // The capture awaits, so another PickAsync may have set Current meanwhile; that trip is
        // put away here so only one picker is ever current.
        Current?.Finish(null);
        Current = picker;
        picker.Show(monitors, shots);
        return await picker._done.Task;
    }

    public static void Cancel() => Current?.Finish(null);

    // ── showing ─────────────────────────────────────────────────

    private void Show(IReadOnlyList<MonitorInfo> monitors, BgraImage[] frozen)
    {
        _before = Windows.Win32.PInvoke.GetForegroundWindow();

        // Screen coordinates are global across monitors, and every overlay is
        // asked about points in them.
        System.Drawing.Point p = default;
        Windows.Win32.PInvoke.GetCursorPos(out p);
        Pointer = new CGPoint(p.X, p.Y);

        // Overlays and frozen images are paired by index, which relies on WhenAll returning
        // results in the order of the monitors.
        for (var i = 0; i < monitors.Count; i++) _overlays.Add(new EyedropperOverlay(this, monitors[i], frozen[i]));

        // ShowCursor keeps a counter rather than a flag, so Finish calls it once with true, and
        // only when this trip hid the cursor.
        CursorCount = Windows.Win32.PInvoke.ShowCursor(false);
        _cursorHidden = true;

        // The one under the pointer is shown last.
        var under = OverlayAt(Pointer);
        // Every other overlay is shown first so the overlay under the pointer is the last one to
        // come forward.
        foreach (var o in _overlays.Where(o => o != under))
        {
            o.Show();
        }
        under?.Show();

        Log.Info("eyedropper", $"out over {_overlays.Count} monitor(s)");
    }

    /// <summary>
    /// A point that lies on no monitor falls back to the primary monitor's overlay; with no primary
    /// either, the result is null.
    /// </summary>
    private EyedropperOverlay? OverlayAt(CGPoint screen) =>
        _overlays.FirstOrDefault(o => o.Monitor.Bounds.Contains(screen))
        ?? _overlays.FirstOrDefault(o => o.Monitor.IsPrimary);

    // ── what is being shown ─────────────────────────────────────

    /// <summary>The overlay under the pointer, while the trip is still out.</summary>
    public EyedropperOverlay? Active => IsFinished ? null : OverlayAt(Pointer);

    /// <summary>Where the loupe is placed on the active overlay.</summary>
    public EyedropperLoupe.Layout? Loupe => Active is EyedropperOverlay o
        ? EyedropperLoupe.Place(EyedropperLoupe.PixelOf(Pointer), o.Monitor.Bounds, o.Monitor.Scale, Level)
        : null;

    /// <summary>The colour of a pixel, if it falls on the frozen picture.</summary>
    public SrgbColor? ColourAt(EyedropperLoupe.Pixel pixel)
    {
        foreach (var o in _overlays)
        {
            if (o.ColourAt(pixel) is SrgbColor c) return c;
        }
        return null;
    }

    // ── input ───────────────────────────────────────────────────

    public void PointerMoved(CGPoint screen)
    {
        if (IsFinished) return;
        var was = OverlayAt(Pointer);
        Pointer = screen;
        var now = OverlayAt(Pointer);
        // The overlay the pointer has just left is redrawn too, so it no longer shows a stale
        // loupe.
        if (was is not null && was != now) was.NeedsDrawing = true;
        if (now is not null) now.NeedsDrawing = true;
        RequestFrame();
    }

    public void Pressed(int button, CGPoint screen)
    {
        if (IsFinished) return;
        PointerMoved(screen);
        // A left press only arms the pick, and the colour is read on release; a right press
        // cancels at once.
        if (button == 0) _pressed = true;
        else if (button == 1) Finish(null);
    }

    public void Released(int button, CGPoint screen)
    {
        // A release with no matching left press on this trip does nothing, such as one from a
        // click that began before the overlays appeared.
        if (IsFinished || button != 0 || !_pressed) return;
        _pressed = false;
        PointerMoved(screen);
        Finish(ColourAt(EyedropperLoupe.PixelOf(Pointer)));
    }

    public void Wheel(double notches)
    {
        if (IsFinished) return;
        var next = EyedropperLoupe.Zoomed(Level, notches);
        // At the zoom limit Zoomed returns the same level, and nothing is redrawn.
        if (next == Level) return;
        Level = next;
        if (Active is EyedropperOverlay o) o.NeedsDrawing = true;
        RequestFrame();
    }

    public void Key(uint vk)
    {
        if (IsFinished) return;
        if (vk == VkEscape) Finish(null);
        else if (vk == VkReturn || vk == VkSpace) Finish(ColourAt(EyedropperLoupe.PixelOf(Pointer)));
    }

    /// <summary>
    /// Focus went elsewhere. If it went to one of our own overlays, nothing
    /// happens; anything else taking the screen puts the eyedropper away.
    /// </summary>
    public void Deactivated()
    {
        // The foreground window is checked later, on the UI queue.
        AppController.Shared.UI.TryEnqueue(() =>
        {
            if (IsFinished) return;
            var front = Windows.Win32.PInvoke.GetForegroundWindow();
            if (_overlays.Any(o => o.Handle == front)) return;
            Log.Info("eyedropper", "another window came forward: put away");
            Finish(null);
        });
    }

    // ── drawing ─────────────────────────────────────────────────

    private void RequestFrame()
    {
        // Several requests before the next tick share one frame callback.
        if (_ticking || IsFinished) return;
        _ticking = true;
        FrameClock.Add(_tick);
    }

    private void Tick(double now)
    {
        // The callback is used once: it is removed on every tick, and the next input adds it
        // again.
        FrameClock.Remove(_tick);
        _ticking = false;
        if (IsFinished) return;
        foreach (var o in _overlays.Where(o => o.NeedsDrawing))
        {
            o.NeedsDrawing = false;
            o.Render();
        }
    }

    // ── ending ──────────────────────────────────────────────────

    private void Finish(SrgbColor? colour)
    {
        // Finish may be reached from several paths, such as a key, a focus change or a new
        // PickAsync, and only the first call does anything.
        if (IsFinished) return;
        IsFinished = true;
        if (Current == this) Current = null;
        if (_ticking) FrameClock.Remove(_tick);
        _ticking = false;

        if (_cursorHidden) CursorCount = Windows.Win32.PInvoke.ShowCursor(true);
        _cursorHidden = false;

        // Overlays are disposed before the earlier window is restored, so they do not stay over
        // it.
        foreach (var o in _overlays) o.Dispose();
        _overlays.Clear();

        // The window that was in front goes back in front, but only if it
        // still exists and belongs to this process.
        if (!_before.IsNull && Windows.Win32.PInvoke.IsWindow(_before))
        {
            unsafe
            {
                uint pid;
                Windows.Win32.PInvoke.GetWindowThreadProcessId(_before, &pid);
                // Environment.ProcessId is an int and the window's owner id a uint, so the cast is
                // unchecked; only a window of this process is put back in front.
                if (pid == unchecked((uint)Environment.ProcessId))
                    Windows.Win32.PInvoke.SetForegroundWindow(_before);
            }
        }

        // Ours is true exactly when a colour was picked.
        LastOutcome = (colour is not null, colour);
        Log.Info("eyedropper", colour is null ? "cancelled" : "picked a colour");
        // TrySetResult is used because the task completes only once, and its continuations run
        // asynchronously, so the awaiting caller does not run inside Finish.
        _done.TrySetResult(colour);
    }

    // ── drawing ─────────────────────────────────────────────────

    private static readonly Color4 Ring = Draw.White(0.95f);
    private static readonly Color4 RingEdge = Draw.Black(0.35f);
    private static readonly Color4 Grid = Draw.Black(0.16f);
    private static readonly Color4 PillBack = Draw.Rgba(30, 30, 32, 0.92f);

    /// <summary>
    /// The loupe as drawn by one overlay, in that overlay's own space.
    /// </summary>
    internal void DrawLoupe(ID2D1DeviceContext dc, EyedropperOverlay o, ID2D1Bitmap frozen)
    {
        // A monitor's frame can begin at a negative x, while the dc starts its
        // own corner at zero; map everything relative to the frame.
        var frame = o.Frame;
        var scale = o.Scale;
        var layout = EyedropperLoupe.Place(EyedropperLoupe.PixelOf(Pointer), o.Monitor.Bounds, scale, Level);
        DrawLoupe(dc, layout,
            r => new CGRect((r.X - frame.X) / scale, (r.Y - frame.Y) / scale, r.Width / scale, r.Height / scale),
            frozen, new CGRect(frame.X, frame.Y, o.FrozenWidth, o.FrozenHeight), scale, ColourAt(EyedropperLoupe.PixelOf(Pointer)));
    }

    /// <summary>
    /// The loupe, drawn into a bitmap of its own and read back as pixels,
    /// together with the screen area it covers.
    ///
    /// Null when there is no active overlay, no frozen bitmap or no layout.
    /// </summary>
    internal unsafe (BgraImage Image, CGRect Area)? RenderLoupe()
    {
        if (Active is not { } o || o.FrozenBitmap is not { } frozen || Loupe is not { } layout) return null;

        var scale = o.Scale;
        // The area is widened by AliasMargin on each side so the antialiased ring and the pill
        // edge are not clipped, then rounded to whole pixels.
        var area = layout.Loupe.Union(layout.Label).InsetBy(-AliasMargin, -AliasMargin).Integral;
        var width = (int)area.Width;
        var height = (int)area.Height;
        // The bitmap DPI follows the monitor scale, so one point in DrawLoupe maps to the same
        // number of pixels as on the overlay.
        var dpi = (float)(LoupeDpi * scale);
        using var dc = OverlayGraphics.D2DDevice.CreateDeviceContext();
        var format = new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
        using var canvas = dc.CreateBitmap(new SizeI(width, height), nint.Zero, 0, new BitmapProperties1(format, dpi, dpi, BitmapOptions.Target));
        using var staged = dc.CreateBitmap(new SizeI(width, height), nint.Zero, 0,
            new BitmapProperties1(format, dpi, dpi, BitmapOptions.CannotDraw | BitmapOptions.CpuRead));
        dc.Target = canvas;
        dc.Dpi = new Size(dpi, dpi);
        dc.BeginDraw();
        dc.Clear(new Color4(0, 0, 0, 0));
        DrawLoupe(dc, layout, r => new CGRect((r.X - area.X) / scale, (r.Y - area.Y) / scale, r.Width / scale, r.Height / scale),
            frozen, new CGRect(o.Frame.X, o.Frame.Y, o.FrozenWidth, o.FrozenHeight), scale, ColourAt(EyedropperLoupe.PixelOf(Pointer)));
        dc.EndDraw().CheckError();
        dc.Target = null;

        // A target bitmap cannot be mapped for reading, so it is copied first into a CPU-readable
        // bitmap.
        staged.CopyFromBitmap(canvas);
        var map = staged.Map(MapOptions.Read);
        try
        {
            var image = new BgraImage(width, height);
            // Rows are copied one at a time because the mapped pitch can be wider than width * 4;
            // only the first width * 4 bytes of each row are pixels.
            for (var y = 0; y < height; y++) new ReadOnlySpan<byte>((void*)(map.Bits + y * (long)map.Pitch), width * 4).CopyTo(image.Row(y));
            return (image, area);
        }
        finally { staged.Unmap(); }
    }

    /// <summary>Draws one picker. Parameterised by space and frozen image so a
    /// caller can pass its own pair without an overlay behind it.</summary>
    internal static void DrawLoupe(ID2D1DeviceContext dc, EyedropperLoupe.Layout layout,
        Func<CGRect, CGRect> toPoints, ID2D1Bitmap frozen, CGRect bitmapArea, double scale, SrgbColor? colour)
    {
        var loupe = toPoints(layout.Loupe);
        var one = 1 / scale;   // a device pixel, in points
        var centre = new System.Numerics.Vector2((float)loupe.MidX, (float)loupe.MidY);
        var radius = (float)(loupe.Width / 2);

        {
            using var clip = OverlayGraphics.Factory.CreateEllipseGeometry(new Ellipse(centre, radius, radius));
            using var layer = dc.CreateLayer();
            dc.PushLayer(new LayerParameters1 { ContentBounds = Draw.R(loupe), GeometricMask = clip, MaskAntialiasMode = AntialiasMode.PerPrimitive, MaskTransform = System.Numerics.Matrix3x2.Identity, Opacity = 1 }, layer);

            Draw.Fill(dc, loupe, 0, Draw.Black());
            var source = layout.Source;
            // The source square is clamped to this monitor's frozen bitmap; cells that fall past
            // its edge stay as the black fill.
            var left = Math.Max(source.X, (int)bitmapArea.X);
            var top = Math.Max(source.Y, (int)bitmapArea.Y);
            var right = Math.Min(source.MaxX, (int)bitmapArea.MaxX);
            var bottom = Math.Min(source.MaxY, (int)bitmapArea.MaxY);
            if (right > left && bottom > top)
            {
                var span = toPoints(new CGRect(layout.CellFor(new EyedropperLoupe.Pixel(left, top)).X,
                    layout.CellFor(new EyedropperLoupe.Pixel(left, top)).Y,
                    (right - left) * layout.Cell, (bottom - top) * layout.Cell));
                // The source rect uses bitmap coordinates, so the frame origin is subtracted; a
                // frame at x = -1920 reads screen x -1900 as bitmap column 20.
                var show = new Rect((float)(left - bitmapArea.X), (float)(top - bitmapArea.Y), (float)(right - left), (float)(bottom - top));
                dc.DrawBitmap(frozen, Draw.R(span), 1, BitmapInterpolationMode.NearestNeighbor, show);
            }

            // Lines between cells, one device pixel wide.
            if (layout.ShowsGrid)
            {
                using var lines = dc.CreateSolidColorBrush(Grid);
                for (var i = 1; i < layout.Span; i++)
                {
                    // Cell is measured in device pixels and one converts it to points; at scale 2
                    // a 10-pixel cell is 5 points.
                    var x = (float)(loupe.X + i * layout.Cell * one);
                    var y = (float)(loupe.Y + i * layout.Cell * one);
                    dc.DrawLine(new System.Numerics.Vector2(x, (float)loupe.Y), new System.Numerics.Vector2(x, (float)loupe.MaxY), lines, (float)one);
                    dc.DrawLine(new System.Numerics.Vector2((float)loupe.X, y), new System.Numerics.Vector2((float)loupe.MaxX, y), lines, (float)one);
                }
            }

            // Mark the centre cell: a dark edge just outside it, a white one
            // just inside.
            var ring = toPoints(layout.CentreCell);
            // The dark line is inset by minus half a device pixel, so its one-pixel stroke lies
            // just outside the cell edge.
            Draw.Stroke(dc, ring.InsetBy(-one * 0.5, -one * 0.5), 0, Draw.Black(0.7f), (float)one);
            Draw.Stroke(dc, ring.InsetBy(one, one), 0, Draw.White(), (float)(2 * one));

            dc.PopLayer();
        }
        using (var edge = dc.CreateSolidColorBrush(RingEdge))
            dc.DrawEllipse(new Ellipse(centre, radius + 1.5f, radius + 1.5f), edge, 1);
        using (var stroke = dc.CreateSolidColorBrush(Ring))
            dc.DrawEllipse(new Ellipse(centre, radius, radius), stroke, 3);

        var pill = toPoints(layout.Label);
        Draw.Fill(dc, pill, pill.Height / 2, PillBack);
        Draw.Stroke(dc, pill.InsetBy(0.5, 0.5), pill.Height / 2 - 0.5, Draw.White(0.14f));

        // With no colour under the pointer, a dash stands in for the hex, and the swatch shows
        // only its outline.
        var text = colour?.Hex ?? "—";
        var diameter = pill.Height / 2 - 6;
        var swatch = new CGPoint(pill.X + pill.Height / 2 + 1, pill.MidY);
        if (colour is SrgbColor c) { var (r, gr, b, _) = c.Bytes; Draw.Circle(dc, swatch, diameter, Draw.Rgba(r, gr, b)); }
        using (var edge = dc.CreateSolidColorBrush(Draw.White(0.45f)))
            dc.DrawEllipse(new Ellipse(new System.Numerics.Vector2((float)swatch.X, (float)swatch.Y), (float)diameter, (float)diameter), edge);
        using var format = Draw.Format(13, FontWeight.SemiBold, "Cascadia Mono");
        var size = Draw.Measure(text, format);
        var left2 = swatch.X + diameter + 8;
        var free = pill.MaxX - 10 - left2;
        // The text is centred in the free space to the right of the swatch; if it is wider than
        // that space, it starts flush at left2.
        Draw.Text(dc, text, format, new CGPoint(left2 + Math.Max(0, (free - size.Width) / 2), pill.MidY - size.Height / 2), Draw.White());
    }
}
