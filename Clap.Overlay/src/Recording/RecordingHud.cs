using System.Numerics;
using Clap.Core;
using Clap.Media.Recording;
using Clap.Overlay.Cards;
using Clap.Platform;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Clap.Overlay.Recording;

/// <summary>
/// The always-on-top pill shown while a clap is recording: a record dot that
/// beats while recording, the time readout, and pause and stop buttons. The drop
/// shadow is drawn in a margin inside the window, so it is never cut, and the
/// bare pill can be dragged.
/// </summary>
public sealed class RecordingHud : AnimatedOverlay
{
    /// <summary>The pill's buttons, for hit testing</summary>
    public enum Element { None, Pause, Stop }

    /// <summary>The glyph drawn inside a circular button</summary>
    private enum Symbol
    {
        Pause,
        Play,
        Stop,
    }

    /// <summary>The drop shadow's blur, opacity and downward offset, in points</summary>
    public const double ShadowRadius = 10;
    public const double ShadowOpacity = 0.35;
    public const double ShadowOffset = 3;

    /// <summary>The dot's lowest opacity and the half period of its beat, in seconds</summary>
    public const double BeatLow = 0.35;
    public const double BeatHalf = 0.8;

    /// <summary>
    /// The surface margin around the pill, so the shadow is not cut
    /// </summary>
    public static double ShadowPad => Math.Ceiling(16.0) + ShadowOffset;



    /// <summary>The record dot's colours</summary>
    public static readonly Color4 Red = Overlay.Draw.Rgba(0xff, 0x45, 0x3a);
    public static readonly Color4 Orange = Overlay.Draw.Rgba(0xff, 0x9f, 0x0a);
    public static readonly Color4 Yellow = Overlay.Draw.Rgba(0xff, 0xd6, 0x0a);

    private static readonly Color4 Background = new Color4(0.1f, 0.1f, 0.1f, 0.94f);

    /// <summary>The time readout's face</summary>
    private static IDWriteTextFormat TimeFormat => Overlay.Draw.Format(13, FontWeight.SemiBold, "Cascadia Mono");

    private readonly Action _onPause;
    private readonly Action _onStop;
    private readonly double _textHeight;
    private Element _hovered = Element.None;
    private Element _pressed = Element.None;
    private CGPoint? _dragFrom;
    private CGPoint _dragOrigin;
    private double _beatStart;

    /// <summary>The pill's layout in points</summary>
    public HudLayout Layout { get; private set; }

    /// <summary>The paused state</summary>
    public bool Paused { get; private set; }

    /// <summary>The near-limit state: the dot goes orange while recording</summary>
    public bool NearLimit { get; private set; }

    /// <summary>The time readout text; an hour in it widens the pill</summary>
    public string TimeText { get; private set; } = "0:00";

    /// <summary>The button tooltip: what it will do</summary>
    public string PauseLabel => Paused ? "Resume Recording" : "Pause Recording";
    public static string StopLabel => "Stop Recording";

    /// <summary>The window's accessibility name: the recording state</summary>
    public string AccessibleName => Paused ? "Recording paused" : "Recording";

    /// <summary>The fill for the dot</summary>
    public Color4 DotColour => Paused ? Yellow : NearLimit ? Orange : Red;

    /// <summary>Whether the dot beats: recording, not paused, motion not reduced
    /// and the window open</summary>
    public bool Beats => !Paused && !Motion.Reduced && !IsClosed;

    /// <summary>The pill's frame on screen</summary>
    public CGRect PillFrame => new CGRect(
        Frame.X + ShadowPad * Scale,
        Frame.Y + ShadowPad * Scale,
        Layout.Width * Scale, 44 * Scale);

    private string _laidOutFor = "";

    private RecordingHud(HudLayout layout, double textHeight, CGPoint origin, double scale, Action onPause, Action onStop)
        : base(origin, new CGSize(layout.Width + 2 * ShadowPad, 44 + 2 * ShadowPad), scale,
              OverlayStyle.NoActivate | OverlayStyle.ExcludeFromCapture, "Recording controls")
    {
        Layout = layout;
        _textHeight = textHeight;
        _laidOutFor = "00:00";
        _onPause = onPause;
        _onStop = onStop;
        _beatStart = FrameClock.Now;
    }

