/*
 * Rewrites a raster image into a scratch file as tightly packed 4-byte sRGB pixels and returns a
 * FileRaster describing that file. The loop reads up to StripRows rows from the image, converts
 * them in place and appends them, so the file ends up Width * 4 * Height bytes with no padding.
 * Open, read and write errors are turned into Stitcher.Failure exceptions.
 */
namespace Clap.Core;

using System;
using System.IO;
using Clap.Core.Imaging;

public static class SRGB
{
    /// <summary>
    /// The strip buffer holds stride * 512 bytes, so 4000-pixel rows need 8,192,000 bytes.
    /// </summary>
    public const int StripRows = 512;

    /// Converts a raster to sRGB in a scratch file. It reads, converts and writes one strip of
    /// rows at a time, so memory stays bounded by a single strip.
    public static FileRaster Convert(RasterImage image, string scratch)
    {
        var width = image.Width;
        var height = image.Height;
        var stride = width * 4;

        FileStream file;
        try
        {
            // OpenOrCreate followed by SetLength(0) discards any earlier contents. Sharing Read
            // and Delete lets other handles read or delete the file while it is being written.
            file = new FileStream(scratch, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read | FileShare.Delete);
            file.SetLength(0);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw Stitcher.Failure.Io("scratch file");
        }

        using (file)
        {
            // When Create returns null, the bytes are written exactly as read.
            var converter = SrgbConverter.Create(image.ColorSpace);
            // Sized for one full strip, but no larger than the image, and reused for every strip.
            var strip = new byte[stride * Math.Min(StripRows, height)];
            for (var y = 0; y < height;)
            {
                // The last strip may be short: a height of 1200 gives strips of 512, 512 and 176
                // rows.
                var rows = Math.Min(StripRows, height - y);
                var bytes = strip.AsSpan(0, stride * rows);
                try
                {
                    image.ReadRows(y, rows, bytes);
                }
                catch (Exception e) when (e is IOException or ArgumentException)
                {
                    throw Stitcher.Failure.BadImage();
                }

                converter?.Convert(bytes, width * rows);
                try
                {
                    file.Write(bytes);
                }
                catch (IOException e)
                {
                    throw Stitcher.Failure.Io(e.Message);
                }

                y += rows;
            }
        }

        return new FileRaster(scratch, width, height) {
            HasAlpha = image.HasAlpha,
            ColorSpace = ColorSpace.SRGB
        };
    }
}
