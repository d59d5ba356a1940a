using System.Numerics;
using Clap.Core;
using Clap.Media;
using Clap.Platform;
using Clap.Platform.Input;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Windows.UI.ViewManagement;
using Draw = Clap.Overlay.Draw;

namespace Clap.Overlay.Selection;

/// <summary>One monitor's panel of the window picker: a non-activating overlay that marks the
/// window under the pointer and labels it with a pill. A panel that takes the mouse forwards
/// moves and clicks to the picker; the left button picks, the right button cancels.</summary>
public sealed class PickerPanel : OverlayWindow
{
    public MonitorInfo Monitor { get; }

    private readonly WindowPicker _owner;
    private readonly Action<Action> _post;
    private readonly bool _takesMouse;
    private readonly Color4 _accent;
    private WindowChoice? _window;
    private CGRect? _viewport;
    private PickerPill? _pill;
    private double _radius;
    private bool _blank;
    private bool _buttonDown;
    private Action? _onButtonUp;

    internal PickerPanel(WindowPicker owner, MonitorInfo monitor, CGRect frame, bool takesMouse,
        Action<Action> post)
        : base(frame, OverlayStyle.NoActivate | OverlayStyle.FollowsPointer, "Clap window picker")
    {
        _owner = owner;
        _post = post;
        Monitor = monitor;
        _takesMouse = takesMouse;
        _accent = AccentColour();
    }

    /// <summary>The system accent as a D2D colour, or a fixed blue when the WinRT settings
    /// cannot be read.</summary>
    private static Color4 AccentColour()
    {
        try
        {
            var ui = new UISettings().GetColorValue(UIColorType.Accent);
            return new Color4(ui.R / 255f, ui.G / 255f, ui.B / 255f, 1f);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.COMException
                                     or InvalidCastException)
        {
            return new Color4(0f, 0.47f, 0.84f, 1f);
        }
    }

    /// <summary>The text of the pill currently shown, or null.</summary>
    internal string? PillText => _pill?.String;

    internal void Show(WindowChoice? window, CGRect? viewport, PickerPill? pill)
    {
        // Nothing is redrawn when the hovered window, its frame, the viewport and the pill all
        // match the last call, so repeated pointer moves over one window cost no frame.
        bool unchanged = window?.Hwnd == _window?.Hwnd
                      && window?.Frame == _window?.Frame
                      && viewport == _viewport
                      && Equals(pill, _pill);
        if (unchanged) return;

        // The corner radius is measured only when the window changes
        if (window != null && window.Hwnd != _window?.Hwnd)
            _radius = WindowCorners.RadiusPoints(window.Hwnd);

        _window = window;
        _viewport = viewport;
        _pill = pill;
        RequestFrame();
    }

    /// <summary>Closes the panel. While a button is held it first renders blank and closes on
    /// release instead - or after 1.5 s at the latest, should the release never arrive.</summary>
    internal void Close(Action<Action> post)
    {
        if (!_buttonDown) { Hide(); Dispose(); return; }

        // The blank frame shows at once, so the overlay vanishes while the button stays down and
        // the panel waits for the release.
        _blank = true;
        Render();

        bool closed = false;
        // Runs on the first of the release or the timeout; the flag keeps the second caller from
        // hiding and disposing a panel that is already gone.
        void Done()
        {
            if (closed) return;
            closed = true;
            Hide();
            Dispose();
        }

        _onButtonUp = () => post(Done);
        // Fallback for a release that never arrives, posted through the same callback so the close
        // runs where the release would have run it.
        Task.Delay(1500).ContinueWith(_ => post(Done), TaskScheduler.Default);
    }

    protected override void OnMouseMove(OverlayMouse m)
    {
        // Only a panel that takes the mouse drives the picker, and a blanked panel that is waiting
        // to close sends nothing.
        if (_takesMouse && !_blank) _owner.Update(m.Screen);
    }

