/*
 * Defines the pad's small views: a round icon button, a color swatch, a text label and a text
 * button. Each sets its Label, Role, Frame and cursor in its constructor and paints itself in
 * DrawSelf. Drawing reads g.Dark to choose between white-based and black-based inks, and uses the
 * view's Hovering, Pressed and Enabled state to set how strong the wash is. When the icon button
 * has a menu, a timer started on press decides between a click and a held press that opens the
 * menu. PadTextButton owns a PadLabel child and resizes it to its own bounds each time it draws.
 */
using System.Numerics;
using Clap.Core;
using Clap.Overlay;
using Clap.Overlay.Drawer;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using static Clap.Overlay.Scratch.PadColors;

namespace Clap.Overlay.Scratch;

/// <summary>
/// One round icon button (the Figma "IconButton"): a 36 pt circle by default, a wash on hover,
/// a filled accent disc while it's on.
/// </summary>
public class PadIconButton : PadView
{
    public PadIcon Icon { get; set; }
    public (string Name, string Shortcut)? HoverText { get; set; }

    /// <summary>
    /// The setter returns early when the value is unchanged, so Changed() runs only on a real
    /// toggle.
    /// </summary>
    public bool IsOn { get => _on; set { if (_on == value) return; _on = value; Changed(); } }
    private bool _on;

    public bool HasMenu { get; set; }
    public Action? OnMenu { get; set; }

    public PadIconButton(PadIcon icon, string label, double size = 36)
        : base(default(CGRect))
    {
        Icon = icon;
        Label = label;
        Role = "button";
        Frame = new CGRect(0, 0, size, size);
        CursorShape = StandardCursors.Hand;
    }

    protected override void DrawSelf(PadGraphics g)
    {
        bool dark = g.Dark;
        CGRect b = Bounds;

        // Being on takes precedence over hover, and a hovered but disabled button gets no wash.
        // Null means no disc is drawn at all. Pressing deepens the hover wash, for example from
        // 0.10 to 0.16 alpha in dark mode.
        Color4? fill =
            IsOn ? PadTheme.Accent(dark) :
            (Hovering && Enabled) ? (dark ? White(Pressed ? 0.16 : 0.10) : Black(Pressed ? 0.10 : 0.06)) : (Color4?)null;
        // A corner radius of half the height turns the square bounds into a circle.
        if (fill is Color4 f) Overlay.Draw.Fill(g.Context, b, b.Height / 2, f);

        Color4 ink = IsOn ? PadTheme.OnAccent(dark) : dark ? White(0.88) : Black(0.78);
        // Disabled ink keeps its color but scales its alpha, so dark-mode 0.88 becomes 0.264.
        if (!Enabled) ink = PadColors.Times(ink, 0.3);
        Icon.Draw(g.Context, b.Center, ink);

        if (HasMenu)
        {
            // The chevron is centered horizontally, 7.2 pt above the bottom edge. The three points
            // below form a downward V that is 5 pt wide and 2.2 pt deep.
            float x = (float)(b.MidX), y = (float)(b.MaxY - 7.2);
            // The chevron's alpha is a fraction of the ink alpha: strongest when on, then when
            // hovered, then idle.
            using var chev = g.Context.CreateSolidColorBrush(PadColors.Times(ink, IsOn ? 0.85 : Hovering ? 0.75 : 0.45));
            using var style = OverlayGraphics.Factory.CreateStrokeStyle(new StrokeStyleProperties { StartCap = CapStyle.Round, EndCap = CapStyle.Round, LineJoin = LineJoin.Round });
            using var path = OverlayGraphics.Factory.CreatePathGeometry();
            using (var sink = path.Open())
            {
                sink.BeginFigure(new(x - 2.5f, y), FigureBegin.Hollow);
                sink.AddLine(new(x, y + 2.2f));
                sink.AddLine(new(x + 2.5f, y));
                sink.EndFigure(FigureEnd.Open);
                sink.Close();
            }
            g.Context.DrawGeometry(path, chev, 1.4f, style);
        }
    }

