/*
 * Encodes a RasterImage to PNG by streaming rows through a PngWriter in blocks of up to 256 rows,
 * reusing one buffer of four bytes per pixel. Encode runs Write over a memory stream and returns
 * its bytes. When no options are passed, alpha and color space come from the image itself. Finish
 * is called inside the using block, before the writer is disposed.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Clap.Core.Imaging;

public sealed record PngWriteOptions
{
    public bool HasAlpha { get; init; } = true;

    public ColorSpace Color { get; init; } = ColorSpace.SRGB;

    public double? Scale { get; init; }

    public double DotsPerInchPerScale { get; init; } = RasterImage.DefaultDotsPerInchPerScale;

    public string? Software { get; init; }

    public string? Description { get; init; }

    public CompressionLevel Compression { get; init; } = CompressionLevel.Fastest;
}

public static partial class Png
{
    /// <summary>Encodes to PNG in memory.</summary>
    public static byte[] Encode(RasterImage image, PngWriteOptions? options = null)
    {
        using var stream = new MemoryStream();
        Write(image, stream, options);
        return stream.ToArray();
    }

    /// <summary>Writes any <see cref="RasterImage"/> as PNG.</summary>
    public static void Write(RasterImage image, Stream output, PngWriteOptions? options = null)
    {
        var o = options ?? new() { HasAlpha = image.HasAlpha, Color = image.ColorSpace };
        using (var png = new PngWriter(output, image.Width, image.Height, o))
        {
            const int seg = 256;
            // For a height of 1000 and a width of 10, this is 256*10*4 = 10240 bytes. The last
            // block holds 1000 - 768 = 232 rows and uses only a slice of the buffer.
            var segment = new byte[Math.Min(seg, image.Height) * image.Width * 4];
            for (int y = 0; y < image.Height; y += seg)
            {
                int n = Math.Min(seg, image.Height - y);
                var rows = segment.AsSpan(0, n * image.Width * 4);
                image.ReadRows(y, n, rows);
                png.WriteRows(rows, n);
            }
            png.Finish();
        }
    }
}
