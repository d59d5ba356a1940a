using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Clap.Core.Imaging;
using Clap.Media;
using Clap.Platform;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Vortice.Mathematics;
using Vortice.WIC;
using BgraImage = Clap.Media.BgraImage;

namespace Clap.Overlay.Scratch;

/// <summary>Decodes a picture with Windows Imaging Component and hands back
/// upright, straight BGRA.</summary>
internal static class Wic
{
    /// <summary>The one system imaging factory, for the whole pad.</summary>
    public static IWICImagingFactory Factory => FactoryLazy.Value;

    /// <summary>
    /// Created on first use and shared by every decode; the lambda is static so it captures
    /// nothing.
    /// </summary>
    private static readonly Lazy<IWICImagingFactory> FactoryLazy = new(static () => new IWICImagingFactory());

    /// <summary>A decoded picture, still open for reading — no pixels yet, so
    /// its size costs nothing.</summary>
    public sealed class Picture : IDisposable
    {
        private readonly IDisposable? ownedStream;
        private readonly IDisposable? ownedMemory;

        /// <summary>
        /// Takes ownership of all four handles; Dispose releases them, frame before decoder and
        /// stream before the memory under it.
        /// </summary>
        public Picture(IWICBitmapDecoder decoder, IWICBitmapFrameDecode frame, IDisposable? stream, IDisposable? memory)
        {
            ownedStream = stream;
            ownedMemory = memory;
            Decoder = decoder;
            Frame = frame;
            Container = decoder.ContainerFormat;
        }

        public IWICBitmapDecoder Decoder { get; }

        /// <summary>The main frame — for ICO the largest size, otherwise the
        /// first; <see cref="BestFrame"/> picks which.</summary>
        public IWICBitmapFrameDecode Frame { get; }

        /// <summary>The container format GUID of the decoder.</summary>
        public Guid Container { get; }

        /// <summary>The stored size, before any rotation — metadata only, no pixels.</summary>
        public (int Width, int Height) StoredSize
        {
            get
            {
                SizeI size = Frame.Size;
                return (size.Width, size.Height);
            }
        }

        /// <summary>
        /// The frame goes before its decoder and the decoder before the stream it reads, so nothing
        /// is released while something above still reads from it.
        /// </summary>
        public void Dispose()
        {
            Frame.Dispose();
            Decoder.Dispose();
            ownedStream?.Dispose();
            ownedMemory?.Dispose();
        }
    }

    /// <summary>Decodes the file, or null for something WIC can't read.</summary>
    public static Picture? Open(string path)
    {
        IWICBitmapDecoder? decoder = null;
        try
        {
            // On demand, pixels are read only when asked for, which keeps opening and sizing
            // cheap.
            decoder = Factory.CreateDecoderFromFileName(path, FileAccess.Read, DecodeOptions.CacheOnDemand);
            return new Picture(decoder, BestFrame(decoder), null, null);
        }
        catch (Exception ex) when (IsUnreadable(ex))
        {
            // A decoder that opened but failed at frame selection is released here, since no
            // Picture took it.
            decoder?.Dispose();
            return null;
        }
    }

    /// <summary>Decodes in-memory bytes. The picture owns the memory stream for
    /// its life — the decoder reads from it lazily.</summary>
    public static Picture? Open(byte[] data)
    {
        // An empty buffer returns null at once instead of going through WIC.
        if (data.Length == 0) return null;
        // Read-only over the caller's array; no copy is made here, so the array must not change
        // while the picture is open.
        MemoryStream memory = new(data, writable: false);
        IWICStream? stream = null;
        IWICBitmapDecoder? decoder = null;
        try
        {
            stream = Factory.CreateStream(memory);
            decoder = Factory.CreateDecoderFromStream(stream, DecodeOptions.CacheOnDemand);
            return new Picture(decoder, BestFrame(decoder), stream, memory);
        }
        catch (Exception ex) when (IsUnreadable(ex))
        {
            // Unwound in reverse of creation; the decoder and stream may still be null if the
            // failure came earlier.
            decoder?.Dispose();
            stream?.Dispose();
            memory.Dispose();
            return null;
        }
    }