    /// <summary>
    /// Centers the pill near the bottom of <paramref name="monitor"/>'s work area,
    /// shown in front unless <paramref name="shown"/> is false
    /// </summary>
    public static RecordingHud Create(MonitorInfo monitor, Action onPause, Action onStop, bool shown = true)
    {
        // The width of "00:00" is measured once; HudLayout derives every rect from it, so the pill
        // fits up to 59:59 without resizing.
        var size = Overlay.Draw.Measure("00:00", TimeFormat, 10_000);
        var layout = HudLayout.For(size.Width, size.Height);
        var scale = monitor.Scale;
        var work = monitor.WorkArea;
        // The pill's left edge centers it on the work area, and its top sits 68 points above the
        // work area's bottom, in pixels via the monitor scale.
        var point = new CGPoint(
            Math.Round(work.MidX - layout.Width * scale / 2.0),
            Math.Round(work.MaxY - 68 * scale));
        // The window origin is moved up and left by the shadow margin, so the pill itself lands on
        // the computed point.
        var hud = new RecordingHud(layout, size.Height, new CGPoint(point.X - ShadowPad * scale,
            point.Y - ShadowPad * scale), scale, onPause, onStop);
        // Running Update once sets the readout, colours and beat before the first show.
        hud.Update(elapsed: 0, paused: false, nearLimit: false);
        if (shown) hud.ShowFront();
        return hud;
    }

    /// <summary>Shows the pill in front and resumes its animation, or hides it</summary>
    public void SetShown(bool shown)
    {
        if (IsClosed) return;
        if (shown)
        {
            ShowFront();
            Animate();
        }
        else Hide();
    }

    /// <summary>Feed the recording's state: the time readout, the paused state
    /// and the near-limit warning</summary>
    public void Update(double elapsed, bool paused, bool nearLimit)
    {
        if (IsClosed) return;
        TimeText = RecordingRules.Format(elapsed);
        // This only triggers on the first readout longer than "0:00"-style minutes; after that
        // _laidOutFor is eight characters and the pill never narrows again.
        if (TimeText.Length > 5 && _laidOutFor.Length <= 5)
        {
            // An hour in the readout widens the pill once, keeping it centered
            var center = Frame.X + Frame.Width / 2;
            var width = Overlay.Draw.Measure("00:00:00", TimeFormat, 10_000).Width;
            Layout = HudLayout.For(width, _textHeight);
            _laidOutFor = "00:00:00";
            Resize(new CGSize(Layout.Width + 2 * ShadowPad, 44 + 2 * ShadowPad), LayoutScale);
            // The window width in pixels is the layout width plus both shadow margins, times the
            // scale; half of it is subtracted from the old center.
            PlaceAt(new CGPoint(Math.Round(center - (Layout.Width + 2 * ShadowPad) * LayoutScale / 2.0), Frame.Y));
        }
        // A pause change restarts the beat so resuming begins at full opacity rather than
        // mid-fade.
        if (paused != Paused) _beatStart = FrameClock.Now;
        Paused = paused;
        NearLimit = nearLimit;
        Redraw();
        // The beat needs frames driven only while Beats holds; IsAnimating keeps them running
        // while the window is visible.
        if (Beats) Animate();
    }

    /// <summary>
    /// Keeps frames coming for the beat even when no other animation is running, but only while
    /// shown.
    /// </summary>
    public override bool IsAnimating(double now) => base.IsAnimating(now) || (Beats && IsVisible);

    /// <summary>The dot's opacity at the time: a 1.6 second beat from full down
    /// to <see cref="BeatLow"/> and back, eased both ways; steady at full when
    /// the dot does not beat (<see cref="Beats"/>)
    /// </summary>
    public double DotOpacity(double now)
    {
        if (!Beats) return 1;
        // Wrapping the elapsed time into one full beat of 2 × 0.8 = 1.6 s; resetting _beatStart on
        // a pause change makes the beat restart at full opacity.
        var phase = (now - _beatStart) % (2 * BeatHalf);
        // The fraction rises 0→1 over the first half period and falls back 1→0 over the second,
        // e.g. phase 1.2 gives (1.6 − 1.2) / 0.8 = 0.5.
        var fraction = phase < BeatHalf
            ? phase / BeatHalf
            : ((2 * BeatHalf - phase) / BeatHalf);
        var eased = Curve.EaseInEaseOut.Y(fraction);
        // A fraction of 0 gives full opacity and 1 gives BeatLow, so an eased 0.5 gives 1 − 0.65 ×
        // 0.5 = 0.675.
        return 1 - (1 - BeatLow) * eased;
    }