    public override bool MouseDown(PadMouse m)
    {
        if (!Enabled) return false;
        // This is reset on every press so that a previous held-open press cannot swallow this
        // release.
        _heldOpen = false;
        // On menu buttons, button 1 opens the menu directly and returns false without starting the
        // hold timer.
        if (m.Button == 1) { if (HasMenu) OnMenu?.Invoke(); return false; }
        // On the menu buttons a click and a held press are different actions:
        // a click activates the button; holding it opens the menu instead.
        if (!HasMenu) return true;
        // Any earlier hold timer is invalidated before a new one is created, so at most one hold
        // is pending.
        _hold?.Invalidate();
        // The callback checks Pressed, so a press that has already ended does nothing. Otherwise
        // it marks the press as held and opens the menu, and MouseUp later reads that mark to skip
        // the click.
        _hold = new PadTimer(0.32, () => { if (Pressed) { _heldOpen = true; OnMenu?.Invoke(); } }, false);
        return true;
    }

    public override void MouseUp(PadMouse m)
    {
        _hold?.Invalidate();
        _hold = null;
        // A press that already opened the menu by holding ends here, with no Click and no second
        // OnMenu.
        if (_heldOpen) { _heldOpen = false; return; }
        // Releasing outside the bounds cancels the press.
        if (!Enabled || !Contains(m.Point)) return;
        // On a menu button, the release opens the menu instead of clicking when the button is on,
        // or when the point is within 11 pt of the bottom edge and less than 10 pt from the
        // vertical center line. For 36 pt bounds starting at 0, that zone is y > 25 and 8 < x <
        // 28.
        if (HasMenu && (IsOn || (m.Point.Y > Bounds.MaxY - 11 && Math.Abs(m.Point.X - Bounds.MidX) < 10)))
            OnMenu?.Invoke();
        else
            Click();
    }

    private PadTimer? _hold;
    private bool _heldOpen;
}

/// <summary>A 26 pt color disc in the menu's first row; selected gets a ring.</summary>
public sealed class PadSwatch : PadView
{
    private Color4? _color;

    /// <summary>
    /// Unlike IsSelected, this setter invalidates even when the same color is assigned again.
    /// </summary>
    public Color4? Color { get => _color; set { _color = value; Invalidate(); } }
    public (string Name, string Shortcut)? HoverText { get; set; }

    public bool IsSelected { get => _selected; set { if (_selected == value) return; _selected = value; Invalidate(); } }
    private bool _selected;

    public bool IsCustom { get; set; }

    public PadSwatch(Color4? color, string label)
        : base(default(CGRect))
    {
        Color = color;
        Label = label;
        Role = "radio";
        Frame = new CGRect(0, 0, 26, 26);
        CursorShape = StandardCursors.Hand;
    }

