using Clap.Core;
using Clap.Media;
using Clap.Platform;
using Microsoft.Graphics.Canvas;

namespace Clap.App.Frame;

/// <summary>The frame's whole background library — the presets' built-in files and every
/// imported image — with each image's decode and its device's bitmap cached once, and
/// imports written as they arrive.</summary>
public sealed class BackgroundLibrary
{
    public BackgroundLibrary(BackgroundImages images)
    {
        Images = images;
    }

    /// <summary>The image folder, which this class writes through.</summary>
    public BackgroundImages Images { get; }

    /// <summary>Where the presets' files live, or null when none are found.</summary>
    public string? BuiltInFolder { get; set; } = FindBuiltIn();

    /// <summary>Looks for the presets' files beside the app first, then in a Resources or
    /// source Assets folder of any parent directory.</summary>
    static string? FindBuiltIn()
    {
        foreach (var folder in new[] { Path.Combine(AppContext.BaseDirectory, "Assets", "Backgrounds"), Path.Combine(AppContext.BaseDirectory, "Backgrounds") })
        {
            // Preset 0's file stands as the marker that a folder holds the built-in set.
            if (File.Exists(Path.Combine(folder, FrameBackground.PresetImageFile(0))))
            {
                return folder;
            }
        }
        // Walks up to the drive root, so runs from a build or test output folder still find the
        // files.
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory is not null; directory = directory.Parent)
        {
            string[] claimed = [Path.Combine(directory.FullName, "Resources", "Backgrounds"),
                                Path.Combine([directory.FullName, "windows", "src", "Clap.App", "Assets", "Backgrounds"])];
            foreach (var folder in claimed)
            {
                if (File.Exists(Path.Combine(folder, FrameBackground.PresetImageFile(0))))
                {
                    return folder;
                }
            }
        }
        return null;
    }

    /// <summary>A preset's built-in file, when it ships one.</summary>
    public string? PresetFile(int i)
    {
        var folder = BuiltInFolder;
        // Null when the folder is unknown or this preset ships no file.
        return folder is not null && File.Exists(Path.Combine(folder, FrameBackground.PresetImageFile(i))) ? Path.Combine(folder, FrameBackground.PresetImageFile(i)) : null;
    }

    public string? FileFor(FrameSettings s)
    {
        // Background -2 marks an imported image, which Images resolves; other values map to a
        // preset index, or to no file at all.
        return s.Background == -2 ? Images.FileFor(s)
            : FrameBackground.PresetImageIndex(s) is { } i ? PresetFile(i)
            : null;
    }

    /// <summary>Each file's decode, memoised including the failures, so a missing or
    /// damaged file is not read again per frame.</summary>
    private readonly Dictionary<string, BgraImage?> _decoded = [];

    public BgraImage? Decoded(string file)
    {
        // The lock is released during decoding so slow reads don't block other threads; two
        // threads may decode the same file, and the later write wins with an equal result.
        lock (_lock)
        {
            if (_decoded.TryGetValue(file, out var cached))
            {
                return cached;
            }
        }
        BgraImage? image = null;
        // Exceptions outside the filtered types still propagate and are not cached.
        try { image = ImageCodec.Decode(file).Image; }
        // A damaged file degrades to no background, with the reason logged.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or SharpGen.Runtime.SharpGenException)
        {
            Log.Warn("frame", $"background unreadable: {exception.Message}");
        }
        lock (_lock)
        {
            // Null is cached too, so a failed file is not retried.
            _decoded[file] = image;
        }
        return image;
    }

    private readonly Dictionary<(string File, CanvasDevice Device), CanvasBitmap?> _bitmaps = [];
    private readonly Lock _lock = new();

    /// <summary>The background as a bitmap on this device, when anything draws it.</summary>
    public CanvasBitmap? Bitmap(CanvasDevice device, FrameSettings s)
    {
        var file = FileFor(s);
        return file is null ? null : Bitmap(device, file);
    }

    public CanvasBitmap? Bitmap(CanvasDevice device, string file)
    {
        lock (_lock)
        {
            // Keyed by device as well, since a bitmap belongs to the device that made it; a
            // recreated device gets new entries.
            if (_bitmaps.TryGetValue((file, device), out var cached))
            {
                return cached;
            }
        }
        var image = Decoded(file);
        // An image larger than the device can allocate draws no background.
        if (image is null || image.Width > device.MaximumBitmapSizeInPixels || image.Height > device.MaximumBitmapSizeInPixels)
        {
            return null;
        }
        // A copy, premultiplied for the bitmap; the cached decode stays unchanged.
        var pixels = (byte[])image.Pixels.Clone();
        // The premultiply happens in place, which is why it runs on the clone.
        Editor.RedactionCache.Premultiply(pixels);
        var bitmap = CanvasBitmap.CreateFromBytes(device, pixels, image.Width, image.Height, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 96f, CanvasAlphaMode.Premultiplied);
        lock (_lock)
        {
            _bitmaps[(file, device)] = bitmap;
        }
        return bitmap;
    }

    /// <summary>Imports a picture: written into the library folder at its native size when
    /// small enough, scaled to a 3000px cap otherwise. Returns null when unreadable.</summary>
    public string? Add(string path)
    {
        try
        {
            Directory.CreateDirectory(Images.Folder);
            // Written under a hidden temporary name first, so a partial write never appears as a
            // library image before Keep takes it.
            var temp = Path.Combine(Images.Folder, $".adding-{Guid.NewGuid():N}");
            var decoded = DecodeScaled(path, 3000);
            // Opaque imports are stored as JPEG, the rest as PNG with alpha.
            var opaque = true;
            // Reads every fourth byte, the alpha of each BGRA pixel, and stops at the first that
            // is not 255.
            for (int i = 3; i < decoded.Pixels.Length && opaque; i += 4)
            {
                opaque = decoded.Pixels[i] == 255;
            }
            // Quality 0.92 is on WIC's 0 to 1 scale.
            File.WriteAllBytes(temp, opaque ? EncodeJpeg(decoded, 0.92f) : ImageCodec.EncodePng(decoded, withAlpha: true));
            return Images.Keep(temp);
        }
        // Imagery unreadable — the operator's own work, not a fault.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException or SharpGen.Runtime.SharpGenException)
        {
            Log.Warn("frame", $"background image: {exception.Message}");
            return null;
        }
    }

    /// <summary>Decodes at its whole size or within the largest-side cap.</summary>
    static BgraImage DecodeScaled(string path, int maxSide) => ImageCodec.Decode(path, maxSide).Image;

    /// <summary>
    /// One WIC factory is created on first use and shared by every encode.
    /// </summary>
    static readonly Lazy<Vortice.WIC.IWICImagingFactory> Factory = new(() => new());

    // Encodes an opaque image as a JPEG at the given quality.
    static byte[] EncodeJpeg(BgraImage image, float quality)
    {
        using var stream = new MemoryStream();
        using var wicStream = Factory.Value.CreateStream(stream);
        using var encoder = Factory.Value.CreateEncoder(Vortice.WIC.ContainerFormatGuids.Jpeg);
        encoder.Initialize(wicStream, Vortice.WIC.BitmapEncoderCacheOption.NoCache);
        using var frame = encoder.CreateNewFrame(out var options);
        if (options is not null)
        {
            // The quality only applies when the encoder supplies an options bag; otherwise
            // defaults are used.
            using (options) { options.Set("ImageQuality", quality); frame.Initialize(options); }
        }
        else
        {
            frame.Initialize();
        }
        frame.SetSize((uint)image.Width, (uint)image.Height);
        var format = Vortice.WIC.PixelFormat.Format24bppBGR;
        frame.SetPixelFormat(ref format);
        // Alpha is dropped: four source bytes become three, e.g. a 2000-pixel row becomes 6000
        // bytes.
        var rows = new byte[image.Width * 3 * image.Height];
        for (int y = 0; y < image.Height; y++)
        {
            var row = image.Row(y);
            for (int x = 0, source = 0, destination = y * image.Width * 3; x < image.Width; x++)
            {
                rows[destination++] = row[source];
                rows[destination++] = row[source + 1];
                rows[destination++] = row[source + 2];
                source += 4;
            }
        }
        // The stride is Width*3 because rows are packed with no padding.
        frame.WritePixels((uint)image.Height, (uint)(image.Width * 3), rows);
        frame.Commit();
        // The frame must commit before the encoder, or the stream is incomplete.
        encoder.Commit();
        return stream.ToArray();
    }
}