    protected override void OnMouseDown(OverlayMouse m)
    {
        if (!_takesMouse || _blank) return;

        // Set before the choice is posted, so a Close that this click triggers sees the button
        // held and waits for its release.
        _buttonDown = true;
        // Captured into locals so the posted action uses this press's position.
        CGPoint at = m.Screen;
        WindowPicker owner = _owner;
        if (m.Button == 0)
        {
            _post(() => owner.Clicked(at));
            return;
        }
        if (m.Button == 1) _post(WindowPicker.Cancel);
    }

    protected override void OnMouseUp(OverlayMouse m)
    {
        // Cleared on every release, including one whose press this panel ignored; the close
        // callback runs only when Close set it.
        _buttonDown = false;
        _onButtonUp?.Invoke();
    }

    /// <summary>The hovered window (or, in viewport mode, its scrolling area) washed in the accent
    /// colour and edged with it, with its corners rounded as the window's are, and the label pill
    /// over it. A blank panel draws nothing.</summary>
    protected override void Draw(ID2D1DeviceContext dc)
    {
        if (_blank || _window is not { } window) return;
        CGRect windowPoints = ToPoints(window.Frame);
        CGRect marked = _viewport is { } viewport ? ToPoints(viewport) : windowPoints;
        using (ID2D1PathGeometry outline = Outline(marked, _viewport is null ? null : windowPoints, _radius))
        using (ID2D1SolidColorBrush wash = dc.CreateSolidColorBrush(new Color4(_accent.R, _accent.G, _accent.B, 0.25f)))
        using (ID2D1SolidColorBrush edge = dc.CreateSolidColorBrush(_accent))
        {
            dc.FillGeometry(outline, wash);
            dc.DrawGeometry(outline, edge, 2f);
        }
        if (_pill is { } pill) DrawPill(dc, pill, marked, SizeInPoints, Scale);
    }

    /// <summary>A screen rectangle in pixels, as points relative to this panel.</summary>
    private CGRect ToPoints(CGRect px) =>
        new CGRect((px.X - Frame.X) / Scale, (px.Y - Frame.Y) / Scale, px.Width / Scale, px.Height / Scale);

    /// <summary>A rounded rectangle; with a <paramref name="window"/>, only the corners it shares
    /// with that window are rounded.</summary>
    private static ID2D1PathGeometry Outline(CGRect rect, CGRect? window, double radius)
    {
        // Corners are indexed top-left, top-right, bottom-right, bottom-left, which the figure
        // below follows.
        bool[] rounded = window is { } w
            ? ViewportRules.SharedCorners(rect, w, 1.5)
            : new[] { true, true, true, true };

        // The radius is capped at half the shorter side, so opposite arcs never overlap; a 10 by
        // 40 rectangle allows at most 5.
        double r = Math.Min(radius, Math.Min(rect.Width / 2, rect.Height / 2));
        float topLeft = (float)(rounded[0] ? r : 0);
        float topRight = (float)(rounded[1] ? r : 0);
        float bottomRight = (float)(rounded[2] ? r : 0);
        float bottomLeft = (float)(rounded[3] ? r : 0);
        float left = (float)rect.MinX;
        float top = (float)rect.MinY;
        float right = (float)rect.MaxX;
        float bottom = (float)rect.MaxY;

        ID2D1PathGeometry1 geometry = OverlayGraphics.Factory.CreatePathGeometry();
        using (ID2D1GeometrySink sink = geometry.Open())
        {
            sink.SetFillMode(FillMode.Winding);
            // The figure runs clockwise from the top-left, matching the clockwise sweep in Arc; a
            // corner with radius zero becomes a sharp join.
            sink.BeginFigure(new Vector2(left + topLeft, top), FigureBegin.Filled);
            sink.AddLine(new Vector2(right - topRight, top));
            if (topRight > 0) sink.AddArc(Arc(new Vector2(right, top + topRight), topRight));
            sink.AddLine(new Vector2(right, bottom - bottomRight));
            if (bottomRight > 0) sink.AddArc(Arc(new Vector2(right - bottomRight, bottom), bottomRight));
            sink.AddLine(new Vector2(left + bottomLeft, bottom));
            if (bottomLeft > 0) sink.AddArc(Arc(new Vector2(left, bottom - bottomLeft), bottomLeft));
            sink.AddLine(new Vector2(left, top + topLeft));
            if (topLeft > 0) sink.AddArc(Arc(new Vector2(left + topLeft, top), topLeft));
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
        }
        return geometry;
    }

