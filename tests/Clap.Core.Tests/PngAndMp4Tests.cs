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
    public void ATextChunkThatInflatesPastTheLimitIsDroppedAndThePictureStillReads()
    {
        var png = Png.Encode(new BgraImage(1, 1, [1, 2, 3, 255]), new PngWriteOptions());
        using var deflated = new MemoryStream();
        using (var z = new System.IO.Compression.ZLibStream(deflated, System.IO.Compression.CompressionLevel.SmallestSize, true))
            z.Write(new byte[9_000_000]);
        byte[] chunk = [0, 0, 0, 0, .. "zTXtBig\0\0"u8, .. deflated.ToArray(), 0, 0, 0, 0];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(chunk, chunk.Length - 12);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(chunk.Length - 4), System.IO.Hashing.Crc32.HashToUInt32(chunk.AsSpan(4, chunk.Length - 8)));
        var back = Png.Decode([.. png.AsSpan(0, 33), .. chunk, .. png.AsSpan(33)], out var metadata);
        Assert.Equal([1, 2, 3, 255], back.Pixels);
        Assert.False(metadata.Text.ContainsKey("Big"));
    }

    [Fact]
    public void StaticCaptureNeverDeletesAFileItRefusedToOverwrite()
    {
        var path = Path.Combine(Path.GetTempPath(), $"clap-static-{Guid.NewGuid():N}.png");
        File.WriteAllText(path, "kept");
        try
        {
            var png = Png.Encode(new BgraImage(1, 1, [1, 2, 3, 255]), new PngWriteOptions());
            Assert.Throws<Stitcher.Failure>(() => ChromeStatic.WriteSRGB(png, ColorSpace.SRGB, 1, path));
            Assert.Equal("kept", File.ReadAllText(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void AFrameTimeLandsOnItsOwnTick() =>
        // Frame 11 at 60 fps is 110000 ticks at 600000, not the tick before it.
        Assert.Equal(110000, MediaTime.FromSeconds(11 / 60.0, 600_000).Value);

    [Fact]
    public void H264SamplesAreMuxedIntoAnMp4()
    {
        var dir = Directory.CreateTempSubdirectory("clap-mp4-").FullName;
        try
        {
            byte[] avcC = [1, 0x42, 0xC0, 0x1E, 0xFF, 0xE1, 0x00, 0x04, 0x67, 0x42, 0xC0, 0x1E, 0x01, 0x00, 0x02, 0x68, 0xCE];
            var url = Path.Combine(dir, "a.mp4");
            using (var muxer = new Mp4H264Muxer(url, 64, 48, avcC, 1_000_000))
            {
                muxer.Append([0, 0, 0, 1, 0x65], 40_000, true);
                muxer.Append([0, 0, 0, 1, 0x41], 40_000, false);
                muxer.Append([0, 0, 0, 1, 0x41], 40_000, false);
                muxer.Finish();
            }

            var track = Assert.Single(Mp4File.ReadTracks(url));
            Assert.Equal((64, 48), (track.Width, track.Height));
            Assert.Equal(3, track.Samples.Count);
            Assert.Equal(0.12, track.Seconds, 6);
            Assert.Single(Directory.GetFiles(dir));

            // A bad configuration is refused, and a cancelled video leaves no file behind.
            Assert.Throws<Mp4Exception>(() => new Mp4H264Muxer(Path.Combine(dir, "b.mp4"), 64, 48, [0, 1, 2]));
            var cancelled = new Mp4H264Muxer(Path.Combine(dir, "c.mp4"), 64, 48, avcC);
            cancelled.Append([1, 2, 3], 1, true);
            cancelled.Cancel();
            Assert.Single(Directory.GetFiles(dir));
        }
        finally { Directory.Delete(dir, true); }
    }
}
