namespace Clap.Overlay.Cards;

using Clap.Core;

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
        var m = new OverlayMouse(p, new CGPoint(Frame.X + p.X * Scale, Frame.Y + p.Y * Scale), Buttons.Left);
        if (kind == "down") OnMouseDown(m);
        else if (kind == "up") OnMouseUp(m);
    }

    /// <summary>
    /// Only a left-button press arms the pill.
    /// </summary>
    protected override void OnMouseDown(OverlayMouse m) => _down = m.Button == Buttons.Left;
}
