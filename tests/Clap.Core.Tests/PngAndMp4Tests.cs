using Clap.Core;
using Clap.Core.Imaging;
using Clap.Core.Mp4;

namespace Clap.Core.Tests;

public class PngAndMp4Tests
{
    [Fact]
    public void PngRoundTripsPixelsAndScale()
    {
        byte[] pixels = [0, 0, 255, 255, 0, 255, 0, 255, 255, 0, 0, 255, 10, 20, 30, 255];
        var png = Png.Encode(new BgraImage(2, 2, pixels), new PngWriteOptions { Scale = 2, HasAlpha = false });
        var back = Png.Decode(png, out var metadata);
        Assert.Equal((2, 2), (back.Width, back.Height));
        Assert.Equal(pixels, back.Pixels);
        Assert.Equal(144, metadata.DpiX);
        Assert.Throws<PngException>(() => Png.Decode(png.AsSpan(0, 20)));
        // A filtered byte of 0x80 is the most negative signed byte: the filter choice must still count it.
        byte[] grey = [128, 128, 128, 255];
        Assert.Equal(grey, Png.Decode(Png.Encode(new BgraImage(1, 1, grey), new PngWriteOptions()), out _).Pixels);
    }

    [Fact]
    public void VideoWriterMakesAnMp4FromTimedChunks()
    {
        var dir = Directory.CreateTempSubdirectory("clap-mp4-").FullName;
        try
        {
            byte[] avcC = [1, 0x42, 0xC0, 0x1E, 0xFF, 0xE1, 0x00, 0x04, 0x67, 0x42, 0xC0, 0x1E, 0x01, 0x00, 0x02, 0x68, 0xCE];
            var url = Path.Combine(dir, "a.mp4");
            var writer = new VideoWriter(url, 64, 48, avcC);
            writer.Append([0, 0, 0, 1, 0x65], 1_000_000, true);
            writer.Append([0, 0, 0, 1, 0x41], 1_040_000, false);
            writer.Append([0, 0, 0, 1, 0x41], 1_080_000, false);
            Assert.Equal(url, writer.Finish());
            Assert.Equal(3, writer.FrameCount);
            Assert.Equal(0.12, writer.Duration, 6);

            var track = Assert.Single(Mp4File.ReadTracks(url));
            Assert.Equal((64, 48), (track.Width, track.Height));
            Assert.Equal(3, track.Samples.Count);
            Assert.Equal(0.12, track.Seconds, 6);
            Assert.Single(Directory.GetFiles(dir));

            // A bad configuration fails, and a cancelled video leaves no file behind.
            Assert.Throws<VideoWriter.Failure>(() => new VideoWriter(Path.Combine(dir, "b.mp4"), 64, 48, [0, 1, 2]));
            var cancelled = new VideoWriter(Path.Combine(dir, "c.mp4"), 64, 48, avcC);
            cancelled.Append([1, 2, 3], 0, true);
            cancelled.Cancel();
            Assert.Single(Directory.GetFiles(dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}