    /// <summary>The largest frame of an ICO, so it shows at its biggest size
    /// rather than whichever it lists first; other files use their first frame.</summary>
    private static IWICBitmapFrameDecode BestFrame(IWICBitmapDecoder decoder)
    {
        IWICBitmapFrameDecode first = decoder.GetFrame(0);
        // Any non-ICO file, even with several frames, uses frame 0.
        if (decoder.ContainerFormat != ContainerFormatGuids.Ico) return first;

        uint count = decoder.FrameCount;
        // The scan stops at 64 frames so a file claiming a huge frame count can't make this loop
        // run for long.
        for (uint index = 1; index < count && index < 64; index++)
        {
            IWICBitmapFrameDecode frame = decoder.GetFrame(index);
            SizeI a = first.Size, b = frame.Size;
            // Areas are compared as long so that two large sides multiplied can't overflow int; on
            // a tie the earlier frame stays.
            if ((long)b.Width * b.Height > (long)a.Width * a.Height)
            {
                // The frame that loses each comparison is released at once, so only one frame
                // stays open.
                first.Dispose();
                first = frame;
            }
            else frame.Dispose();
        }
        return first;
    }

    /// <summary>The exception types a broken or hostile file raises out of the
    /// WIC interop — <c>COMException</c> is the common one (WINCODEC_ERR_*),
    /// and everything else is the usual bad-file family.</summary>
    public static bool IsUnreadable(Exception e) =>
        e is SharpGenException or COMException or InvalidCastException or ArgumentException
        or IOException or UnauthorizedAccessException or OverflowException
        or FormatException or InvalidOperationException or NotSupportedException;

    /// <summary>The file extension for a decoded container; HEIF files are
    /// told apart from AVIF by their brand.</summary>
    public static string Extension(Guid container, ReadOnlySpan<byte> head)
    {
        if (container == ContainerFormatGuids.Png) return "png";
        if (container == ContainerFormatGuids.Jpeg) return "jpeg";
        if (container == ContainerFormatGuids.Gif) return "gif";
        if (container == ContainerFormatGuids.Tiff) return "tiff";
        if (container == ContainerFormatGuids.Bmp) return "bmp";
        if (container == ContainerFormatGuids.Ico) return "ico";
        if (container == ContainerFormatGuids.Webp) return "webp";
        if (container == ContainerFormatGuids.Wmp) return "jxr";
        if (container == ContainerFormatGuids.Dds) return "dds";
        if (container == ContainerFormatGuids.Adng) return "dng";
        if (container == ContainerFormatGuids.JpegXL) return "jxl";
        if (container == ContainerFormatGuids.Heif)
        {
            // One container format covers both: an AVIF brand says which.
            if (head.Length >= 12 && head.Slice(4, 4).SequenceEqual("ftyp"u8))
            {
                ReadOnlySpan<byte> brand = head.Slice(8, 4);
                if (brand.SequenceEqual("avif"u8) || brand.SequenceEqual("avis"u8)) return "avif";
            }
            return "heic";
        }
        if (container == ContainerFormatGuids.Raw) return "raw";
        // A container not listed here still gets a generic extension instead of failing.
        return "image";
    }

    /// <summary>The EXIF orientation (1–8), from the main frame's metadata.
    /// Absent metadata — most pictures — is 1, upright; HEIF carries the same
    /// flag under its own item property rather than in EXIF.</summary>
    public static int Orientation(Picture picture)
    {
        IWICMetadataQueryReader reader;
        // A frame with no metadata reader at all counts as upright.
        try { reader = picture.Frame.MetadataQueryReader; }
        catch (Exception ex) when (IsUnreadable(ex)) { return 1; }
        using (reader)
        {
            Guid container = picture.Container;
            string[] paths = container == ContainerFormatGuids.Heif
                ? new[] { "/heifProps/{ushort=1}" }
                // JPEG keeps its EXIF under APP1; the photo property is the fallback.
                : container == ContainerFormatGuids.Jpeg
                    ? new[] { "/app1/ifd/{ushort=274}", "System.Photo.Orientation" }
                    : new[] { "/ifd/{ushort=274}", "System.Photo.Orientation" };

            foreach (string path in paths)
            {
                // The first path that yields an integer decides, even when it is out of range;
                // only a missing or non-integer value moves on to the next path.
                if (UShort(reader, path) is { } value)
                    return value is >= 1 and <= 8 ? value : 1;
            }
        }
        return 1;
    }

    private static int? UShort(IWICMetadataQueryReader reader, string path)
    {
        try
        {
            Variant raw = reader.GetMetadataByName(path);
            // Tag values come back boxed as whatever integer type the file stored.
            return raw.Value switch
            {
                ushort value => value,
                short value => value,
                uint value => (int)Math.Min(value, int.MaxValue),
                int value => value,
                byte value => value,
                _ => null
            };
        }
        catch (Exception ex) when (IsUnreadable(ex)) { return null; }
    }