    private static ArcSegment Arc(Vector2 to, float radius) => new ArcSegment
    {
        Point = to,
        Size = new Vortice.Mathematics.Size(radius, radius),
        RotationAngle = 0f,
        SweepDirection = SweepDirection.Clockwise,
        ArcSize = ArcSize.Small,
    };

    /// <summary>The label pill, centred on the window and kept 8 points inside the panel.</summary>
    private static void DrawPill(ID2D1DeviceContext dc, PickerPill pill, CGRect local, CGSize bounds, double scale)
    {
        string text = pill.String;
        // An empty label draws no pill at all.
        if (text.Length == 0) return;

        IDWriteTextFormat format = Overlay.Draw.Format(12f, FontWeight.Normal, "Segoe UI Variable Text", TextAlignment.Leading);
        using IDWriteTextLayout layout = OverlayGraphics.Write.CreateTextLayout(text, format, 4096f, 1024f);
        using ID2D1SolidColorBrush strong = dc.CreateSolidColorBrush(Overlay.Draw.White(1f));
        using ID2D1SolidColorBrush regular = dc.CreateSolidColorBrush(Overlay.Draw.White(0.8f));
        using ID2D1SolidColorBrush faint = dc.CreateSolidColorBrush(Overlay.Draw.White(0.5f));

        // Each part's range starts where the previous one ended, so the parts must add up to the
        // whole string in order.
        uint start = 0;
        foreach (PickerPill.Part part in pill.Parts)
        {
            var range = new TextRange(start, (uint)part.Text.Length);
            start += (uint)part.Text.Length;
            switch (part.Style)
            {
                case PickerPill.Style.Name:
                    layout.SetFontWeight(FontWeight.SemiBold, range);
                    layout.SetDrawingEffect(strong, range);
                    break;
                case PickerPill.Style.Size:
                    layout.SetDrawingEffect(regular, range);
                    break;
                default:
                    layout.SetDrawingEffect(faint, range);
                    break;
            }
        }

        OverhangMetrics overhang = layout.OverhangMetrics;
        float inset = -overhang.Left;
        // The ink width is the 4096-point layout width widened by both overhangs, which
        // DirectWrite gives relative to that layout box.
        float inkWidth = 4096f + overhang.Right + overhang.Left;
        double cap = SelectionInk.CapHeight("Segoe UI Variable Text", 12f, FontWeight.SemiBold);
        // Vertical padding centres the cap height in the 28-point pill; with a cap height of 9
        // that is 9.5, rounded by CGMath.Rounded.
        double pad = CGMath.Rounded((28 - cap) / 2);
        // The ink width is rounded up to whole pixels at this scale, then both paddings are added.
        double width = Math.Ceiling(inkWidth * scale) / scale + pad * 2;
        double x = CGMath.Rounded(local.MidX - width / 2);
        double y = CGMath.Rounded(local.MidY - 14);
        // Keeps the pill 8 points inside the panel on each side; when the panel is narrower than
        // the pill, the left margin wins.
        x = Math.Max(8, Math.Min(x, bounds.Width - width - 8));
        y = Math.Max(8, Math.Min(y, bounds.Height - 28 - 8));
        var box = new CGRect(x, y, width, 28);
        Overlay.Draw.Fill(dc, box, 8, Overlay.Draw.Black(0.78f));

        var lines = new LineMetrics[1];
        layout.GetLineMetrics(lines, out _);
        // The cap height is centred in the box, so the baseline falls half a cap below its middle
        // and is snapped to the pixel grid.
        double baseline = box.MidY + cap / 2;
        var origin = new Vector2((float)(box.MinX + pad - inset),
            (float)SelectionInk.Snap(baseline - lines[0].Baseline, scale));
        dc.DrawTextLayout(origin, layout, strong, DrawTextOptions.EnableColorFont);
    }
}
