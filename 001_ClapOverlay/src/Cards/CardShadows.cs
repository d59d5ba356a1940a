namespace Clap.Overlay.Cards;

using Clap.Core;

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

    // It animates exactly as long as anything in the stack moves.
    public override bool IsAnimating(double now) => CardStack.AnythingMoves(now);
}
