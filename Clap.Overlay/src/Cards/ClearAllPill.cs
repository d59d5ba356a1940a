namespace Clap.Overlay.Cards;

using Clap.Core;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

/// <summary>
/// The Clear-all pill floating above a stack of two or more toasts, in its own window: pressing it clears the stack.
/// </summary>
public sealed class ClearAllPill : AnimatedOverlay
{
    public static readonly CGSize Size = new(96, 26);
    private bool _down;

    internal ClearAllPill(CGPoint topLeft, double scale)
        : base(topLeft, Size, scale, CardStack.Style, "Clap Clear all")
    {
    }

    /// <summary>Drives a synthetic press (<c>"down"</c>) or release (<c>"up"</c>) at a point in window coordinates.</summary>
    public void Simulate(string kind, CGPoint p)
    {
        // The window point is turned into screen pixels by scaling it and adding the frame's
        // origin.
        var m = new OverlayMouse(p, new CGPoint(Frame.X + p.X * Scale, Frame.Y + p.Y * Scale), 0, false, false, false, 1, 0);
        if (kind == "down") OnMouseDown(m);
        else if (kind == "up") OnMouseUp(m);
    }

    /// <summary>
    /// Only a left-button press arms the pill.
    /// </summary>
    protected override void OnMouseDown(OverlayMouse m) => _down = m.Button == 0;

    /// <summary>A release over the pill that pressed it clears the stack.</summary>
    protected override void OnMouseUp(OverlayMouse m)
    {
        var pressed = _down;
        _down = false;
        if (pressed && m.Button == 0 && new CGRect(0, 0, Size.Width, Size.Height).Contains(m.Point)) CardStack.ClearAll();
    }

    /// <summary>A dark pill with "Clear all" centred in it, fading with the window's alpha.</summary>
    protected override void Draw(ID2D1DeviceContext dc)
    {
        var alpha = (float)Math.Clamp(Alpha.Value(Now), 0, 1);
        if (alpha <= 0.001) return;
        var pill = new CGRect(0, 0, Size.Width, Size.Height);
        var shade = _down ? 0.2f : 0.1f;
        Overlay.Draw.Fill(dc, pill, pill.Height / 2, new Color4(shade, shade, shade, 0.92f * alpha));
        Overlay.Draw.Stroke(dc, pill.InsetBy(0.25, 0.25), pill.Height / 2 - 0.25, Overlay.Draw.White(0.18f * alpha), 0.5f);
        var format = Overlay.Draw.Format(12f, FontWeight.Medium, Overlay.Draw.UiFont, TextAlignment.Center);
        using var layout = OverlayGraphics.Write.CreateTextLayout("Clear all", format, (float)pill.Width, (float)pill.Height);
        var h = layout.Metrics.Height;
        CardGraphics.DrawLayout(dc, layout, new CGPoint(0, (pill.Height - h) / 2), Overlay.Draw.White(alpha));
    }
}
