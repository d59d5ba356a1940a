/*
 * A single popup colour chooser, drawn with Direct2D, that keeps its colour as hue, saturation and
 * brightness plus an optional exact colour. Show closes any earlier picker, places the new one
 * below its anchor (or above it if there is no room) and fades it in. Set turns an incoming RGB
 * colour into HSB and keeps the exact value. The field and hue drags rebuild the colour from HSB.
 * Each change goes out through the onChange callback with a flag that is true while a drag is
 * still under way. The mouse handlers route by region, Char and Key drive hex entry, and the
 * eyedropper either awaits Sampler or installs a low-level mouse hook; StopSampling removes both
 * and runs from Dismiss and Dispose.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Overlay.Drawer;
using Clap.Platform;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using CGPoint = Clap.Core.CGPoint;
using CGRect = Clap.Core.CGRect;
using Color4 = Vortice.Mathematics.Color4;
using Matrix3x2 = System.Numerics.Matrix3x2;
using Size = Vortice.Mathematics.Size;
using Vector2 = System.Numerics.Vector2;

namespace Clap.Overlay.Scratch;

// Colour chooser: a field with saturation on the horizontal and brightness on
// the vertical, and the hue underneath as its own ramp. Below them are a swatch,
// a hex entry, an eyedropper and a fixed palette.
//
// The panel does not activate, so the window behind it keeps focus. The
// eyedropper asks Sampler for a colour when one is installed. Without one, it
// hooks the next mouse-down and samples the screen pixel under the pointer.
public sealed class ColorPicker : DrawnOverlay
{
    /// <summary>
    /// Sizes are in unscaled panel units: Show multiplies them by scale for the window size, while
    /// layout, drawing and hit tests use them as they are.
    /// </summary>
    public const double Width = 240, Pad = 12, Radius = 18;
    const double FieldHeight = 150, HueHeight = 14, RowHeight = 28, Dot = 20;

    /// <summary>
    /// Laid out eight per row by DotRect, and Height counts Palette.Length / 8 rows; with these 16
    /// entries that is two rows.
    /// </summary>
    public static readonly uint[] Palette = [
        0x0a84ff, 0x5e5ce6, 0xbf5af2,
        0xff375f, 0xff453a, 0xff9f0a, 0xffd60a,
        0x30d158, 0x64d2ff, 0x40c8e0,
        0x00c7be, 0xac8e68, 0xffffff, 0x8e8e93,
        0x3a3a3c, 0x000000,
    ];

    /// <summary>
    /// The second argument is true during a field or hue drag and false on release, on a palette
    /// pick or on a hex value.
    /// </summary>
    readonly Action<ScratchColor, bool> _onChange;
    /// <summary>
    /// Each value lies in 0..1; DragHue caps hue at 0.9999.
    /// </summary>
    double _hue, _saturation, _brightness;
    /// <summary>
    /// When set, Color returns it unchanged; Set fills it and Changed clears it, so a drag always
    /// rebuilds the colour from HSB.
    /// </summary>
    ScratchColor? _exact;     // hex entry can carry a colour the wheel cannot
    /// <summary>
    /// Null means hex entry is off; a click in the hex box sets it to "", and Char grows it to at
    /// most seven characters.
    /// </summary>
    string? _typing;
    enum Part { None, Field, Hue, Hex, Dropper, Palette }
    /// <summary>
    /// Only Field and Hue change what OnMouseMove does; Palette falls through to hover tracking
    /// there.
    /// </summary>
    Part _dragging;
    int _hoverDot = -1;

    Tween _fade = Tween.At(0);

    /// <summary>
    /// Private: pickers are built only by Show, and notify is false so building one does not call
    /// back.
    /// </summary>
    ColorPicker(CGRect frame, ScratchColor color, Action<ScratchColor, bool> onChange)
        : base(frame, OverlayStyle.NoActivate, "Colours")
    {
        _onChange = onChange;
        Set(color, false);
    }

    /// <summary>
    /// Holds at most one picker; Show dismisses the previous one and Dismiss clears this.
    /// </summary>
    public static ColorPicker? Current { get; private set; }
    // Fixed height: the hex+dropper row and the palette's rows of eight.
    public static double Height => RowY + RowHeight + Pad + (Palette.Length / 8 - 1) * RowHeight + Dot + Pad;

    public static ColorPicker Show(
        ScratchColor color, CGPoint anchorTopLeft, CGPoint anchorBottomLeft,
        double scale, nint owner, Action<ScratchColor, bool> onChange)
    {
        Current?.Dismiss();
        // The monitor is chosen by the bottom-left anchor.
        var screen = Monitors.At((int)anchorBottomLeft.X, (int)anchorBottomLeft.Y);
        double w = Width * scale, h = Height * scale;
        double x = anchorBottomLeft.X, y = anchorBottomLeft.Y + 6 * scale;
        // Example at scale 1: an anchor bottom at 900 gives y 906, and 906 + 300 > 1036 on a work
        // area ending at 1040, so the panel moves to 6 units above the anchor's top.
        if (y + h > screen.WorkArea.MaxY - 4) y = anchorTopLeft.Y - 6 * scale - h;
        // Only x is clamped to the monitor, with a 4-unit margin; the edges are rounded and the
        // size is rounded up to whole pixels.
        var frame = new CGRect(
            Math.Round(Math.Clamp(x, screen.Bounds.MinX + 4, screen.Bounds.MaxX - w - 4)),
            Math.Round(y), Math.Ceiling(w), Math.Ceiling(h));
        var picker = new ColorPicker(frame, color, onChange);
        if (owner != 0) PadNative.SetOwner(picker.Handle, owner);
        // With reduced motion the panel appears at full opacity; otherwise it fades in over 0.12 s
        // with ease-out.
        picker._fade = Motion.Reduced ? Tween.At(1) : new(0, 1, FrameClock.Now, 0.12, TimingCurve.EaseOut);
        picker.ShowNoActivate();
        picker.BringToTop();
        // Keeps frames coming until the fade ends, so DrawSurface sees each step.
        picker.AnimateUntil(picker._fade.End);
        Current = picker;
        return picker;
    }

    // True while a hex value is being typed.
    public bool TakesKeys => _typing is not null;

    /// <summary>
    /// A stale picker returns at once. Sampling stops before Dispose so that no hook or sampler
    /// session outlives the window.
    /// </summary>
    public void Dismiss()
    {
        if (Current != this) return;
        Current = null;
        StopSampling();
        Hide();
        Dispose();
    }

    public ScratchColor Color => _exact ?? FromHsb(_hue, _saturation, _brightness);

    // Reuse the pad's HSB conversion rather than carrying a second copy of the
    // same six-sextant arithmetic.
    static ScratchColor FromHsb(double h, double s, double b)
    {
        // Alpha from the conversion is dropped; the result carries only R, G and B.
        var c = PadSwatch.Hsb(h, s, b);
        return new(c.R, c.G, c.B);
    }

    public void Set(ScratchColor c, bool notify)
    {
        // Alpha is forced to 1.
        _exact = c with { A = 1 };
        // Standard RGB to HSB. Example: (1, 0.5, 0) gives max 1 and d 1, so saturation is 1,
        // brightness is 1 and hue is 0.5 / 6 ≈ 0.083.
        double max = Math.Max(c.R, Math.Max(c.G, c.B));
        double min = Math.Min(c.R, Math.Min(c.G, c.B));
        double d = max - min;
        _saturation = max > 0 ? d / max : 0;
        // For greys and near-black the hue is left as it was, so dragging down to black and back
        // keeps the previous hue.
        if (d > 1e-4 && max > 1e-3)
        {
            // When red is the maximum and blue exceeds green, the remainder is negative: (1, 0,
            // 0.5) gives -0.5, and the wrap below turns -0.083 into 0.917.
            double h = max == c.R ? ((c.G - c.B) / d) % 6
                     : max == c.G ? (c.B - c.R) / d + 2
                     : (c.R - c.G) / d + 4;
            _hue = ((h / 6) % 1 + 1) % 1;
        }
        _brightness = max;
        Invalidate();
        // The listener gets continuing = false.
        if (notify) _onChange(Color, false);
    }

    void Changed(bool continuing)
    {
        _exact = null;
        Invalidate();
        _onChange(Color, continuing);
    }

    /// <summary>
    /// Uppercase, alpha ignored; (1, 0, 0) gives "#FF0000".
    /// </summary>
    public static string Hex(ScratchColor c)
        => FormattableString.Invariant(
            $"#{(int)CGMath.Rounded(c.R * 255):X2}{(int)CGMath.Rounded(c.G * 255):X2}{(int)CGMath.Rounded(c.B * 255):X2}");

    /// <summary>
    /// Accepts an optional '#' and three or six hex digits; three digits are doubled, so "f80"
    /// becomes "ff8800". Any other length returns null, including a lone "#".
    /// </summary>
    public static ScratchColor? Parse(string text)
    {
        var s = text.Trim();
        if (s.StartsWith('#')) s = s[1..];
        if (s.Length == 3) s = string.Concat(s.Select(ch => $"{ch}{ch}"));
        return s.Length == 6 && uint.TryParse(s, System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var v)
            ? new ScratchColor(v) : null;
    }

    // ------------------------------------------------------------------ layout

    static CGRect FieldRect => new(Pad, Pad, Width - 2 * Pad, FieldHeight);
    /// <summary>
    /// Panel geometry: the hue ramp sits at y 174, RowY is 200, the hex box spans x 48..192 and the
    /// dropper spans x 200..228.
    /// </summary>
    static CGRect HueRect => new(Pad, Pad + FieldHeight + 12, Width - 2 * Pad, HueHeight);
    static double RowY => Pad + FieldHeight + 12 + HueHeight + Pad;
    static CGRect SwatchRect => new(Pad, RowY, RowHeight, RowHeight);
    static CGRect HexRect => new(48, RowY, Width - 48 - RowHeight - Pad - 8, RowHeight);
    static CGRect DropperRect => new(Width - RowHeight - Pad, RowY, RowHeight, RowHeight);
    /// <summary>
    /// Example: i = 9 gives column 1, row 1, so the 20×20 dot starts at (40, 268); y0 is 240.
    /// </summary>
    static CGRect DotRect(int i)
    {
        double y0 = RowY + RowHeight + Pad;
        return new CGRect(Pad + (i % 8) * RowHeight, y0 + (i / 8) * RowHeight, Dot, Dot);
    }

    // ---------------------------------------------------------------- drawing

    protected override void DrawSurface(ID2D1DeviceContext dc)
    {
        // Below 0.998 the panel is drawn through an opacity layer; at full opacity it is drawn
        // directly.
        double fade = _fade.Value(Now);
        var fadeLayer = fade < 0.998 ? dc.CreateLayer(null) : null;
        try
        {
            if (fadeLayer is not null)
                dc.PushLayer(new LayerParameters1 { ContentBounds = new Rect(0f, 0f, 240f, (float)Height), MaskTransform = Matrix3x2.Identity, Opacity = (float)fade }, fadeLayer);
            // PopLayer runs before the layer is disposed, even if drawing throws.
            try { DrawPicker(dc); }
            finally { if (fadeLayer is not null) dc.PopLayer(); }
        }
        finally { (fadeLayer as IDisposable)?.Dispose(); }
    }

    void DrawPicker(ID2D1DeviceContext dc)
    {
        var bg = new CGRect(0, 0, Width, Height);
        // The half-unit inset keeps the one-unit outline inside the panel edge.
        Overlay.Draw.Fill(dc, bg.InsetBy(.5, .5), Radius - .5, new(0.16f, 0.16f, 0.16f, 0.98f));
        Overlay.Draw.Stroke(dc, bg.InsetBy(.5, .5), Radius - .5, PadColors.White(0.12));

        var field = FieldRect;
        double field_r = 6;
        using var field_path = OverlayGraphics.Factory.CreateRoundedRectangleGeometry(
            new RoundedRectangle(Overlay.Draw.RF(field), (float)field_r, (float)field_r));
        // The field is clipped to a rounded rectangle of radius 6 and built in three passes: the
        // pure hue, white fading out left to right, then black fading in top to bottom.
        using (var field_layer = dc.CreateLayer(null))
        {
            dc.PushLayer(new LayerParameters1
            {
                ContentBounds = Overlay.Draw.R(field),
                GeometricMask = field_path,
                MaskAntialiasMode = AntialiasMode.PerPrimitive,
                MaskTransform = Matrix3x2.Identity,
                Opacity = 1,
            }, field_layer);
            Overlay.Draw.Fill(dc, field, 0, PadSwatch.Hsb(_hue, 1, 1));
            Gradient(dc, field, new(1, 1, 1, 1), new(1, 1, 1, 0), true);
            Gradient(dc, field, new(0, 0, 0, 0), new(0, 0, 0, 1), false);
            dc.PopLayer();
        }
        // Example: saturation 0.5 and brightness 0.25 put the cursor at (120, 124.5).
        var cursor = new CGPoint(field.MinX + _saturation * field.Width, field.MinY + (1 - _brightness) * field.Height);
        Ring(dc, cursor, 8, PadTheme.ToColor4(Color));

        var hue = HueRect;
        // Seven stops at sixths, so each sextant boundary of the hue wheel has its own stop.
        using (var stops = dc.CreateGradientStopCollection([.. Enumerable.Range(0, 7).Select(i => new GradientStop
        {
            Position = i / 6f, Color = PadSwatch.Hsb(i / 6.0, 1, 1),
        })]))
        using (var brush = dc.CreateLinearGradientBrush(new LinearGradientBrushProperties
        {
            StartPoint = new((float)hue.MinX, 0), EndPoint = new((float)hue.MaxX, 0),
        }, stops))
            dc.FillRoundedRectangle(new(Overlay.Draw.RF(hue), (float)hue.Height / 2, (float)hue.Height / 2), brush);
        // The knob centre travels between points half a ramp-height in from each end; hue 0.5
        // gives x = 12 + 7 + 0.5 × 202 = 120. DragHue inverts this mapping.
        double hue_x = hue.MinX + hue.Height / 2 + _hue * (hue.Width - hue.Height);
        Ring(dc, new(hue_x, hue.MidY), 9, PadSwatch.Hsb(_hue, 1, 1));

        Overlay.Draw.Fill(dc, SwatchRect, 6, PadTheme.ToColor4(Color));
        Overlay.Draw.Stroke(dc, SwatchRect.InsetBy(.5, .5), 5.5, PadColors.White(0.15));

        // The hex box is brighter while typing.
        Overlay.Draw.Fill(dc, HexRect, 6, PadColors.White(_typing is null ? 0.07 : 0.12));
        var format = Overlay.Draw.Format(12.5f, FontWeight.Medium, "Cascadia Mono", TextAlignment.Center);
        // While editing, the raw typed text is shown even if it does not parse.
        string shown = _typing ?? Hex(Color);
        using var layout = OverlayGraphics.Write.CreateTextLayout(shown, format, (float)HexRect.Width, (float)HexRect.Height);
        layout.ParagraphAlignment = ParagraphAlignment.Center;
        using var text = dc.CreateSolidColorBrush(PadColors.White(1));
        dc.DrawTextLayout(new((float)HexRect.X, (float)HexRect.Y), layout, text);
        // Now × 2 mod 2 cycles once per second, so the caret shows for 0.6 s and hides for 0.4 s.
        if (_typing is not null && (Now * 2) % 2 < 1.2)
        {
            layout.HitTestTextPosition((uint)shown.Length, false, out float x, out float y, out var metrics);
            dc.FillRectangle(new Rect((float)HexRect.X + x, (float)HexRect.Y + y, 1.2f, metrics.Height), text);
            AnimateUntil(Now + .6);     // self-feeding blink while a hex is being typed
        }

        // The dropper is highlighted while sampling.
        Overlay.Draw.Fill(dc, DropperRect, 6, PadColors.White(_sampling ? 0.2 : 0.07));
        Overlay.Draw.Icon(dc, '\uef3c', 12, DropperRect.Center, PadColors.White(1));

        // Dots are matched by hex string, so any colour equal to a palette entry at 8-bit
        // precision marks that dot, however it was chosen.
        string currentHex = Hex(Color);
        for (int i = 0; i < Palette.Length; i++)
        {
            var cell = DotRect(i);
            var swatch = new ScratchColor(Palette[i]);
            bool current = Hex(swatch) == currentHex;
            // The current dot shrinks and gains a white ring round its cell; a hovered dot grows
            // slightly.
            var dot = current ? cell.InsetBy(3.5, 3.5)
                    : _hoverDot == i ? cell.InsetBy(0.5, 0.5) : cell.InsetBy(1.5, 1.5);
            Overlay.Draw.Circle(dc, dot.Center, dot.Width / 2, PadTheme.ToColor4(swatch));
            Overlay.Draw.Stroke(dc, dot, dot.Width / 2, PadColors.White(0.15));
            if (current) Overlay.Draw.Stroke(dc, cell.InsetBy(.75, .75), cell.Width / 2 - .75, PadColors.White(1), 1.5f);
        }
    }

    /// <summary>
    /// A two-stop linear gradient across r, left to right when horizontal and otherwise top to
    /// bottom.
    /// </summary>
    static void Gradient(ID2D1DeviceContext dc, CGRect r, Color4 from, Color4 to, bool horizontal)
    {
        using var stops = dc.CreateGradientStopCollection(
        [
            new() { Position = 0, Color = from },
            new() { Position = 1, Color = to },
        ]);
        var start = new Vector2((float)r.MinX, (float)r.MinY);
        var end = horizontal ? new Vector2((float)r.MaxX, (float)r.MinY) : new Vector2((float)r.MinX, (float)r.MaxY);
        using var brush = dc.CreateLinearGradientBrush(new LinearGradientBrushProperties { StartPoint = start, EndPoint = end }, stops);
        dc.FillRectangle(Overlay.Draw.R(r), brush);
    }

    // The field's and the hue ramp's cursor: a filled dot with a white ring and
    // a faint dark outline, legible on any of the field's hues.
    static void Ring(ID2D1DeviceContext dc, CGPoint c, double r, Color4 fill)
    {
        Overlay.Draw.Circle(dc, c, r, fill);
        var outer = new CGRect(c.X - r, c.Y - r, 2 * r, 2 * r);
        // A white ring inside the edge and a faint dark outline just outside it.
        Overlay.Draw.Stroke(dc, outer.InsetBy(1, 1), r - 1, PadColors.White(1), 2.5f);
        Overlay.Draw.Stroke(dc, outer.InsetBy(-.5, -.5), r + .5, PadColors.Black(0.25), 1);
    }

    // ------------------------------------------------------------------ input

    protected override void OnMouseDown(OverlayMouse m)
    {
        var p = m.Point;
        // Any press ends hex entry first; a press in the hex box then restarts it empty.
        Commit();
        // The field's hit area reaches 4 units past each edge and the hue ramp's 6 units above and
        // below; the drag methods clamp such points.
        if (FieldRect.InsetBy(-4, -4).Contains(p)) { _dragging = Part.Field; DragField(p, true); return; }
        if (HueRect.InsetBy(0, -6).Contains(p)) { _dragging = Part.Hue; DragHue(p, true); return; }
        if (HexRect.Contains(p)) { _typing = ""; Invalidate(); return; }
        if (DropperRect.Contains(p)) { StartSampling(); return; }
        // -1 when no dot is under the pointer.
        int dot = Enumerable.Range(0, Palette.Length).FirstOrDefault(i => DotRect(i).Contains(p), -1);
        if (dot >= 0) { _dragging = Part.Palette; Set(new(Palette[dot]), true); }
    }

    protected override void OnMouseMove(OverlayMouse m)
    {
        var p = m.Point;
        switch (_dragging)
        {
            // Moves during a drag report continuing = true.
            case Part.Field: DragField(p, true); break;
            case Part.Hue: DragHue(p, true); break;
            default:
                int dot = Enumerable.Range(0, Palette.Length).FirstOrDefault(i => DotRect(i).Contains(p), -1);
                // Redraws only when the hovered dot changes.
                if (dot != _hoverDot) { _hoverDot = dot; Invalidate(); }
                Cursor = HexRect.Contains(p) ? StandardCursors.IBeam : StandardCursors.Arrow;
                break;
        }
    }

    protected override void OnMouseUp(OverlayMouse m)
    {
        var p = m.Point;
        switch (_dragging)
        {
            // The release repeats the drag with continuing = false, so the listener sees the end
            // of the gesture.
            case Part.Field: DragField(p, false); break;
            case Part.Hue: DragHue(p, false); break;
        }
        _dragging = Part.None;
    }

    protected override void OnMouseLeave()
    {
        if (_hoverDot < 0) return;
        _hoverDot = -1;
        Invalidate();
    }

    void DragField(CGPoint p, bool continuing)
    {
        var r = FieldRect;
        // Example: the point (120, 49.5) gives saturation 0.5 and brightness 1 - 0.25 = 0.75.
        _saturation = CGMath.Clamp((p.X - r.MinX) / r.Width, 0, 1);
        _brightness = 1 - CGMath.Clamp((p.Y - r.MinY) / r.Height, 0, 1);
        Changed(continuing);
    }

    void DragHue(CGPoint p, bool continuing)
    {
        var r = HueRect;
        _hue = CGMath.Clamp((p.X - r.MinX - r.Height / 2) / (r.Width - r.Height), 0, 0.9999);
        Changed(continuing);
    }

    // --------------------------------------------------------------- hex entry

    public void Char(char c)
    {
        if (_typing is null) return;
        // Enter leaves edit mode and closes; a parseable value was already applied while typing.
        if (c == '\r') { Commit(); Dismiss(); return; }
        if (c == 8) { if (_typing.Length > 0) _typing = _typing[..^1]; }
        else if (Uri.IsHexDigit(c) || c == '#') { if (_typing.Length < 7) _typing += c; }
        else return;
        // Each keystroke that forms a valid value applies it at once: "f80" applies #FF8800,
        // "f800" leaves it, and "f80000" applies #FF0000.
        if (Parse(_typing) is { } color) Set(color, true);
        Invalidate();
    }

    /// <summary>While hex entry is active the keystrokes belong to the field,
    /// not the canvas behind it. Enter commits and closes, Backspace deletes,
    /// keys with Ctrl held are left alone.</summary>
    public bool Key(PadKey k)
    {
        // The return value says whether the key was consumed. Without Ctrl it counts as consumed
        // even though Char does the text work.
        if (_typing is null) return false;
        if (k.Vk == 0x0d) { Commit(); Dismiss(); return true; }
        if (k.Vk == 0x08) { Char('\b'); return true; }
        return !k.Ctrl;
    }

    /// <summary>
    /// Only leaves edit mode; the colour was already set as valid text arrived.
    /// </summary>
    void Commit()
    {
        if (_typing is null) return;
        _typing = null;
        Invalidate();
    }

    // ------------------------------------------------------------ the dropper

    /// <summary>Optional async sampler. When it is set, the eyedropper asks it
    /// for a colour instead of hooking the next mouse click.</summary>
    public static Func<CancellationToken, Task<ScratchColor?>>? Sampler { get; set; }

    public bool IsSampling => _sampling;

    public void PressEyedropper() => StartSampling();

    /// <summary>
    /// True only in a Sampler session, not in a hook session.
    /// </summary>
    public bool IsSamplingWithLoupe => _sampling && _sampler is not null;

    bool _sampling;
    /// <summary>
    /// Keeps the hook delegate referenced while the native hook holds only a function pointer to
    /// it.
    /// </summary>
    HOOKPROC? _hookProc;
    nint _hook;
    /// <summary>
    /// Marks the current Sampler session; StopSampling nulls it before cancelling.
    /// </summary>
    CancellationTokenSource? _sampler;

    void StartSampling()
    {
        // A second press while sampling is ignored.
        if (_sampling) return;
        _sampling = true;
        Invalidate();
        // Without a sampler, a low-level mouse hook takes the pixel under the
        // next click.
        if (Sampler is { } sampler) { SampleWithLoupe(sampler); return; }
        _hookProc = SampleHook;
        // A low-level mouse hook on all threads, thread id 0.
        _hook = PInvoke.SetWindowsHookEx(WINDOWS_HOOK_ID.WH_MOUSE_LL, _hookProc, PInvoke.GetModuleHandle(default(PCWSTR)), 0);
    }

    async void SampleWithLoupe(Func<CancellationToken, Task<ScratchColor?>> sample)
    {
        var cts = _sampler = new CancellationTokenSource();
        ScratchColor? colour = null;
        // Exceptions other than out-of-memory are logged, and the session ends with no colour.
        try { colour = await sample(cts.Token); }
        catch (Exception e) when (e is not OutOfMemoryException) { Log.Warn("pad", "eyedropper: " + e.Message); }
        // This also ends a session cancelled by StopSampling, since _sampler is already null then.
        if (_sampler != cts) return;        // another session owns the sampler now
        StopSampling();
        // The sampled colour is applied only if the picker is still alive.
        if (colour is { } c && !IsDisposed) Set(c, true);
    }

    void StopSampling()
    {
        // Calling this again does nothing; it removes the hook and cancels and disposes the
        // sampler.
        if (!_sampling) return;
        _sampling = false;
        if (_hook != 0) PInvoke.UnhookWindowsHookEx((HHOOK)_hook);
        _hook = 0;
        if (_sampler is { } s) { _sampler = null; s.Cancel(); s.Dispose(); }
        if (!IsDisposed) Invalidate();
    }

    LRESULT SampleHook(int code, WPARAM wParam, LPARAM lParam)
    {
        // Only a left-button press is taken; every other event goes on to the next hook.
        if (code >= 0 && (int)wParam.Value == PInvoke.WM_LBUTTONDOWN)     // take the pixel
        {
            var hook = Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam);
            var colour = ScreenPixel(hook.pt.X, hook.pt.Y);
            // The pixel is read inside the hook, but stopping and Set are posted to the current
            // SynchronizationContext.
            SynchronizationContext.Current?.Post(_ =>
            {
                StopSampling();
                if (colour is { } c) Set(c, true);
            }, null);
            return 1;       // eaten: the click that picks a colour picks nothing else
        }
        return PInvoke.CallNextHookEx(HHOOK.Null, code, wParam, lParam);
    }

    [DllImport("user32.dll")] static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] static extern uint GetPixel(nint dc, int x, int y);

    /// <summary>
    /// GetPixel returns the colour as 0x00BBGGRR, and 0xFFFFFFFF means failure, which maps to null.
    /// Example: 0x0000FF80 gives R ≈ 0.502, G = 1, B = 0.
    /// </summary>
    static ScratchColor? ScreenPixel(int x, int y)
    {
        // A handle of 0 is the whole screen; its DC is released in finally.
        nint dc = GetDC(0);
        try
        {
            uint colour = GetPixel(dc, x, y);
            return colour == uint.MaxValue ? null
                : new ScratchColor((colour & 0xff) / 255.0, ((colour >> 8) & 0xff) / 255.0, ((colour >> 16) & 0xff) / 255.0);
        }
        finally { ReleaseDC(0, dc); }
    }

    public override void Dispose()
    {
        // Stops sampling before the window goes away; when Dismiss then calls Dispose, this second
        // stop is a no-op.
        StopSampling();
        base.Dispose();
    }
}
