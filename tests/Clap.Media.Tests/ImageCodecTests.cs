namespace Clap.Media.Tests;

public class ImageCodecTests
{
    /// <summary>The screenshot's save (CaptureService, at display scale 2) and its reopening in the editor.</summary>
    [Fact]
    public void PicturesGoThroughTheCodecWithTheirPixelsAndSize()
    {
        var shot = new BgraImage(7, 5);
        new Random(20).NextBytes(shot.Pixels);
        var (png, dpi) = ImageCodec.Decode(ImageCodec.EncodePng(shot, 2, null, null, true));
        Assert.Equal((7, 5), (png.Width, png.Height));
        Assert.Equal(shot.Pixels, png.Pixels);
        Assert.Equal(192, dpi, 0.01);
    }
}
