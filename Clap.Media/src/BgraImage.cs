namespace Clap.Media;

/// <summary>A packed BGRA32 pixel buffer in display (top-down) orientation.</summary>
public sealed class BgraImage
{
    public BgraImage(int width, int height, byte[]? pixels = null, int stride = 0)
    {
        Width = width;
        Height = height;
        // A stride of zero or less means packed rows; a supplied buffer must already hold Stride ×
        // height bytes.
        Stride = stride > 0 ? stride : width * 4;
        Pixels = pixels ?? new byte[Stride * height];
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>Bytes per row; equal to <see cref="Width"/> × 4 when the buffer is packed.</summary>
    public int Stride { get; }
    public byte[] Pixels { get; }

    /// <summary>
    /// Stops at Width × 4, so any padding past the visible pixels is excluded.
    /// </summary>
    public Span<byte> Row(int y) => Pixels.AsSpan(y * Stride, Width * 4);

    /// <summary>r, g, b, a at (x, y).</summary>
    public (byte R, byte G, byte B, byte A) At(int x, int y)
    {
        var i = y * Stride + x * 4;
        // Memory order is B, G, R, A, so red is at offset 2.
        return (Pixels[i + 2], Pixels[i + 1], Pixels[i], Pixels[i + 3]);
    }

    public BgraImage Crop(int x, int y, int w, int h)
    {
        // The crop is packed whatever the source stride; the rectangle must lie inside this image.
        var result = new BgraImage(w, h);
        for (int row = 0; row < h; row++)
            Pixels.AsSpan((y + row) * Stride + x * 4, w * 4).CopyTo(result.Row(row));
        return result;
    }

    /// <summary>Force opaque alpha.</summary>
    public void MakeOpaque()
    {
        for (int row = 0; row < Height; row++)
        {
            var span = Row(row);
            for (int i = 3; i < span.Length; i += 4) span[i] = 255;
        }
    }
}
