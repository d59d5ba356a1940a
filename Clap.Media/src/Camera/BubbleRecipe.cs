namespace Clap.Media.Camera;

using Clap.Core;
using Clap.Media.Editing;
using Vortice.Direct3D11;
using Vortice.Mathematics;

/// <summary>
/// Кадр камеры приходит в пикселях, а рамка и тень заданы в очках нарисованного размера: "сколько" в очках,
/// а "куда" в пикселях, поэтому всё переводится через отношение к нарисованному размеру.
/// Берётся отсюда, а не переписывается сторонами.
/// </summary>
public static class BubbleRecipe
{
    public static CameraBubble For(WebcamLayer layer, ID3D11Texture2D camera, double outputHeight,
        CGPoint origin = default)
    {
        var rect = layer.Rect;
        // Flips the layer rectangle from bottom-up to top-down coordinates against the output
        // height, then shifts by origin.
        var on = new CGRect(rect.X - origin.X, outputHeight - rect.MaxY - origin.Y,
                            rect.Width, rect.Height);
        var (scale, offsetY) = layer.ShadowParameters;
        var circle = layer.Shape == WebcamShape.Circle;
        var side = Math.Min(on.Width, on.Height);
        // Corner radius is the shape's share of the shorter side, capped at side / 2 / 1.52866483
        // so even the largest share stays well under a half-side.
        var share = circle ? side / 2 : Math.Min(WebcamShapes.CornerShare(layer.Shape) * side, side / 2 / 1.52866483);
        // Ring width and shadow blur scale by rendered width over drawn width; the shadow offset
        // uses the height ratio.
        return new(camera, on, circle, share, layer.Mirrored,
                   layer.Border ? layer.RingLineWidth * (rect.Width / layer.DrawnSize.Width) : 0,
                   new Color4(1f, 1f, 1f, 0.9f),
                   layer.Shadow ? new ShadowSpec(0.38, scale * (rect.Width / layer.DrawnSize.Width), 0,
                                       new(0, offsetY * (rect.Height / layer.DrawnSize.Height))) : null,
                   1);
    }
}