    private CGRect Pill => new CGRect(ShadowPad, ShadowPad, Layout.Width, 44);

    private Element ElementAt(CGPoint p)
    {
        // The layout's button rects are relative to the pill, which sits ShadowPad in from the
        // window's origin.
        var local = new CGPoint(p.X - ShadowPad, p.Y - ShadowPad);
        if (Layout.Stop.Contains(local)) return Element.Stop;
        if (Layout.Pause.Contains(local)) return Element.Pause;
        return Element.None;
    }

    /// <summary>
    /// Only the pill takes the pointer; clicks on the transparent shadow margin pass through to
    /// whatever is below.
    /// </summary>
    protected override bool HitTest(CGPoint p) => Pill.Contains(p);

    /// <summary>Fires the pause or stop action; no element is a no-op</summary>
    public void Press(Element element)
    {
        switch (element)
        {
            case Element.Pause: _onPause(); break;
            case Element.Stop: _onStop(); break;
        }
    }

    /// <summary>
    /// Feeds a pointer event at <paramref name="p"/>, in points within the window
    /// </summary>
    public void Simulate(string kind, CGPoint p)
    {
        // The screen point is the window origin plus the local point scaled to pixels, matching
        // what real events carry.
        var screen = new CGPoint(Frame.X + p.X * Scale, Frame.Y + p.Y * Scale);
        var mouse = new OverlayMouse(p, screen, 0, false, false, false, 1, 0);
        switch (kind)
        {
            case "move": OnMouseMove(mouse); break;
            case "down": OnMouseDown(mouse); break;
            case "up": OnMouseUp(mouse); break;
            case "leave": OnMouseLeave(); break;
            default: throw new ArgumentException("unknown pointer event " + kind);
        }
    }

    protected override void OnMouseMove(OverlayMouse m)
    {
        if (IsClosed) return;
        if (_dragFrom is { } from)
        {
            // The new origin is the origin at press plus the pointer's screen delta; screen
            // coordinates keep this stable while the window itself moves.
            PlaceAt(new CGPoint(_dragOrigin.X + m.Screen.X - from.X, _dragOrigin.Y + m.Screen.Y - from.Y));
            return;
        }
        var element = ElementAt(m.Point);
        if (element != _hovered)
        {
            _hovered = element;
            Redraw();
        }
    }

    protected override void OnMouseLeave()
    {
        if (_hovered == Element.None) return;
        _hovered = Element.None;
        Redraw();
    }

    protected override void OnMouseDown(OverlayMouse m)
    {
        // Only the primary button (0) presses or drags; other buttons are ignored.
        if (IsClosed || m.Button != 0) return;
        var element = ElementAt(m.Point);
        if (element != Element.None)
        {
            // A press on a button records it and never starts a drag.
            _pressed = element;
            return;
        }
        // Start a drag from the bare pill only; the screen point is in screen
        // coordinates & the window's origin is too, so the move is the delta
        _dragFrom = m.Screen;
        _dragOrigin = new CGPoint(Frame.X, Frame.Y);
    }

    protected override void OnMouseUp(OverlayMouse m)
    {
        if (IsClosed || m.Button != 0) return;
        // Releasing always ends a drag, whether or not one was started.
        _dragFrom = null;
        var pressed = _pressed;
        _pressed = Element.None;
        // The action fires only when the release lands on the same button that was pressed, so
        // dragging off a button cancels it.
        if (pressed != Element.None && ElementAt(m.Point) == pressed) Press(pressed);
    }

