namespace Clap.Overlay.Cards;

using Clap.Core;
using Vortice.Direct2D1;

/// <summary>
/// The card shadow window: a single click-through window behind the whole stack that draws the shadow of every card, so the
/// card windows themselves draw none.
/// </summary>
public sealed class CardShadows : AnimatedOverlay
{
    public const double BlurRadius = 16;
    public const double Opacity = 0.4;
    public const double OffsetY = 4;

    /// <summary>
    /// The frame is given in pixels and the base takes the size in points, hence the division by
    /// scale.
    /// </summary>
    internal CardShadows(CGRect framePixels, double scale)
        : base(framePixels.Origin, new CGSize(framePixels.Width / scale, framePixels.Height / scale), scale,
            CardStack.Style | OverlayStyle.ClickThrough, "Clap card shadows")
    {
    }

    /// <summary>
    /// The window's frame in pixels: the strip of the work area along its right edge that holds
    /// the card column, the Clear-all pill above it and the shadows' blur around them.
    /// </summary>
    public static CGRect Column(CGRect workAreaPixels, double scale)
    {
        var width = Math.Ceiling((CardLayout.Margin + CardLayout.Size.Width + BlurRadius) * scale);
        return new CGRect(workAreaPixels.MaxX - width, workAreaPixels.Y, width, workAreaPixels.Height);
    }

    /// <summary>Each card's and the pill's shadow where the window stands in this frame, faded
    /// with it.</summary>
    protected override void Draw(ID2D1DeviceContext dc)
    {
        var now = Now;
        foreach (var caster in CardStack.ShadowCasters())
        {
            if (caster.IsClosed || !caster.IsVisible) continue;
            var alpha = Math.Clamp(caster.Alpha.Value(now), 0, 1);
            if (alpha <= 0.001) continue;
            // Where the clock puts the window this frame, in this window's points.
            var rect = new CGRect((Math.Round(caster.X.Value(now)) - Frame.X) / Scale, (Math.Round(caster.Y.Value(now)) - Frame.Y) / Scale,
                caster.PixelWidth / Scale, caster.PixelHeight / Scale);
            var radius = caster is ClearAllPill ? rect.Height / 2 : CardLayout.Radius;
            CardGraphics.DrawShadow(dc, rect, radius, BlurRadius, Opacity * alpha, new CGPoint(0, OffsetY), Scale);
        }
    }

    // It animates exactly as long as anything in the stack moves.
    public override bool IsAnimating(double now) => CardStack.AnythingMoves(now);
}
