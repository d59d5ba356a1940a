using Clap.Core;
using Clap.Core.Imaging;

namespace Clap.Core.Tests;

public class StitcherTests
{
    // A 100-pixel-wide page whose every row has its own opaque grey.
    static BgraImage Frame(int top, int height = 150)
    {
        var pixels = new byte[100 * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < 100; x++)
            {
                int i = (y * 100 + x) * 4;
                // Row y has the grey top + y, so row y of the stitched page must read y; the
                // page's 250 rows stay below 256.
                pixels[i] = pixels[i + 1] = pixels[i + 2] = (byte)(top + y);
                pixels[i + 3] = 255;
            }
        return new BgraImage(100, height, pixels);
    }

    [Fact]
    public void ScrolledFramesAreStitchedIntoOnePage()
    {
        var scratch = Path.Combine(Path.GetTempPath(), $"clap-stitch-{Guid.NewGuid():N}");
        using (var stitcher = new Stitcher(new CGRect(0, 0, 100, 150), 100, scratch))
        {
            stitcher.Add(Frame(0), 0);
            // The second frame starts at 100 and overlaps rows 100–149 of the first, so the page
            // is 100 + 150 = 250 tall.
            stitcher.Add(Frame(100), 100);
            var page = stitcher.Finish();
            Assert.Equal((100, 250), (page.Width, page.Height));
            var pixels = page.ToArray();
            for (int y = 0; y < 250; y++)
                Assert.Equal((byte)y, pixels[y * 100 * 4]);
            // A frame of another size ends the capture.
            Assert.Equal(Stitcher.Failure.SizeChanged(), Assert.Throws<Stitcher.Failure>(() => stitcher.Add(Frame(200, 140), 200)));
            stitcher.Discard();
        }
        // Checked after dispose: Discard must remove the scratch path.
        Assert.False(File.Exists(scratch));
    }
}
