/*
 * Encodes BgraImage buffers as PNG through WIC, then splices extra chunks into the encoded bytes:
 * an sRGB chunk always, plus optional Software and Description text. Decoding reads only the first
 * frame and passes it through PictureColour.Srgb. It can then scale the frame down, converts it to
 * 32-bit BGRA and copies it into a new BgraImage. All calls share one lazily created WIC factory.
 */
using Vortice.WIC;
using Stream = System.IO.Stream;

namespace Clap.Media;

/// <summary>PNG codec over WIC; every written file gets an sRGB chunk, since written colours
/// are sRGB-encoded.</summary>
public static class ImageCodec
{
    /// <summary>
    /// One imaging factory, created on first use and reused by every encode and decode call.
    /// </summary>
    private static readonly Lazy<IWICImagingFactory> FactoryLazy = new(() => new IWICImagingFactory());
    private static IWICImagingFactory Factory => FactoryLazy.Value;

    public static byte[] EncodePng(BgraImage image, double scale = 1, string? software = null,
                                   string? description = null, bool withAlpha = true)
    {
        using var stream = new MemoryStream();
        WritePng(image, stream, scale, software, description, withAlpha);
        return stream.ToArray();
    }

    public static void WritePng(BgraImage image, Stream output, double scale = 1, string? software = null,
                                string? description = null, bool withAlpha = true)
    {
        // WIC output is buffered here because the chunks are inserted into the finished byte array
        // before anything reaches the caller's stream.
        using var memory = new MemoryStream();
        WriteWicPng(image, memory, scale, withAlpha);
        // The sRGB chunk is always first in the list; text chunks follow only when their argument
        // is non-null, and InsertAfterHeader places them all after the PNG header.
        var chunks = new List<byte[]> { PngChunks.Srgb(0) };
        if (software != null) chunks.Add(PngChunks.Text("Software", software));
        if (description != null) chunks.Add(PngChunks.InternationalText("Description", description));
        var data = PngChunks.InsertAfterHeader(memory.ToArray(), chunks);
        output.Write(data);
    }

    private static void WriteWicPng(BgraImage image, Stream output, double scale, bool withAlpha)
    {
        using var stream = Factory.CreateStream(output);
        using var encoder = Factory.CreateEncoder(ContainerFormatGuids.Png);
        encoder.Initialize(stream, BitmapEncoderCacheOption.NoCache);
        using var frame = encoder.CreateNewFrame(out var properties);
        // The encoder option bag is not used; the frame is initialized with default options.
        properties?.Dispose();

        frame.Initialize();
        frame.SetSize((uint)image.Width, (uint)image.Height);
        const double dpi = 96;
        // Resolution is 96 DPI times scale, so scale 2 records 192 DPI while the pixel size stays
        // the same.
        frame.SetResolution(dpi * scale, dpi * scale);
        // Without alpha the frame is written as 24-bit BGR, so the alpha byte of each pixel is
        // dropped.
        var format = withAlpha ? PixelFormat.Format32bppBGRA : PixelFormat.Format24bppBGR;
        frame.SetPixelFormat(ref format);

        if (withAlpha)
        {
            // The buffer goes to WIC with its own stride, so padded rows are written correctly.
            frame.WritePixels((uint)image.Height, (uint)image.Stride, image.Pixels);
        }
        else
        {
            // Packs B, G, R from each 4-byte source pixel into 3 bytes; for pixel x=1, source
            // bytes 4–6 go to packed bytes 3–5.
            var packed = new byte[image.Width * 3 * image.Height];
            for (int y = 0; y < image.Height; y++)
            {
                var src = image.Row(y);
                var dst = packed.AsSpan(y * image.Width * 3, image.Width * 3);
                for (int x = 0, s = 0, t = 0; x < image.Width; x++, s += 4, t += 3)
                {
                    dst[t] = src[s]; dst[t + 1] = src[s + 1]; dst[t + 2] = src[s + 2];
                }
            }
            frame.WritePixels((uint)image.Height, (uint)(image.Width * 3), packed);
        }

        // The frame must be committed before the encoder, which finalizes the stream.
        frame.Commit();
        encoder.Commit();
    }

    /// <summary>Decode with colour management: the first frame is converted to sRGB.
    /// Returns the decoded image and its horizontal DPI resolution.</summary>
    public static (BgraImage Image, double DpiX) Decode(string path)
    {
        using var decoder = Factory.CreateDecoderFromFileName(path, FileAccess.Read, DecodeOptions.CacheOnDemand);
        return DecodeFirstFrame(decoder, 0);
    }

    public static (BgraImage Image, double DpiX) Decode(byte[] data)
    {
        using var memory = new MemoryStream(data);
        using var stream = Factory.CreateStream(memory);
        using var decoder = Factory.CreateDecoderFromStream(stream, DecodeOptions.CacheOnDemand);
        return DecodeFirstFrame(decoder, 0);
    }

    /// <summary>Decode, scaling the longest side down to <paramref name="maxSide"/>
    /// (0 = no scaling).</summary>
    public static (BgraImage Image, double DpiX) Decode(string path, int maxSide)
    {
        using var decoder = Factory.CreateDecoderFromFileName(path, FileAccess.Read, DecodeOptions.CacheOnDemand);
        return DecodeFirstFrame(decoder, maxSide);
    }

    private static (BgraImage, double) DecodeFirstFrame(IWICBitmapDecoder decoder, int maxSide)
    {
        using var frame = decoder.GetFrame(0);
        var disposables = new List<IDisposable>();
        try
        {
            var colour = PictureColour.Srgb(Factory, frame, disposables);
            var size = ((IWICBitmapSource)frame).Size;
            // Math.Min keeps scale at most 1, so images are never enlarged; for 4000×3000 and
            // maxSide 1000, scale is 0.25, giving 1000×750.
            double scale = maxSide > 0 ? Math.Min(1, (double)maxSide / Math.Max(size.Width, size.Height)) : 1;
            // Math.Max keeps each side at least 1 pixel, even for very thin images.
            int w = Math.Max(1, (int)Math.Round(size.Width * scale));
            int h = Math.Max(1, (int)Math.Round(size.Height * scale));

            IWICBitmapSource source = colour.Pixels;
            if (scale < 1)
            {
                // The scaler works on the colour-converted source and uses Fant interpolation.
                var scaler = Factory.CreateBitmapScaler();
                disposables.Add(scaler);
                scaler.Initialize(source, (uint)w, (uint)h, BitmapInterpolationMode.Fant);
                source = scaler;
            }
            var converter = Factory.CreateFormatConverter();
            disposables.Add(converter);
            // Whatever format the source has, the converter delivers 32-bit BGRA that matches
            // BgraImage's layout.
            converter.Initialize(source, PixelFormat.Format32bppBGRA, BitmapDitherType.None, null, 0, BitmapPaletteType.Custom);
            var image = new BgraImage(w, h);
            ((IWICBitmapSource)converter).CopyPixels((uint)image.Stride, image.Pixels);
            colour.Finish(image);
            ((IWICBitmapSource)frame).GetResolution(out var dpiX, out _);
            // The DPI is read from the original frame, so scaling does not change the returned
            // value.
            return (image, dpiX);
        }
        finally
        {
            // Disposes in reverse order of creation, so the converter and scaler go before
            // anything PictureColour added.
            for (int i = disposables.Count - 1; i >= 0; i--) disposables[i].Dispose();
        }
    }
}