    protected override void Draw(ID2D1DeviceContext dc)
    {
        var pill = Pill;
        var radius = pill.Height / 2;
        // Only the pill casts the drop shadow.
        CardGraphics.DrawShadow(dc, pill, radius, ShadowRadius, ShadowOpacity,
            new CGPoint(0, ShadowOffset), Scale);
        Overlay.Draw.Fill(dc, pill, radius, Background);
        // The half-point hairline is inset by a quarter point so it lies fully inside the pill's
        // edge.
        Overlay.Draw.Stroke(dc, pill.InsetBy(0.25, 0.25), radius - 0.25, Overlay.Draw.White(0.18f), 0.5f);

        // The layout's rects are relative to the pill's origin.
        var local = new CGPoint(pill.X, pill.Y);
        var dot = Layout.Dot.OffsetBy(local.X, local.Y);
        var colour = DotColour;
        // The beat rides in the dot's alpha
        Overlay.Draw.Circle(dc, new CGPoint(dot.MidX, dot.MidY), 4,
            new Color4(colour.R, colour.G, colour.B, (float)DotOpacity(Now)));

        var time = Layout.Time.OffsetBy(local.X, local.Y);
        // Dimmed while paused
        Overlay.Draw.Text(dc, TimeText, TimeFormat, new CGPoint(time.X, time.Y),
            Overlay.Draw.White(Paused ? 0.6f : 1f), 10000, 1);

        DrawButton(dc, Layout.Pause.OffsetBy(local.X, local.Y),
            Paused ? Symbol.Play : Symbol.Pause,
            Overlay.Draw.White(0.14f), _hovered == Element.Pause);
        DrawButton(dc, Layout.Stop.OffsetBy(local.X, local.Y), Symbol.Stop,
            Red, _hovered == Element.Stop);
    }

    /// <summary>A button is a tinted circle with the symbol drawn white over its
    /// center; hover brightens the tint</summary>
    private static void DrawButton(ID2D1DeviceContext dc, CGRect r, Symbol symbol, Color4 tint, bool hovering)
    {
        // Blend moves each channel, alpha included, 18% of the way toward 1, so the hover tint is
        // lighter and more opaque.
        var fill = hovering ? Blend(tint, 0.18f) : tint;
        Overlay.Draw.Circle(dc, new CGPoint(r.MidX, r.MidY), r.Width / 2, fill);
        var center = new CGPoint(r.MidX, r.MidY);
        switch (symbol)
        {
            case Symbol.Stop:
                // The 9×9 stop square is centered on the button with corners of radius 1.5.
                Overlay.Draw.Fill(dc, new CGRect(center.X - 4.5, center.Y - 4.5, 9, 9), 1.5,
                    Overlay.Draw.White(1));
                break;
            // two bars 3 wide, 10 tall, the gap 2, top at center y - 5
            case Symbol.Pause:
                Overlay.Draw.Fill(dc, new CGRect(center.X - 4, center.Y - 5, 3, 10), 1, Overlay.Draw.White(1));
                Overlay.Draw.Fill(dc, new CGRect(center.X + 1, center.Y - 5, 3, 10), 1, Overlay.Draw.White(1));
                break;
            case Symbol.Play:
                using (var geometry = OverlayGraphics.Factory.CreatePathGeometry())
                {
                    using (var sink = geometry.Open())
                    {
                        // A right-pointing triangle, 9 wide and 11 tall, shifted right of center
                        // so it looks optically centered.
                        sink.BeginFigure(new Vector2((float)center.X - 3.5f, (float)center.Y - 5.5f), FigureBegin.Filled);
                        sink.AddLine(new Vector2((float)center.X + 5.5f, (float)center.Y));
                        sink.AddLine(new Vector2((float)center.X - 3.5f, (float)center.Y + 5.5f));
                        sink.EndFigure(FigureEnd.Closed);
                        sink.Close();
                    }
                    using var glyph = dc.CreateSolidColorBrush(Overlay.Draw.White(1));
                    dc.FillGeometry(geometry, glyph);
                }
                break;
        }
    }

    private static Color4 Blend(Color4 c, float f) =>
        new Color4(c.R + (1 - c.R) * f, c.G + (1 - c.G) * f, c.B + (1 - c.B) * f, c.A + (1 - c.A) * f);
}
