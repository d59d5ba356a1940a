using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Clap.Core;
using Clap.Platform;

namespace Clap.App;

/// <summary>
/// Background thumbnail for the Cloud page: a picture is decoded and scaled down with BitmapDecoder, and a video uses
/// the shell's own thumbnail (GetThumbnailAsync). Any failure just means no preview (the type icon stays).
/// </summary>
public static class Thumbnails
{
    const uint Size = 640;
    const int MaxBytes = 262144;

    public static async Task<byte[]?> MakeAsync(string file)
    {
        try
        {
            // Anything whose content type is not video/, including an unknown type, is decoded as
            // a picture; an undecodable file then fails into the catch below.
            using var bitmap = Cloud.ContentType(file)?.StartsWith("video/", StringComparison.Ordinal) == true
                ? await VideoFrameAsync(file)
                : await PictureAsync(file);
            if (bitmap is null) return null;
            // Largest first; shrink quality until it fits, and give up for anything beyond the cap (a 640px image never
            // needs that many bytes — it just means the frame didn't compress, and the icon says it well enough).
            foreach (var quality in new[] { 0.8f, 0.6f, 0.4f })
            {
                var jpeg = await JpegAsync(bitmap, quality);
                if (jpeg.Length <= MaxBytes) return jpeg;
            }
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or COMException)
        {
            Log.Warn("cloud", $"thumbnail: {e.Message}");
            return null;
        }
    }

    // Longest side about 640px; never enlarged
    static (uint Width, uint Height) Fit(uint width, uint height)
    {
        var limit = (double)Size;
        // Example: 4000x3000 gives scale 0.16 and 640x480; a 300x200 image keeps scale 1 and is
        // not enlarged.
        var scale = Math.Min(1.0, limit / Math.Max(width, height));
        // Max(1, ...) keeps a very thin image, such as 10000x5, from rounding a side to zero.
        return ((uint)Math.Max(1, Math.Round(width * scale)), (uint)Math.Max(1, Math.Round(height * scale)));
    }

    static async Task<SoftwareBitmap?> DecodeAsync(IRandomAccessStream stream)
    {
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var (width, height) = Fit(decoder.PixelWidth, decoder.PixelHeight);
        var transform = new BitmapTransform
        {
            ScaledWidth = width,
            ScaledHeight = height,
            InterpolationMode = BitmapInterpolationMode.Fant,        // best-looking downscale the decoder offers
        };
        return await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb).AsTask();
    }

    static async Task<SoftwareBitmap?> PictureAsync(string file)
    {
        using var stream = await FileRandomAccessStream.OpenAsync(file, FileAccessMode.Read);
        return await DecodeAsync(stream);
    }

    /// <summary>
    /// The shell's thumbnail of the video, decoded like a picture; no preview when the shell only has an icon.
    /// </summary>
    static async Task<SoftwareBitmap?> VideoFrameAsync(string file)
    {
        var item = await StorageFile.GetFileFromPathAsync(file).AsTask();
        using StorageItemThumbnail? shell = await item.GetThumbnailAsync(ThumbnailMode.SingleItem, Size, ThumbnailOptions.ResizeThumbnail).AsTask();
        // Only a real image thumbnail is decoded; when the shell returns an icon type, null means
        // the file keeps its type icon instead of a generic icon preview.
        return shell?.Type is ThumbnailType.Image ? await DecodeAsync(shell) : null;
    }

    static async Task<byte[]> JpegAsync(SoftwareBitmap bitmap, float quality)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, stream,
            new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue(quality, Windows.Foundation.PropertyType.Single) }).AsTask();
        // JPEG has no alpha, so the premultiplied decode is re-tagged as opaque before encoding.
        using var forEncode = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);
        encoder.SetSoftwareBitmap(forEncode);
        await encoder.FlushAsync().AsTask();
        // The stream size is read after FlushAsync, once the whole JPEG has been written.
        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)stream.Size).AsTask();
        reader.ReadBytes(bytes);
        return bytes;
    }
}
