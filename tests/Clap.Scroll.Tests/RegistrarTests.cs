using Clap.Scroll;

namespace Clap.Scroll.Tests;

public class RegistrarTests
{
    const int Width = 400, FrameHeight = 300;

    // A made-up page: every pixel a seeded random grey, kept below 250 so a brightened copy never clips.
    static byte[] Page(int height, int seed)
    {
        var random = new Random(seed);
        var pixels = new byte[Width * height * 4];
        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte v = (byte)random.Next(0, 250);
            pixels[i] = pixels[i + 1] = pixels[i + 2] = v;
            pixels[i + 3] = 255;
        }
        return pixels;
    }

    static PixelFrame Frame(byte[] page, int top, int brighten = 0, byte[]? sidebar = null)
    {
        // Copies FrameHeight whole rows starting at row top. Adding brighten to a byte wraps,
        // which the below-250 page values avoid for small amounts.
        var pixels = page.AsSpan(top * Width * 4, FrameHeight * Width * 4).ToArray();
        for (int i = 0; i < pixels.Length; i++)
            if (i % 4 != 3) pixels[i] = (byte)(pixels[i] + brighten);
        // A fixed sidebar: the same left columns in every frame, whatever the scroll.
        if (sidebar != null)
            for (int y = 0; y < FrameHeight; y++)
                sidebar.AsSpan(y * Width * 4, Sidebar * 4).CopyTo(pixels.AsSpan(y * Width * 4));
        return new PixelFrame(Width, FrameHeight, pixels);
    }

    const int Sidebar = 40;

    static readonly TileLayout Layout = new(Width, 1);

    static Registration Register(PixelFrame p, PixelFrame n) =>
        Registrar.Register(new FrameFeatures(p, Layout), new FrameFeatures(n, Layout));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void OverlappingFramesRegisterAndStitchIntoThePage(bool rowsOnDisk)
    {
        var page = Page(700, 1);
        var sidebar = Page(FrameHeight, 5);
        // Tops 0, 90 and 180 give each neighbouring pair a 90-row shift. The stitched height is
        // 180 + 300 = 480.
        var frames = new[] { Frame(page, 0, sidebar: sidebar), Frame(page, 90, sidebar: sidebar), Frame(page, 180, sidebar: sidebar) };
        // The theory runs once with rows kept in memory (null) and once with a scratch file. That
        // file must be gone once the compositor is disposed.
        var scratch = rowsOnDisk ? Path.Combine(Path.GetTempPath(), $"clap-rows-{Guid.NewGuid():N}") : null;

        using (var compositor = new ScrollCompositor(frames[0], new FrameFeatures(frames[0], Layout), scratch))
        {
            for (int k = 1; k < frames.Length; k++)
            {
                var r = Register(frames[k - 1], frames[k]);
                Assert.Equal(RegistrationOutcome.Matched, r.Outcome);
                Assert.Equal(90, r.Offset);
                Assert.False(r.Ambiguous);
                compositor.Add(frames[k], new FrameFeatures(frames[k], Layout), r.Offset);
            }

            // The still sidebar is cut off; the rest is the page, row for row.
            using var image = compositor.Finish();
            var stitched = image.ToPixelFrame();
            // 400 - 40 = 360 columns wide, 480 rows high.
            Assert.Equal((Width - Sidebar, 480), (stitched.Width, stitched.Height));
            for (int y = 0; y < 480; y++)
                Assert.True(page.AsSpan((y * Width + Sidebar) * 4, (Width - Sidebar) * 4)
                    .SequenceEqual(stitched.Pixels.AsSpan(y * stitched.BytesPerRow, stitched.BytesPerRow)), $"row {y}");
        }
        if (scratch != null) Assert.False(File.Exists(scratch));
    }

    [Fact]
    public void ShiftIsFoundByTheBlockSearchWhenNoHashMatches()
    {
        // A slight brightening leaves no tile hash equal, so the vote finds nothing and only the
        // block search of cell means can propose the shift.
        var page = Page(700, 2);
        // The frames sit 120 rows apart on the page, so the expected offset is 120.
        var r = Register(Frame(page, 0), Frame(page, 120, brighten: 2));
        Assert.Equal(RegistrationOutcome.Matched, r.Outcome);
        Assert.Equal(120, r.Offset);
    }

    [Fact]
    public void FramesWithoutUsableOverlapGiveTheirOutcomes()
    {
        var page = Page(700, 3);
        // Every byte is zero, so the frame has no features to match.
        var blank = new PixelFrame(Width, FrameHeight, new byte[Width * FrameHeight * 4]);

        // Identical frames register as no motion, offset 0, with full confidence.
        var still = Register(Frame(page, 0), Frame(page, 0));
        Assert.Equal((RegistrationOutcome.NoMotion, 0, 1.0), (still.Outcome, still.Offset, still.Confidence));

        Assert.Equal(RegistrationOutcome.Featureless, Register(blank, blank).Outcome);

        // A different seed gives a page that shares no content with the first.
        var unrelated = Register(Frame(page, 0), Frame(Page(700, 4), 0));
        Assert.Equal(RegistrationOutcome.Mismatch, unrelated.Outcome);
        Assert.Equal(0, unrelated.Confidence);
    }
}
