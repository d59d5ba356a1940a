/*
 * Provides a shelf pill button that can turn a drag into a custom action, a tooltip that follows
 * hovered buttons, and a toast for short status messages. Outside code drives the tooltip through
 * Hover, which takes the text from a PadIconButton, PadSwatch or ShelfButton and uses two
 * PadTimers to delay showing and hiding. Show places the box relative to the hovered view inside
 * the tooltip's parent. Size and DrawSelf measure with the same fonts, so the box fits its text.
 * The toast sizes itself to its message, fades in, and starts a timer that fades it out.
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
/// The shelf's pill button: either a titled pill or an icon-only square, tinted on hover and press,
/// accent-filled when prominent. A press dragged past 4 pt is handed to <see cref="OnDrag"/>.
/// </summary>
public sealed class ShelfButton : PadView
{
    /// <summary>
    /// This is the fixed height of every shelf button, and also the side of the icon-only square.
    /// </summary>
    public const double Height = 28;

    /// <summary>
    /// Holds where the current press began. It is null before any press and after the drag has been
    /// handed off.
    /// </summary>
    private CGPoint? _downAt;

    public ShelfButton(string? title, PadIcon? icon, string label, bool prominent = false, double? width = null)
        : base(default(CGRect))
    {
        Title = title;
        Icon = icon;
        // The accessible label prefers the title, while the label argument is always used as the
        // tooltip.
        Label = title ?? label;
        Tooltip = label;
        Prominent = prominent;
        Role = "button";
        Frame = new CGRect(0, 0, width ?? Height, Height); // square when no width is given
        CursorShape = StandardCursors.Hand;
    }

    public string? Title { get; private set; }

    /// <summary>The icon-only button's glyph.</summary>
    public PadIcon? Icon { get; }
    public string Tooltip { get; }
    public bool Prominent { get; }
    public Action? OnDrag { get; set; }

    /// <summary>
    /// Keeps Label in step with the visible title and repaints.
    /// </summary>
    public void SetTitle(string t) { Title = t; Label = t; Invalidate(); }

    protected override void DrawSelf(PadGraphics g)
    {
        bool dark = g.Dark;
        CGRect b = Bounds;
        if (Prominent) // opaque accent pill, blended towards white (dark) or black (light) on hover and press
        {
            // A blend factor of 0, 0.10 or 0.2 moves the accent toward white or black. The alpha
            // is forced to 1 on the next line so the pill stays opaque.
            Color4 tint = PadColors.Blend(PadTheme.Accent(dark), dark ? White() : Black(), Pressed ? 0.2 : Hovering ? 0.10 : 0);
            Overlay.Draw.Fill(g.Context, b, b.Height / 2, new(tint.R, tint.G, tint.B, 1));
        }
        else
        {
            // These are the idle, hover and press washes. Light mode uses 70% of each, so hover
            // 0.18 becomes 0.126 black.
            double k = Pressed ? 0.24 : Hovering ? 0.18 : 0.11;
            Overlay.Draw.Fill(g.Context, b, b.Height / 2, dark ? White(k) : Black(k * 0.7));
        }

        Color4 ink = Prominent ? PadTheme.OnAccent(dark) : dark ? White(0.92) : Black(0.82);
        if (Title is string title)
        {
            IDWriteTextFormat face = Overlay.Draw.Format(12.5f, FontWeight.SemiBold, "Segoe UI Variable Text", TextAlignment.Center);
            using IDWriteTextLayout layout = OverlayGraphics.Write.CreateTextLayout(title, face, (float)b.Width, (float)b.Height);
            layout.ParagraphAlignment = ParagraphAlignment.Center;
            using var ch = g.Context.CreateSolidColorBrush(ink);
            g.Context.DrawTextLayout(Vector2.Zero, layout, ch, DrawTextOptions.EnableColorFont);
        }
        // If both a title and an icon are given, both are drawn, with the icon centered over the
        // bounds.
        Icon?.Draw(g.Context, b.Center, ink); // icon-only variant — PadIconButton's glyph, on a button
    }

    /// <summary>
    /// Always claims the press and records its start point for MouseDragged.
    /// </summary>
    public override bool MouseDown(PadMouse m) { _downAt = m.Point; return true; }

    // Crossing the 4 pt threshold hands the press to OnDrag.
    public override void MouseDragged(PadMouse m)
    {
        // Nothing happens without a recorded press or an OnDrag handler, or while the pointer
        // stays within 4 pt of the start. A move of exactly 4 pt still does not count as a drag.
        if (_downAt is not { } down || OnDrag is null || down.DistanceTo(m.Point) <= 4) return;
        // This is cleared before OnDrag is called, so one press fires OnDrag at most once.
        _downAt = null;
        OnDrag();
    }
}

/// <summary>The pad's tooltip: a dark rounded box above the pointed button (below a shelf button),
/// shown after a short delay with an ease-out fade and faded out after a brief linger.</summary>
public sealed class PadTooltip : PadView
{
    private PadTimer? _show;
    private PadTimer? _hide;
    private (string Name, string Shortcut) _text;

    public PadTooltip() : base(default(CGRect))
    {
        PassesThrough = true;
        SetAlpha(0);
        Role = "tooltip";
    }

    public bool IsShowing { get; private set; }

    public void Hover(PadView? v, bool inside)
    {
        // Icon buttons and swatches supply a name and shortcut, while a shelf button supplies only
        // its Tooltip with no shortcut. Any other view, or one without hover text, takes the hide
        // branch.
        var text = (v as PadIconButton)?.HoverText ?? (v as PadSwatch)?.HoverText
            ?? (v as ShelfButton is { } sb ? (sb.Tooltip, default(string?)) : ((string, string?)?)null);
        if (inside && text is { } t)
        {
            _hide?.Invalidate();
            _show?.Invalidate();
            // When the tooltip is already up, moving to another button re-points it at once
            // instead of waiting for the delay.
            if (IsShowing) { Show(t, v!); return; } // already up: just re-point
            _show = new PadTimer(0.4, () => Show(t, v!), false);
        }
        else
        {
            _show?.Invalidate();
            _hide?.Invalidate();
            // Leaving waits 0.08 before hiding. Entering an adjacent button invalidates this timer
            // and re-points the visible tooltip instead.
            _hide = new PadTimer(0.08, Hide, false);
        }
    }

    private void Show((string Name, string? Shortcut) text, PadView over)
    {
        // Showing is skipped if the tooltip has no parent, or if the target is no longer shown or
        // belongs to a different view tree.
        if (Parent is null || !over.IsShown || !ReferenceEquals(over.Root, Root)) return;
        _text = text;
        CGSize size = Size();
        CGRect r = over.FrameIn(Parent);
        // This centers the box on the target and clamps it to stay 8 pt inside the parent's width.
        // Math.Max keeps the upper bound at least 8, so a box wider than the parent pins to x = 8.
        // Example: with a 300 pt parent, a 100 pt box and a target centered at 280, x = 230 clamps
        // to 192.
        double x = Math.Clamp(r.MidX - size.Width / 2, 8, Math.Max(8, Parent.Frame.Width - size.Width - 8));
        // Shelf buttons get the tooltip 10 pt below them; all other views get it 10 pt above.
        double y = over is ShelfButton ? r.MaxY + 10 : r.MinY - 10 - size.Height;
        Frame = new CGRect(x, y, size.Width, size.Height);
        // Re-pointing a tooltip that is already visible uses a quicker fade.
        FadeTo(1, IsShowing ? 0.1 : 0.14, TimingCurve.EaseOut);
        IsShowing = true;
        Label = text.Name;
    }

    private CGSize Size()
    {
        IDWriteTextFormat name = Overlay.Draw.Format(11.5f, FontWeight.Medium, "Segoe UI Variable Text");
        double w = Overlay.Draw.Measure(_text.Name, name).Width;
        // The shortcut is measured with the same three leading spaces DrawSelf draws, so the gap
        // is counted in the width.
        if (_text.Shortcut is { } s) w += Overlay.Draw.Measure("   " + s, Overlay.Draw.Format(10.5f, FontWeight.SemiBold, "Cascadia Mono")).Width;
        // The height comes from a fixed sample string rather than the name, so every tooltip has
        // the same height.
        double h = Overlay.Draw.Measure("Ag", name).Height;
        // After rounding up, this adds 9 pt of padding on each side and 4 pt above and below.
        return new(Math.Ceiling(w) + 18, Math.Ceiling(h) + 8);
    }

    /// <summary>
    /// Invalidates both pending timers and hides at once, skipping the 0.08 delay.
    /// </summary>
    public void HideNow() { _show?.Invalidate(); _hide?.Invalidate(); Hide(); }

    private void Hide()
    {
        // This guard keeps repeated hides from restarting the fade.
        if (!IsShowing) return;
        IsShowing = false;
        FadeTo(0, 0.1);
    }

    protected override void DrawSelf(PadGraphics g)
    {
        CGRect b = Bounds;
        Overlay.Draw.Fill(g.Context, b, 7, Rgb(0.08, 0.08, 0.08, 0.94));
        Overlay.Draw.Stroke(g.Context, b.InsetBy(0.25, 0.25), 6.75, White(0.12), 0.5f);
        IDWriteTextFormat name = Overlay.Draw.Format(11.5f, FontWeight.Medium, "Segoe UI Variable Text");
        CGSize ns = Overlay.Draw.Measure(_text.Name, name);
        // The name is centered vertically. The shortcut starts right after the name's width and is
        // centered on the name's line, nudged 0.5 pt down.
        double y = (b.Height - ns.Height) / 2;
        Overlay.Draw.Text(g.Context, _text.Name, name, new(9, y), White(), 10000f, 1f);
        if (_text.Shortcut is { } s)
        {
            IDWriteTextFormat mono = Overlay.Draw.Format(10.5f, FontWeight.SemiBold, "Cascadia Mono");
            CGSize ms = Overlay.Draw.Measure("   " + s, mono);
            Overlay.Draw.Text(g.Context, "   " + s, mono, new(9 + ns.Width, y + (ns.Height - ms.Height) / 2 + 0.5),
                White(0.5), 10000f, 1f);
        }
    }
}

/// <summary>
/// The toast: a centered pill over the canvas that fades in, holds and fades out.
/// </summary>
public sealed class PadToast : PadView
{
    private PadTimer? _hide;

    public string Text { get; private set; } = "";

    public PadToast() : base(default(CGRect))
    {
        PassesThrough = true;
        SetAlpha(0);
        // The toast starts transparent and hidden, and Show unhides it.
        Hidden = true;
        Role = "status";
    }

    /// <summary>Show <paramref name="text"/> centered at <paramref name="x"/> just above <paramref name="y"/>.</summary>
    public void Show(string text, double x, double y, double seconds = 1.6)
    {
        Text = text;
        Label = text;
        IDWriteTextFormat face = Overlay.Draw.Format(12.5f, FontWeight.SemiBold, "Segoe UI Variable Text");
        // The width is the text width rounded up plus 14 pt on each side. The pill is 30 pt tall,
        // with its bottom edge at y.
        double w = Math.Ceiling(Overlay.Draw.Measure(text, face).Width) + 28;
        CGRect frame = new(CGMath.Rounded(x - w / 2), y - 30, w, 30);
        // A new message invalidates the pending fade-out of the previous one, so the new hold time
        // starts fresh.
        _hide?.Invalidate();
        Hidden = false;
        Frame = frame;
        FadeTo(1, 0.18, TimingCurve.EaseOut);
        _hide = new PadTimer(seconds, () => FadeTo(0, 0.25), false);
    }

    protected override void DrawSelf(PadGraphics g)
    {
        CGRect b = Bounds;
        // The colors invert the theme: a light pill with dark text in dark mode, and a dark pill
        // with white text in light mode.
        Overlay.Draw.Fill(g.Context, b, b.Height / 2, g.Dark ? Rgb(0.96, 0.96, 0.96, 0.97) : Rgb(0.10, 0.10, 0.10, 0.94));
        IDWriteTextFormat face = Overlay.Draw.Format(12.5f, FontWeight.SemiBold, "Segoe UI Variable Text", TextAlignment.Center);
        using IDWriteTextLayout layout = OverlayGraphics.Write.CreateTextLayout(Text, face, (float)b.Width, (float)b.Height);
        layout.ParagraphAlignment = ParagraphAlignment.Center;
        using var tb = g.Context.CreateSolidColorBrush(g.Dark ? Rgb(0.08, 0.08, 0.08) : White());
        g.Context.DrawTextLayout(Vector2.Zero, layout, tb, DrawTextOptions.EnableColorFont);
    }
}
