using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Clap.Media;
using Clap.Media.Decoding;
using Clap.Overlay.Cards;
using Clap.Platform;

namespace Clap.Overlay.Drawer;

/// <summary>One thumbnail per item the drawer shows, keyed by the file, its write
/// time and the size, so a changed file or a new size is read again.</summary>
public static class Thumbnails
{
    private const int Capacity = 64;
    private static readonly Dictionary<string, BgraImage> Cache = new();
    private static readonly LinkedList<string> Order = new();

    /// <summary>
    /// The write time in the key means an edited file misses the cache and is read again; the old
    /// entry just ages out.
    /// </summary>
    private static string Key(string path, int w, int h) =>
        $"{path}@{FileTime(path)}@{w}x{h}";

    private static long FileTime(string path)
    {
        try
        {
            // A missing file gives a fixed year-1601 time rather than throwing, so it still forms
            // a key.
            return File.GetLastWriteTimeUtc(path).Ticks;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Whether the file is still around is decided when it is read.
            return 0;
        }
    }

    /// <summary>The remembered thumbnail, or null if it has not been read yet.</summary>
    public static BgraImage? Cached(string path, int w, int h)
    {
        lock (Cache) return Cache.TryGetValue(Key(path, w, h), out var image) ? image : null;
    }

    /// <summary>Read the file on a worker. Null when the file is gone or is not
    /// a picture.</summary>
    public static Task<BgraImage?> LoadAsync(string path, int w, int h)
    {
        string key = Key(path, w, h);
        // Only the lookup is locked; two callers may both miss and read the same file, and the
        // later write wins.
        lock (Cache)
            if (Cache.TryGetValue(key, out var remembered))
                return Task.FromResult<BgraImage?>(remembered);

        return Task.Run<BgraImage?>(() =>
        {
            BgraImage? image;
            try
            {
                image = IsVideo(path) ? FirstFrame(path, w, h)
                    : File.Exists(path) ? CardThumbnail.FromFile(path, w, h)
                    : null;
            }
            catch (Exception ex)
            {
                Log.Warn("drawer", "thumbnail of " + Path.GetFileName(path) + ": " + ex.Message);
                image = null;
            }
            // Failures are not cached, so a file that appears later is tried again.
            if (image is null) return null;

            lock (Cache)
            {
                Cache[key] = image;
                // Newest first; once more than 64 are held, the oldest inserted are dropped. A hit
                // does not move a key forward, so this evicts by age, not by use.
                Order.AddFirst(key);
                while (Order.Count > Capacity)
                {
                    Cache.Remove(Order.Last!.Value);
                    Order.RemoveLast();
                }
            }
            return image;
        });
    }

    /// <summary>Whether the file is a recording rather than an image.</summary>
    public static bool IsVideo(string path) =>
        path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".mov", StringComparison.OrdinalIgnoreCase);

    /// <summary>The opening frame of a recording, as a thumbnail. Its length is
    /// remembered on the way.</summary>
    private static BgraImage? FirstFrame(string path, int w, int h)
    {
        if (!File.Exists(path)) return null;
        using var source = VideoSource.Open(path);
        // The length comes free with opening the file, so LengthAsync can answer from memory
        // afterwards.
        lock (Lengths) Lengths[path] = source.Duration;
        using var frame = VideoSource.FrameAt(source, 0);
        return frame is null ? null
            : CardThumbnail.FromImage(frame.ReadBack(source.Width, source.Height), w, h);
    }

    // The length of each recording, remembered once it has been read.

    private static readonly Dictionary<string, double> Lengths = new();

    /// <summary>The recording's length, read on a worker the first time and
    /// remembered. Null when it cannot be read.</summary>
    public static Task<double?> LengthAsync(string path)
    {
        lock (Lengths)
            if (Lengths.TryGetValue(path, out var known))
                return Task.FromResult<double?>(known);

        return Task.Run<double?>(() =>
        {
            double? length;
            try
            {
                using var source = VideoSource.Open(path);
                length = source.Duration;
            }
            catch (Exception)
            {
                length = null;
            }
            // Only finite lengths are remembered; an unreadable or infinite one is tried again
            // next time.
            if (length is double d && double.IsFinite(d))
                lock (Lengths) Lengths[path] = d;
            return length;
        });
    }
}
