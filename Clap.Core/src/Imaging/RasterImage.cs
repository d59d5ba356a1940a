using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Clap.Core.Imaging;

public abstract class RasterImage : IDisposable
{
    /// <summary>Dots per inch at one pixel per point; a picture at scale 2 is written as 144 dpi.</summary>
    public const double DefaultDotsPerInchPerScale = 72;

    public abstract int Width { get; }
    public abstract int Height { get; }

    public ColorSpace? ColorSpace { get; init; } = default;

    /// <summary>Whether the pixels carry alpha.</summary>
    public bool HasAlpha { get; init; } = true;

    /// <summary><paramref name="destination"/> is one read's worth of rows, tightly packed at <c>width * 4</c> bytes.</summary>
    public abstract void ReadRows(int y, int count, Span<byte> destination);

    /// <summary>The whole image in one contiguous BGRA buffer.</summary>
    /// <exception cref="OutOfMemoryException"/>
    /// <exception cref="FileNotFoundException"/>
    /// <exception cref="DirectoryNotFoundException"/>
    /// <exception cref="IOException"/>
    public byte[] ToArray()
    {
        // The size is computed in long, but an image above Array.MaxLength bytes still fails to
        // allocate.
        byte[] buffer = new byte[(long)Width * Height * 4];
        // Reads in bands of 256 rows so that each ReadRows call stays small. The last band may be
        // shorter.
        for (int y = 0; y < Height; y += 256)
        {
            int band = Math.Min(256, Height - y);
            ReadRows(y, band, buffer.AsSpan((int)((long)y * Width * 4), band * Width * 4));
        }
        return buffer;
    }

    public virtual void Dispose() => GC.SuppressFinalize(this);
}

public sealed class BgraImage : RasterImage
{
    public byte[] Pixels { get; }

    private readonly int W;
    private readonly int H;
    /// <exception cref="ArgumentOutOfRangeException"/>
    /// <exception cref="ArgumentException"/>
    public BgraImage(int width, int height, byte[]? pixels = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Computed in long so width * height * 4 cannot overflow int before the check.
        long needed = (long)width * height * 4;
        if (needed > Array.MaxLength)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "image too large for memory");
        }
        if (pixels != null && pixels.Length != needed)
        {
            throw new ArgumentException($"expected {needed} bytes of pixels", nameof(pixels));
        }

        W = width;
        H = height;
        Pixels = pixels ?? new byte[needed];
    }

    public override int Width => W;
    public override int Height => H;

    /// <summary>Bytes per row in <see cref="Pixels"/>.</summary>
    public int Stride => W * 4;
    /// <exception cref="ArgumentOutOfRangeException"/>
    public Span<byte> Row(int y) => Pixels.AsSpan(y * Stride, Stride);

    /// <exception cref="ArgumentOutOfRangeException"/>
    /// <exception cref="ArgumentException"/>
    public override void ReadRows(int y, int count, Span<byte> destination)
        => Pixels.AsSpan(y * Stride, count * Stride).CopyTo(destination);

    /// <summary>
    /// Copies row by row. An out-of-range rectangle throws from AsSpan rather than being clipped.
    /// </summary>
    public BgraImage Cropped(int x, int y, int w, int h)
    {
        // Keeps the source's alpha flag and colour space on the crop.
        BgraImage image = new(w, h) { HasAlpha = HasAlpha, ColorSpace = ColorSpace };
        for (int row = 0; row < h; row++)
        {
            Pixels.AsSpan((y + row) * Stride + x * 4, w * 4).CopyTo(image.Row(row));
        }

        return image;
    }
}

/// <summary>
/// An image whose BGRA rows stay in a file on disk. Rows are read on demand with positioned reads through one shared
/// handle, so nothing is mapped or held in memory.
/// </summary>
public sealed class FileRaster(string path, int width, int height) : RasterImage
{
    public string Path { get; } = path;
    public override int Width => width;
    public override int Height => height;

    /// <exception cref="ArgumentOutOfRangeException"/>
    /// <exception cref="FileNotFoundException"/>
    /// <exception cref="DirectoryNotFoundException"/>
    /// <exception cref="IOException"/>
    public override void ReadRows(int y, int count, Span<byte> destination)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(y);
        // A read past the last row throws before any I/O is done.
        if (y + count > height)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        long stride = width * 4L;
        // One call may read at most int.MaxValue bytes, because the byte count is cast to int.
        int bytes = (int)(stride * count);
        lock (_lock)
        {
            // The handle is opened lazily on first read and shared under the lock. Sharing write
            // and delete lets another process keep writing or remove the file.
            _handle ??= File.OpenHandle(
                Path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            long offset = stride * y;
            int filled = 0;
            while (filled < bytes)
            {
                // Positioned reads may return less than asked for, so the loop keeps reading. A
                // return of 0 means the file is shorter than width * height * 4.
                int n = RandomAccess.Read(_handle, destination.Slice(filled, bytes - filled), offset + filled);
                if (n <= 0)
                {
                    throw new EndOfStreamException($"{Path}: rows missing");
                }

                filled += n;
            }
        }
    }


    private SafeFileHandle? _handle;
    private readonly Lock _lock = new();

    /// <summary>
    /// Releases the handle under the lock so it cannot close mid-read. A later ReadRows reopens the
    /// file.
    /// </summary>
    public override void Dispose()
    {
        lock (_lock)
        {
            _handle?.Dispose();
            _handle = null;
        }

        base.Dispose();
    }
}
