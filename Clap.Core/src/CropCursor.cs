namespace Clap.Core;

/// <summary>What the crop affordance asks the pointer to be.</summary>
public enum CropCursor
{
    Crosshair,
    OpenHand,
    ClosedHand,
    ResizeTopLeft,
    ResizeTopRight,
    ResizeBottomLeft,
    ResizeBottomRight,
    ResizeLeft,
    ResizeRight,
    ResizeTop,
    ResizeBottom,
}
