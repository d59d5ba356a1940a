using Clap.Core.Imaging;
using Clap.Scroll;

namespace Clap.Media.ScrollCapture;

/// <summary>
/// Adapts a `ScrollImage` to the sink surface, reading its rows straight out of the image.
/// </summary>
public sealed class ScrollRaster : RasterImage
{
    private ScrollImage image;

    public ScrollRaster(ScrollImage image) => this.image = image;

    public override int Width => image.Width;
    public override int Height => image.Height;
    public override void ReadRows(int y, int count, Span<byte> destination)
        => image.Read((long)y * image.BytesPerRow, destination[..(count * image.BytesPerRow)]);

    public override void Dispose() { image.Dispose(); base.Dispose(); }
}
