namespace Clap.Media;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Clap.Core.Imaging;
using Clap.Platform;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Vortice.WIC;

using ComException = System.Runtime.InteropServices.COMException;

/// <summary>
/// Brings pictures to sRGB through WIC's colour machinery: a picture's colour space is found before anything draws with
/// it, and its pixels are converted to sRGB afterwards.
/// </summary>
public static class PictureColour
{
    /// <summary>Rows per band when converting pixels.</summary>
    private const int EncodingBand = 64;

    /// <summary>Pictures with fewer pixels than this are converted on one thread.</summary>
    private const long ParallelPixelLimit = 1_000_000;

    /// <summary>The scale a PNG's <c>gAMA</c> chunk stores its gamma at.</summary>
    private const double PngGammaScale = 100000;

    /// <summary>The scale a PNG's <c>cHRM</c> chunk stores its coordinates at.</summary>
    private const double CoordinateScale = 100000;

    /// <summary>The sRGB-like encoding gamma a <c>gAMA</c> chunk usually states.</summary>
    private const double DefaultEncoding = 0.45455;

    /// <summary>How close a stated gamma must be to <see cref="DefaultEncoding"/> to count as it.</summary>
    private const double EncodingTolerance = 0.0001;

    /// <summary>The largest ICC profile read from a colour context.</summary>
    private const uint ProfileByteLimit = 64 * 1024 * 1024;

    /// <summary>
    ///     Converts an image carrying the given ICC profile to sRGB in place; false where the profile is sRGB, too short,
    ///     or could not be applied.
    /// </summary>
    public static unsafe bool ConvertFromProfile(IWICImagingFactory factory, BgraImage image, byte[] profile)
    {
        var cs = ColorSpace.FromIcc(profile);
        // A profile shorter than 128 bytes cannot hold an ICC header, so it is left alone even
        // when no colour space was parsed from it.
        if (cs is { IsSrgb: true } || profile.Length < 128)
        {
            return false;
        }

        // A converter built from the parsed colour space is tried before WIC, which is only set up
        // when no converter exists.
        if (SrgbConverter.Create(cs) is { } converter)
        {
            Convert(converter, image);
            return true;
        }

        // Every WIC object made below is added here and disposed in reverse order in the finally
        // block, on success and on failure alike.
        List<IDisposable> owned = [];
        try
        {
            // The WIC bitmap is made from the image's pixels and stride, so the result is copied
            // back at the same stride.
            IWICBitmap bitmap = factory.CreateBitmapFromMemory((uint)image.Width, (uint)image.Height, PixelFormat.Format32bppBGRA, image.Pixels, (uint)image.Stride);
            owned.Add(bitmap);
            IWICColorContext context = factory.CreateColorContext();
            owned.Add(context);
            fixed (byte* handle = profile)
            {
                context.InitializeFromMemory(handle, (uint)profile.Length);
            }

            if (Transform(factory, bitmap, context, owned) is not { } transformed)
            {
                return false;
            }

            IWICFormatConverter converted = factory.CreateFormatConverter();
            owned.Add(converted);
            // The transform writes 64-bit RGBA, so it is brought back to 32-bit BGRA to match the
            // image's layout.
            converted.Initialize(transformed, PixelFormat.Format32bppBGRA, BitmapDitherType.None, null, 0.0, BitmapPaletteType.Custom);
            // Pixels are copied into a separate buffer and only then over the image, so a failed
            // copy leaves the image as it was.
            byte[] pixels = new byte[image.Pixels.Length];
            ((IWICBitmapSource)converted).CopyPixels((uint)image.Stride, pixels);
            pixels.CopyTo(image.Pixels, 0);
            return true;
        }
        catch (Exception e) when (IsWicFailure(e))
        {
            Log.Warn("colour", "a picture's colour profile couldn't be applied: " + e.Message);
            return false;
        }
        finally
        {
            for (int i = owned.Count - 1; i >= 0; i--)
            {
                owned[i].Dispose();
            }
        }
    }

    /// <summary>A picture's pixels, as far as this runtime can read them now - and where they still have to go.</summary>
    /// <param name="Pixels">The pixels: the frame itself, or the colour transform's output when something was asked of them.</param>
    /// <param name="Then">When not null, apply it with <see cref="Finish"/> before anything else touches the pixels.</param>
    /// <param name="From">What the picture asked for, for a log line; null when it needed nothing.</param>
    public readonly record struct Source(IWICBitmapSource Pixels, SrgbConverter? Then, string? From)
    {
        /// <summary>Applies the sRGB conversion <see cref="Srgb"/> deferred, if there is one.</summary>
        public void Finish(BgraImage image)
        {
            if (Then is { } converter)
            {
                Convert(converter, image);
            }
        }
    }

