using Clap.Media.Editing;
using Sdcb.SimdCodecs.Gif;

namespace Clap.Media.Tests;

public class GifExportTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("clap-gif-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    static BgraImage Filled(int w, int h, byte b, byte g, byte r, byte a = 255)
    {
        var image = new BgraImage(w, h);
        for (int i = 0; i < image.Pixels.Length; i += 4)
            (image.Pixels[i], image.Pixels[i + 1], image.Pixels[i + 2], image.Pixels[i + 3]) = (b, g, r, a);
        return image;
    }

    /// The delays of the file's frames, in hundredths, from its graphic control extensions.
    static List<int> Delays(byte[] gif)
    {
        var delays = new List<int>();
        for (int i = 0; i + 5 < gif.Length; i++)
            if (gif[i] == 0x21 && gif[i + 1] == 0xF9 && gif[i + 2] == 4)
                delays.Add(gif[i + 4] | gif[i + 5] << 8);
        return delays;
    }

    [Fact]
    public void FramesAreWrittenAsALoopingAnimationInTheFolder()
    {
        using var writer = new GifExportWriter(_folder, 8, 6);
        writer.Add(Filled(8, 6, 0, 0, 255), 0.1);
        writer.Add(Filled(8, 6, 255, 0, 0), 0.2);
        string path = writer.Finish();
        Assert.Equal(writer.WorkPath, path);
        Assert.Equal(_folder, Path.GetDirectoryName(path));
        byte[] gif = File.ReadAllBytes(path);
        var info = GifDecoder.ReadInfo(gif);
        Assert.Equal((8, 6, 2), (info.Width, info.Height, info.FrameCount));
        Assert.Equal([10, 20], Delays(gif));
        // BGRA in, RGBA out: the first frame is red.
        var first = GifDecoder.Decode(gif).Rgba.ToArray();
        Assert.Equal(new byte[] { 255, 0, 0 }, first[..3]);
    }

    [Fact]
    public void ARepeatedPictureLengthensTheFrameBeforeIt()
    {
        using var writer = new GifExportWriter(_folder, 4, 4);
        writer.Add(Filled(4, 4, 0, 255, 0), 0.1);
        writer.Add(Filled(4, 4, 0, 255, 0), 0.1);
        writer.Add(Filled(4, 4, 0, 255, 0), 0.1);
        writer.Add(Filled(4, 4, 0, 0, 255), 0.1);
        byte[] gif = File.ReadAllBytes(writer.Finish());
        Assert.Equal(2, GifDecoder.ReadInfo(gif).FrameCount);
        Assert.Equal([30, 10], Delays(gif));
    }

    [Fact]
    public void PremultipliedPixelsAreStraightenedAndClearOnesStayClear()
    {
        using var writer = new GifExportWriter(_folder, 2, 1);
        var image = new BgraImage(2, 1);
        // Half-covered white, premultiplied (128,128,128,128), then a fully clear pixel.
        image.Pixels[0] = image.Pixels[1] = image.Pixels[2] = image.Pixels[3] = 128;
        writer.Add(image, 0.5);
        var rgba = GifDecoder.Decode(File.ReadAllBytes(writer.Finish())).Rgba.ToArray();
        Assert.Equal(new byte[] { 255, 255, 255 }, rgba[..3]);
        Assert.Equal(0, rgba[7]);
    }

    [Fact]
    public void NothingToWriteIsAnError()
    {
        using var writer = new GifExportWriter(_folder, 4, 4);
        Assert.Throws<IOException>(() => writer.Finish());
        Assert.False(File.Exists(writer.WorkPath));
    }
}
