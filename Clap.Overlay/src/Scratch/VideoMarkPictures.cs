using Clap.Core;
using Clap.Media;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Clap.Overlay.Scratch;

/// <summary>
/// A video drawing's ink, as the pixels the video picture needs beneath it.
/// </summary>
public static class VideoMarkPictures
{
    /// <summary>
    /// One item's ink on a transparent background, drawn with exact ink and
    /// without any stored pictures.
    /// </summary>
    public static BgraImage Make(ScratchItem item, CGRect area, double scale) =>
        ScratchPictureRenderer.Render([item], area, scale, null, false, ScratchPad.Fonts, _ => null, exactInk: true);
}