    /// <summary>
    ///     What a frame's colour contexts ask of its pixels: nothing for sRGB, a deferred conversion where a converter
    ///     can be built for the colour space, and otherwise WIC's colour transform.
    /// </summary>
    /// <remarks>
    ///     An ICC profile context is preferred over an EXIF colour space. Where the frame has no context, a PNG's own
    ///     <c>sRGB</c>, <c>gAMA</c> and <c>cHRM</c> chunks say where it came from.
    /// </remarks>
    public static Source Srgb(IWICImagingFactory factory, IWICBitmapFrameDecode frame, IList<IDisposable> owned)
    {
        IWICColorContext[] contexts = [];
        try
        {
            // A null result counts as no contexts, the same as contexts that cannot be read.
            contexts = frame.TryGetColorContexts(factory) ?? [];
        }
        catch (Exception e) when (IsWicFailure(e))
        {
            // Contexts that can't be read count as none: the picture is shown as it is.
        }

        // An ICC profile context wins over an EXIF one whatever order the frame lists them in.
        // Every context that is not chosen is disposed straight away, and the chosen one goes to
        // the caller through owned.
        IWICColorContext? chosen = contexts.FirstOrDefault(c => Kind(c) == ColorContextType.Profile)
            ?? contexts.FirstOrDefault(c => Kind(c) == ColorContextType.ExifColorSpace);
        foreach (IWICColorContext context in contexts)
        {
            if (ReferenceEquals(context, chosen))
            {
                owned.Add(context);
            }
            else
            {
                context.Dispose();
            }
        }

        if (chosen is null)
        {
            // No context: the picture's own chunks say where it came from.
            ColorSpace? asked = PngChunks(frame);
            if (asked is null || asked.IsSrgb)
            {
                return new(frame, null, null);
            }

            // A non-sRGB PNG colour space is returned with a deferred converter, which may be null
            // if none can be built; the frame is passed on as it is.
            return new(frame, SrgbConverter.Create(asked), asked.Description);
        }

        string from;
        if (Kind(chosen) == ColorContextType.ExifColorSpace)
        {
            uint? exif = ExifColorSpace(chosen);
            // EXIF colour space 1 is treated as sRGB. A missing value and ushort.MaxValue are also
            // left unconverted.
            if (exif is null or 1 or ushort.MaxValue)
            {
                return new(frame, null, null);
            }

            from = $"EXIF colour space {exif}";
        }
        else
        {
            // A profile whose bytes cannot be read gives a null colour space, and that case falls
            // through to WIC's transform.
            ColorSpace? cs = Profile(chosen) is { } p ? ColorSpace.FromIcc(p) : null;
            if (cs is { IsSrgb: true })
            {
                return new(frame, null, null);
            }

            if (SrgbConverter.Create(cs) is { } converter)
            {
                return new(frame, converter, cs.Description);
            }

            from = "an ICC profile";
        }

        // No converter for this colour space: WIC's colour transform does what the context tells.
        if (Transform(factory, frame, chosen, owned) is { } transformed)
        {
            return new(transformed, null, from);
        }

        Log.Warn("colour", "a picture's colour profile (" + from + ") couldn't be applied: shown as it is");
        return new(frame, null, null);
    }

    /// <summary>Converts an image to sRGB band by band, in parallel for large images.</summary>
    private static void Convert(SrgbConverter converter, BgraImage image)
    {
        // Rounds up so a partial last band is included: a height of 130 gives 3 bands of 64, 64
        // and 2 rows.
        int bands = (image.Height + EncodingBand - 1) / EncodingBand;
        // Widening to long keeps width times height from overflowing int. Images under a million
        // pixels, for example 1000 by 999, are converted on one thread.
        if ((long)image.Width * image.Height < ParallelPixelLimit)
        {
            for (int b = 0; b < bands; b++)
            {
                Band(b);
            }
        }
        else
        {
            Parallel.For(0, bands, Band);
        }

        void Band(int b)
        {
            int first = b * EncodingBand;
            for (int row = first, end = Math.Min(image.Height, first + EncodingBand); row < end; row++)
            {
                converter.Convert(image.Row(row), image.Width);
            }
        }
    }

    /// <summary>WIC's colour transform from the given context to sRGB, or null where no pixel format takes it.</summary>
    private static IWICBitmapSource? Transform(IWICImagingFactory factory, IWICBitmapSource source, IWICColorContext context, IList<IDisposable> owned)
    {
        IWICColorContext sRGB;
        try
        {
            sRGB = factory.CreateColorContext();
            owned.Add(sRGB);
            // The target context is EXIF colour space 1, the same value Srgb treats as sRGB.
            sRGB.InitializeFromExifColorSpace(1);
        }
        catch (Exception e) when (IsWicFailure(e))
        {
            return null;
        }

        // The source as it is first; failing that, converted to 64-bit RGBA, and last to 32-bit BGRA.
        Guid?[] devices = [null, PixelFormat.Format64bppRGBA, PixelFormat.Format32bppBGRA];
        foreach (Guid? device in devices)
        {
            try
            {
                IWICBitmapSource feed = source;
                if (device is { } format)
                {
                    IWICFormatConverter convert = factory.CreateFormatConverter();
                    owned.Add(convert);
                    convert.Initialize(source, format, BitmapDitherType.None, null, 0.0, BitmapPaletteType.Custom);
                    feed = convert;
                }

                IWICColorTransform transform = factory.CreateColorTransformer();
                owned.Add(transform);
                // Each attempt adds what it creates to owned, so a format that fails is still
                // disposed by the caller.
                transform.Initialize(feed, context, sRGB, PixelFormat.Format64bppRGBA);
                return transform;
            }
            catch (Exception e) when (IsWicFailure(e))
            {
                // This format declined the transform; the next may take it.
            }
        }

        return null;
    }

