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

    static PixelFrame Frame(byte[] page, int top, int brighten = 0)
    {
        var pixels = page.AsSpan(top * Width * 4, FrameHeight * Width * 4).ToArray();
        for (int i = 0; i < pixels.Length; i++)
            if (i % 4 != 3) pixels[i] = (byte)(pixels[i] + brighten);
        return new PixelFrame(Width, FrameHeight, pixels);
    }

    static readonly TileLayout Layout = new(Width, 1);

    static Registration Register(PixelFrame p, PixelFrame n) =>
        Registrar.Register(new FrameFeatures(p, Layout), new FrameFeatures(n, Layout));

    [Fact]
    public void OverlappingFramesRegisterAndStitchIntoThePage()
    {
        var page = Page(700, 1);
        var frames = new[] { Frame(page, 0), Frame(page, 90), Frame(page, 180) };

        using var compositor = new ScrollCompositor(frames[0], new FrameFeatures(frames[0], Layout));
        for (int k = 1; k < frames.Length; k++)
        {
            var r = Register(frames[k - 1], frames[k]);
            Assert.Equal(RegistrationOutcome.Matched, r.Outcome);
            Assert.Equal(90, r.Offset);
            Assert.False(r.Ambiguous);
            compositor.Add(frames[k], new FrameFeatures(frames[k], Layout), r.Offset);
        }

        using var image = compositor.Finish();
        var stitched = image.ToPixelFrame();
        Assert.Equal((Width, 480), (stitched.Width, stitched.Height));
        Assert.True(page.AsSpan(0, 480 * Width * 4).SequenceEqual(stitched.Pixels));
    }

    [Fact]
    public void ShiftIsFoundByTheBlockSearchWhenNoHashMatches()
    {
        // A slight brightening leaves no tile hash equal, so the vote finds nothing and only the
        // block search of cell means can propose the shift.
        var page = Page(700, 2);
        var r = Register(Frame(page, 0), Frame(page, 120, brighten: 2));
        Assert.Equal(RegistrationOutcome.Matched, r.Outcome);
        Assert.Equal(120, r.Offset);
    }

    [Fact]
    public void FramesWithoutUsableOverlapGiveTheirOutcomes()
    {
        var page = Page(700, 3);
        var blank = new PixelFrame(Width, FrameHeight, new byte[Width * FrameHeight * 4]);

        var still = Register(Frame(page, 0), Frame(page, 0));
        Assert.Equal((RegistrationOutcome.NoMotion, 0, 1.0), (still.Outcome, still.Offset, still.Confidence));

        Assert.Equal(RegistrationOutcome.Featureless, Register(blank, blank).Outcome);

        var unrelated = Register(Frame(page, 0), Frame(Page(700, 4), 0));
        Assert.Equal(RegistrationOutcome.Mismatch, unrelated.Outcome);
        Assert.Equal(0, unrelated.Confidence);
    }
}