    protected override void DrawSelf(PadGraphics g)
    {
        ID2D1DeviceContext ctx = g.Context;
        CGRect b = Bounds;
        bool dark = g.Dark;
        if (IsSelected)
            Overlay.Draw.Stroke(ctx, b.InsetBy(1.5, 1.5), b.Width / 2 - 1.5, dark ? White(1) : Black(0.75), 2);
        // On 26 pt bounds, the three insets give a 14 pt disc when selected (leaving room for the
        // ring), 18 pt when hovered, and 16 pt otherwise.
        int inset = IsSelected ? 6 : Hovering ? 4 : 5;
        CGRect disc = b.InsetBy(inset, inset);
        // A custom swatch with no color yet shows a hue wheel instead of a flat disc.
        if (IsCustom && Color is null)
        {
            // 24 pie slices around the hue circle.
            CGPoint c = disc.Center;
            double r = disc.Width / 2;
            using var brush = ctx.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 1f));
            const int n = 24;
            for (int i = 0; i < n; i++)
            {
                // Subtracting π/2 makes slice 0 start at the top. The end angle uses i + 1.05, so
                // each slice runs 5% past the start of the next one.
                double a0 = i * (2 * Math.PI) / n - Math.PI / 2;
                double a1 = (i + 1.05) * (2 * Math.PI) / n - Math.PI / 2;
                // The hue steps by 1/24 per slice, at saturation 0.75 and full brightness.
                brush.Color = Hsb(i / (double)n, 0.75, 1);
                using var path = OverlayGraphics.Factory.CreatePathGeometry();
                using (var sink = path.Open())
                {
                    sink.BeginFigure(new((float)c.X, (float)c.Y), FigureBegin.Filled);
                    sink.AddLine(new((float)(c.X + r * Math.Cos(a0)), (float)(c.Y + r * Math.Sin(a0))));
                    sink.AddArc(new ArcSegment(new((float)(c.X + r * Math.Cos(a1)), (float)(c.Y + r * Math.Sin(a1))), new((float)r, (float)r),
                        0, SweepDirection.Clockwise, ArcSize.Small));
                    sink.EndFigure(FigureEnd.Closed);
                    sink.Close();
                }
                ctx.FillGeometry(path, brush);
            }
        }
        else Overlay.Draw.Circle(ctx, disc.Center, disc.Width / 2, Color ?? Rgb(0.5, 0.5, 0.5));
        Overlay.Draw.Stroke(ctx, disc, disc.Width / 2, dark ? White(0.25) : Black(0.15), 0.5f);
    }

    /// <summary>HSB → RGB.</summary>
    public static Color4 Hsb(double h, double s, double v)
    {
        // This wraps h into [0,1) even for negative input, so -0.25 becomes 0.75. It then scales h
        // to the six sectors [0,6), so 0.75 becomes 4.5.
        h = ((h % 1) + 1) % 1 * 6;
        int i = (int)Math.Floor(h);
        double f = h - i, p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        (double rr, double gg, double bb) = i switch { 0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t), 3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q) };
        return new((float)rr, (float)gg, (float)bb, 1);
    }
}

/// <summary>A text run on the pad.</summary>
public sealed class PadLabel : PadView
{
    private string _text = "";

    public Color4 DarkColor { get; set; } = White(0.88);

    public Color4 LightColor { get; set; } = Black(0.78);

    public TextAlignment Alignment { get; set; } = TextAlignment.Center;

    public PadLabel(string text, IDWriteTextFormat format) : base(default(CGRect))
    {
        Text = text;
        Format = format;
        PassesThrough = true;
        Role = "text";
    }

    /// <summary>
    /// Label mirrors the text, and assigning the same text skips the invalidate.
    /// </summary>
    public string Text { get => _text; set { if (_text == value) return; _text = value; Label = value; Invalidate(); } }
    public IDWriteTextFormat Format { get; set; }

    public CGSize Measure() => Overlay.Draw.Measure(Text, Format);

    protected override void DrawSelf(PadGraphics g)
    {
        using IDWriteTextLayout layout = OverlayGraphics.Write.CreateTextLayout(Text, Format, (float)Frame.Width, (float)Frame.Height);
        layout.TextAlignment = Alignment;
        layout.ParagraphAlignment = ParagraphAlignment.Center;
        using var brush = g.Context.CreateSolidColorBrush(g.Dark ? DarkColor : LightColor);
        g.Context.DrawTextLayout(Vector2.Zero, layout, brush, DrawTextOptions.EnableColorFont);
    }
}

/// <summary>A text button: a label over a pill wash that shows on hover.</summary>
public sealed class PadTextButton : PadView
{
    private readonly PadLabel _label;

    public PadTextButton(string text, IDWriteTextFormat format, string label) : base(default(CGRect))
    {
        _label = new PadLabel(text, format);
        Add(_label);
        Label = label;
        Role = "button";
        CursorShape = StandardCursors.Hand;
    }

    public string Text { get => _label.Text; set => _label.Text = value; }

    protected override void DrawSelf(PadGraphics g)
    {
        // The child label is resized to the button's bounds on every draw, so the text follows
        // whatever frame the button is given.
        _label.Frame = Bounds;
        // Without hover, only the label shows and no wash is drawn.
        if (!Hovering) return;
        bool dark = g.Dark;
        Overlay.Draw.Fill(g.Context, Bounds, Bounds.Height / 2, dark ? White(Pressed ? 0.16 : 0.10) : Black(Pressed ? 0.10 : 0.06));
    }
}