    /// <summary>A PNG's own statement of its colour space - <c>sRGB</c>, failing that <c>gAMA</c> with <c>cHRM</c> - through WIC's metadata reader.</summary>
    private static ColorSpace? PngChunks(IWICBitmapFrameDecode frame)
    {
        IWICMetadataQueryReader reader;
        try
        {
            reader = frame.MetadataQueryReader;
        }
        catch (Exception e) when (IsWicFailure(e))
        {
            return null;
        }

        using (reader)
        {
            try
            {
                if (reader.ContainerFormat != ContainerFormatGuids.Png)
                {
                    return null;
                }
            }
            catch (Exception e) when (IsWicFailure(e))
            {
                return null;
            }

            // An sRGB chunk counts as sRGB whatever its rendering intent, as long as it is
            // present, even if gAMA or cHRM say otherwise.
            if (Number(reader, "/sRGB/RenderingIntent") is not null)
            {
                return ColorSpace.SRGB;
            }

            // gAMA stores the gamma times 100000, so 45455 gives 0.45455. A missing chunk gives
            // null and leads to returning null.
            double? gamma = Number(reader, "/gAMA/ImageGamma") / PngGammaScale;
            if (gamma is not > 0)
            {
                return null;
            }

            double[] ends = new[] { "WhitePointX", "WhitePointY", "RedX", "RedY", "GreenX", "GreenY", "BlueX", "BlueY" }
                .Select(n => Number(reader, "/cHRM/" + n) / CoordinateScale ?? 0).ToArray();
            if (ends.All(v => v is > 0 and < 1))
            {
                try
                {
                    return ColorSpace.FromChromaticities(
                        new ColorSpace.XY(ends[0], ends[1]), new ColorSpace.XY(ends[2], ends[3]),
                        new ColorSpace.XY(ends[4], ends[5]), new ColorSpace.XY(ends[6], ends[7]),
                        1 / gamma.Value, "cHRM");
                }
                catch (ArgumentException)
                {
                    // Chromaticities that describe no valid colour space: the gamma alone decides.
                }
            }

            // A gamma within 0.0001 of 0.45455 with no usable cHRM is treated as needing no
            // conversion.
            return Math.Abs(gamma.Value - DefaultEncoding) > EncodingTolerance ? ColorSpace.FromGamma(1 / gamma.Value) : null;
        }
    }

    /// <summary>A numeric metadata value as a double, whatever integer WIC decodes the path at; null where the path is absent (or the reader does not serve it to this codec).</summary>
    private static double? Number(IWICMetadataQueryReader reader, string path)
    {
        try
        {
            object? value = reader.GetMetadataByName(path).Value;
            return value switch
            {
                uint u => u,
                int i => i,
                ushort u => u,
                short i => i,
                byte b => b,
                _ => null,
            };
        }
        catch (Exception e) when (IsWicFailure(e))
        {
            return null;
        }
    }

    /// <summary>A colour context's kind, or Uninitialized where the decoder could not read one back as anything.</summary>
    private static ColorContextType Kind(IWICColorContext c)
    {
        try
        {
            return c.Type;
        }
        catch (Exception e) when (IsWicFailure(e))
        {
            return ColorContextType.Uninitialized;
        }
    }

    /// <summary>The EXIF colour space value, or null where the context does not carry one.</summary>
    private static uint? ExifColorSpace(IWICColorContext c)
    {
        try
        {
            return c.ExifColorSpace;
        }
        catch (Exception e) when (IsWicFailure(e))
        {
            return null;
        }
    }

    /// <summary>A profile context's raw ICC bytes, or null where the context does not carry profile bytes.</summary>
    private static unsafe byte[]? Profile(IWICColorContext c)
    {
        try
        {
            c.GetProfileBytes(0, null, out uint needed);
            // Zero or more than 64 MiB yields no profile, which stops a huge allocation driven by
            // the context's own size.
            if (needed > ProfileByteLimit || needed == 0)
            {
                return null;
            }

            byte[] buffer = new byte[(int)needed];
            unsafe
            {
                fixed (byte* handle = buffer)
                {
                    c.GetProfileBytes(needed, handle, out needed);
                }
            }

            // A second call that reports fewer bytes than the first is trimmed to that count,
            // never past the buffer.
            return needed == buffer.Length ? buffer : buffer[..(int)Math.Min(needed, (uint)buffer.Length)];
        }
        catch (Exception e) when (IsWicFailure(e))
        {
            return null;
        }
    }

    /// <summary>WIC's family of failure - a decoder this runtime declines, a context it refuses, a buffer it won't give.</summary>
    private static bool IsWicFailure(Exception e) => e is SharpGenException or ComException or InvalidCastException or ArgumentException or InvalidOperationException or NotSupportedException or OverflowException;
}