    /// <summary>The WIC transform for an EXIF orientation — the eight are the
    /// rotations and reflections EXIF defines.</summary>
    public static BitmapTransformOptions Transform(int orientation) => orientation switch
    {
        2 => BitmapTransformOptions.FlipHorizontal,
        3 => BitmapTransformOptions.Rotate180,
        4 => BitmapTransformOptions.FlipVertical,
        5 => BitmapTransformOptions.Rotate270 | BitmapTransformOptions.FlipHorizontal,
        6 => BitmapTransformOptions.Rotate90,
        7 => BitmapTransformOptions.Rotate90 | BitmapTransformOptions.FlipHorizontal,
        8 => BitmapTransformOptions.Rotate270,
        _ => BitmapTransformOptions.Rotate0
    };

    /// <summary>Whether an orientation swaps width and height.</summary>
    public static bool SwapsSides(int orientation) => orientation is >= 5 and <= 8;

    /// <summary>Decodes, scales down to the stored size where needed and turns
    /// upright into straight BGRA.</summary>
    public static BgraImage Decode(IWICBitmapSource frame, int orientation, int storedWidth, int storedHeight)
    {
        // Every WIC object made here is kept in this list, so the finally block releases it on
        // success and on failure alike.
        List<IDisposable> disposables = new();

        // One pixel-format conversion, kept for disposal.
        IWICBitmapSource Convert(IWICBitmapSource from, System.Guid format)
        {
            IWICFormatConverter converter = Factory.CreateFormatConverter();
            disposables.Add(converter);
            converter.Initialize(from, format, BitmapDitherType.None, null, 0, BitmapPaletteType.Custom);
            return converter;
        }

        try
        {
            SizeI size = frame.Size;
            // Scale only when the stored size is smaller than the decoded frame.
            bool binning = storedWidth > 0 && storedHeight > 0
                && (storedWidth < size.Width || storedHeight < size.Height);

            // Frames are colour-managed first; any other source passes through.
            PictureColour.Source colour = frame is IWICBitmapFrameDecode frameDecode
                ? PictureColour.Srgb(Factory, frameDecode, disposables)
                : new PictureColour.Source(frame, null, null);
            // Premultiplied when scaling, so cubic filtering doesn't smear colour out of fully
            // transparent pixels.
            IWICBitmapSource source = Convert(colour.Pixels, binning ? PixelFormat.Format32bppPBGRA : PixelFormat.Format32bppBGRA);

            if (binning)
            {
                // Scaled in premultiplied alpha.
                IWICBitmapScaler scaler = Factory.CreateBitmapScaler();
                disposables.Add(scaler);
                scaler.Initialize(source, (uint)storedWidth, (uint)storedHeight, BitmapInterpolationMode.HighQualityCubic);
                source = scaler;
            }

            // 1, and anything outside 2–8, skips the rotator.
            if (orientation is >= 2 and <= 8)
            {
                IWICBitmapFlipRotator rotator = Factory.CreateBitmapFlipRotator();
                disposables.Add(rotator);
                rotator.Initialize(source, Transform(orientation));
                source = rotator;
            }

            // Back to straight alpha for the copy and the saved file.
            if (binning) source = Convert(source, PixelFormat.Format32bppBGRA);

            // Read after rotation, so for orientations 5–8 the width and height come out swapped
            // compared with the stored size.
            SizeI final = source.Size;
            BgraImage image = new(final.Width, final.Height);
            source.CopyPixels((uint)image.Stride, image.Pixels);
            // The colour stage gets the pixels only after the copy.
            colour.Finish(image);
            return image;
        }
        finally
        {
            // LIFO — later stages wrap the earlier ones.
            for (int index = disposables.Count - 1; index >= 0; index--) disposables[index].Dispose();
        }
    }

    /// <summary>A frame's horizontal DPI. Anything impossible (missing, NaN,
    /// absurd) is read as 96.</summary>
    public static double Dpi(IWICBitmapSource frame)
    {
        try
        {
            frame.GetResolution(out double x, out double y);
            // Only the horizontal value is used; the vertical one is ignored.
            return SaneDpi(x);
        }
        catch (Exception ex) when (IsUnreadable(ex)) { return 96; }
    }

    /// <summary>The sanitiser under <see cref="Dpi"/> — finite, within 24–10000,
    /// and snapped when within 0.05 of a whole number (9599.999 reads 9600).</summary>
    public static double SaneDpi(double dpi)
    {
        // NaN, infinities and anything below 24 or above 10000 all become 96.
        if (!double.IsFinite(dpi) || dpi is < 24 or > 10000) return 96;
        double rounded = Math.Round(dpi);
        // Example: 71.98 snaps to 72, but 72.3 stays as it is.
        return Math.Abs(dpi - rounded) < 0.05 ? rounded : dpi;
    }
}
