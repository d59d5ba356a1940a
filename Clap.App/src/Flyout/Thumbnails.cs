/*
 * Gets a shell thumbnail for a capture and keeps recent ones in a static cache shared by all
 * callers. The key includes the file's last-write time, so an edited file misses the cache and
 * loads again. A linked list records insertion order so the oldest entries can be dropped once the
 * cache grows past Capacity. I/O, access, COM and argument failures are logged and return null.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Clap.Platform;

namespace Clap.App.Flyout;

/// <summary>Thumbnails for the flyout's gallery, keyed off the file's
/// modified time; a capture that changes on disk reloads on next open.</summary>
public static class Thumbnails
{
    /// <summary>How many thumbnails are kept before the oldest is dropped.</summary>
    private const int Capacity = 64;

    private static readonly Dictionary<(string Path, DateTime Modified, int Size), BitmapImage> Cache = new();
    private static readonly LinkedList<(string Path, DateTime Modified, int Size)> Order = new();

    public static async Task<BitmapImage?> LoadAsync(string path, uint size)
    {
        try
        {
            (string, DateTime, int) key = (path, File.GetLastWriteTimeUtc(path), (int)size);
            // A hit returns without moving the key in Order, so eviction follows insertion order,
            // not last use.
            if (Cache.TryGetValue(key, out BitmapImage? cached)) return cached;

            StorageFile file = await StorageFile.GetFileFromPathAsync(path);
            StorageItemThumbnail? thumb =
                await file.GetThumbnailAsync(ThumbnailMode.SingleItem, size, ThumbnailOptions.ResizeThumbnail);
            // Nothing is cached here, so the next call tries again.
            if (thumb is null) return null;

            using (thumb)
            {
                BitmapImage image = new();
                await image.SetSourceAsync(thumb);
                Cache[key] = image;
                Order.AddFirst(key);
                // With a Capacity of 64, adding a 65th entry removes the first one added.
                while (Order.Count > Capacity)
                {
                    Cache.Remove(Order.Last!.Value);
                    Order.RemoveLast();
                }
                return image;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Runtime.InteropServices.COMException or ArgumentException)
        {
            Log.Warn("gallery", $"thumbnail of {Path.GetFileName(path)}: {ex.Message}");
            return null;
        }
    }
}
