// Stand-in for the Windows Imaging Component part of the NuGet package Vortice.Direct2D1 (namespace Vortice.WIC), which
// no registry here serves: a small working codec library holding the types and members Clap calls, written from its callers.
// - Decoders read PNG, JPEG, BMP and GIF (its first frame) through StbImageSharp; any other container fails as WIC fails
//   for a missing codec (WINCODEC_ERR_COMPONENTNOTFOUND). The resolution is PNG's pHYs (read by Clap.Core's Png), JPEG's
//   JFIF density or BMP's header, else 96 DPI.
// - The format converter (24bpp BGR, 32bpp BGRA, 32bpp premultiplied BGRA), scaler (area average), clipper and
//   flip-rotator work on those pixels.
// - Encoders write PNG (Clap.Core's PngWriter, pHYs from SetResolution) and JPEG (StbImageWriteSharp, ImageQuality
//   from the options bag) to the stream under the IWICStream.
// - Colour contexts and the metadata reader stay plain: a frame has no profile and no metadata, so it counts as sRGB
//   and upright; the colour transform declines, as WIC does for a pair of formats it can't take.
// Failures are SharpGenExceptions with WIC's codes. The format and container GUIDs are the Windows SDK's identifiers.
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Clap.Core.Imaging;
using StbImageSharp;
using StbImageWriteSharp;
using Vortice.Mathematics;
using ReadComponents = StbImageSharp.ColorComponents;
using WriteComponents = StbImageWriteSharp.ColorComponents;

namespace Vortice.WIC;

public enum BitmapInterpolationMode { Fant = 3, HighQualityCubic = 4 }
public enum BitmapEncoderCacheOption { NoCache = 2 }
public enum DecodeOptions { CacheOnDemand }
public enum BitmapDitherType { None }
public enum BitmapPaletteType { Custom }
[Flags] public enum BitmapTransformOptions { Rotate0 = 0, Rotate90 = 1, Rotate180 = 2, Rotate270 = 3, FlipHorizontal = 8, FlipVertical = 16 }
public enum ColorContextType { Uninitialized, Profile, ExifColorSpace }

public static class PixelFormat
{
    public static readonly Guid Format24bppBGR = new("6fddc324-4e03-4bfe-b185-3d77768dc90c");
    public static readonly Guid Format32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
    public static readonly Guid Format64bppRGBA = new("6fddc324-4e03-4bfe-b185-3d77768dc916");
}
public static class ContainerFormatGuids
{
    public static readonly Guid Bmp = new("0af1d87e-fcfe-4188-bdeb-a7906471cbe3");
    public static readonly Guid Png = new("1b7cfaf4-713f-473c-bbcd-6137425faeaf");
    public static readonly Guid Ico = new("a3a860c4-338f-4c17-919a-fba4b5628f21");
    public static readonly Guid Jpeg = new("19e4a5aa-5662-4fc5-a0c0-1758028e1057");
    public static readonly Guid Tiff = new("163bcc30-e2e9-4f0b-961d-a3e9fdb788a3");
    public static readonly Guid Gif = new("1f8a5601-7d4d-4cbd-9c82-1bc8d4eeb9a5");
    public static readonly Guid Wmp = new("57a37caa-367a-4540-916b-f183c5093a4b");
    public static readonly Guid Dds = new("9967cb95-2e85-4ac8-8ca2-83d7ccd425c9");
    public static readonly Guid Adng = new("f3ff6d0d-38c0-41c4-b1fe-1f3824f17b84");
    public static readonly Guid Heif = new("e1e62521-6787-405b-a339-500715b5763f");
    public static readonly Guid Webp = new("e094b0e2-67f2-45b3-b0ea-115337ca7cf3");
    public static readonly Guid Raw = new("fe99ce60-f19c-433c-a3ae-00acefa9ca21");
    public static readonly Guid JpegXL = new("fec14e3f-427a-4736-aae6-27ed84f69322");
}

/// <summary>WIC's failure codes, thrown as Vortice throws a failed HRESULT.</summary>
internal static class Wincodec
{
    public const uint WrongState = 0x88982F04, NotInitialized = 0x88982F0C, TooManyScanLines = 0x88982F46, ComponentNotFound = 0x88982F50,
        BadImage = 0x88982F60, BadHeader = 0x88982F61, UnsupportedPixelFormat = 0x88982F80, UnsupportedOperation = 0x88982F81,
        InsufficientBuffer = 0x88982F8C, InvalidArg = 0x80070057;

    public static SharpGenException Fail(uint code, string message, Exception? inner = null) => new(new Result(code), message, inner);
}

/// <summary>Pixels in one of the formats above, rows packed.</summary>
internal sealed record Raster(int Width, int Height, Guid Format, byte[] Data)
{
    public int Bpp => BytesPerPixel(Format);
    public int Stride => Width * Bpp;

    public static int BytesPerPixel(Guid format) =>
        format == PixelFormat.Format24bppBGR ? 3
        : format == PixelFormat.Format32bppBGRA || format == PixelFormat.Format32bppPBGRA ? 4
        : throw Wincodec.Fail(Wincodec.UnsupportedPixelFormat, "no converter here takes this pixel format");

    /// <summary>Rows of <paramref name="stride"/> bytes from a caller's buffer, copied.</summary>
    public static Raster From(int width, int height, Guid format, ReadOnlySpan<byte> source, int stride)
    {
        int row = width * BytesPerPixel(format);
        stride = stride > 0 ? stride : row;
        if (width <= 0 || height <= 0 || stride < row) throw Wincodec.Fail(Wincodec.InvalidArg, "bad bitmap size or stride");
        if ((long)stride * (height - 1) + row > source.Length) throw Wincodec.Fail(Wincodec.InsufficientBuffer, "the buffer is smaller than the bitmap");
        var data = new byte[row * height];
        for (int y = 0; y < height; y++) source.Slice(y * stride, row).CopyTo(data.AsSpan(y * row));
        return new(width, height, format, data);
    }

    public Raster Convert(Guid to)
    {
        int bpp = BytesPerPixel(to), n = Width * Height;
        if (to == Format) return this;
        // Through straight BGRA: 24bpp gains an opaque alpha, premultiplied pixels are divided out.
        var bgra = Format == PixelFormat.Format32bppBGRA ? Data : new byte[n * 4];
        for (int i = 0; Format != PixelFormat.Format32bppBGRA && i < n; i++)
        {
            if (Format == PixelFormat.Format24bppBGR) { Data.AsSpan(i * 3, 3).CopyTo(bgra.AsSpan(i * 4)); bgra[i * 4 + 3] = 255; continue; }
            int a = Data[i * 4 + 3];
            for (int c = 0; c < 3; c++) bgra[i * 4 + c] = (byte)(a == 0 ? 0 : Math.Min(255, (Data[i * 4 + c] * 255 + a / 2) / a));
            bgra[i * 4 + 3] = (byte)a;
        }
        if (to == PixelFormat.Format32bppBGRA) return new(Width, Height, to, bgra);
        var output = new byte[n * bpp];
        for (int i = 0; i < n; i++)
        {
            int a = bgra[i * 4 + 3];
            // 24bpp drops alpha as it is; premultiplied scales each colour by it.
            for (int c = 0; c < 3; c++) output[i * bpp + c] = bpp == 3 ? bgra[i * 4 + c] : (byte)((bgra[i * 4 + c] * a + 127) / 255);
            if (bpp == 4) output[i * 4 + 3] = (byte)a;
        }
        return new(Width, Height, to, output);
    }

    /// <summary>Each new pixel is the average of the source area it covers, weighted by how much of each pixel it covers.</summary>
    public Raster Scale(int width, int height)
    {
        if (width <= 0 || height <= 0) throw Wincodec.Fail(Wincodec.InvalidArg, "a scaled size must not be empty");
        if (width == Width && height == Height) return this;
        int c = Bpp;
        var across = Spans(Width, width);
        var down = Spans(Height, height);
        var rows = new float[Height * width * c];
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < width; x++)
                for (int k = 0; k < across[x].Weights.Length; k++)
                    for (int ch = 0, s = (y * Width + across[x].First + k) * c, t = (y * width + x) * c; ch < c; ch++)
                        rows[t + ch] += across[x].Weights[k] * Data[s + ch];
        var output = new byte[width * height * c];
        for (int y = 0; y < height; y++)
            for (int i = 0; i < width * c; i++)
            {
                float sum = 0;
                for (int k = 0; k < down[y].Weights.Length; k++) sum += down[y].Weights[k] * rows[(down[y].First + k) * width * c + i];
                output[y * width * c + i] = (byte)Math.Clamp(MathF.Round(sum), 0, 255);
            }
        return new(width, height, Format, output);
    }

    private static (int First, float[] Weights)[] Spans(int from, int to)
    {
        var spans = new (int, float[])[to];
        double step = (double)from / to;
        for (int t = 0; t < to; t++)
        {
            double a = t * step, b = Math.Min(from, a + step);
            int first = (int)a, last = Math.Min(from - 1, (int)Math.Ceiling(b) - 1);
            var weights = new float[last - first + 1];
            for (int s = first; s <= last; s++) weights[s - first] = (float)((Math.Min(b, s + 1) - Math.Max(a, s)) / (b - a));
            spans[t] = (first, weights);
        }
        return spans;
    }

    public Raster Clip(RectI r)
    {
        if (r.Left < 0 || r.Top < 0 || r.Width <= 0 || r.Height <= 0 || r.Right > Width || r.Bottom > Height)
            throw Wincodec.Fail(Wincodec.InvalidArg, "the rectangle lies outside the bitmap");
        if (r.Width == Width && r.Height == Height) return this;
        var data = new byte[r.Width * r.Height * Bpp];
        for (int y = 0; y < r.Height; y++) Data.AsSpan((r.Top + y) * Stride + r.Left * Bpp, r.Width * Bpp).CopyTo(data.AsSpan(y * r.Width * Bpp));
        return new(r.Width, r.Height, Format, data);
    }

    /// <summary>Flipped first, then turned clockwise by the quarter turns the options name.</summary>
    public Raster Transform(BitmapTransformOptions options)
    {
        int turns = (int)options & 3, c = Bpp, w = Width, h = Height;
        bool flipX = options.HasFlag(BitmapTransformOptions.FlipHorizontal), flipY = options.HasFlag(BitmapTransformOptions.FlipVertical);
        var (ow, oh) = turns % 2 == 1 ? (h, w) : (w, h);
        var data = new byte[Data.Length];
        for (int y = 0; y < oh; y++)
            for (int x = 0; x < ow; x++)
            {
                var (u, v) = turns switch { 0 => (x, y), 1 => (y, h - 1 - x), 2 => (w - 1 - x, h - 1 - y), _ => (w - 1 - y, x) };
                if (flipX) u = w - 1 - u;
                if (flipY) v = h - 1 - v;
                Data.AsSpan((v * w + u) * c, c).CopyTo(data.AsSpan((y * ow + x) * c));
            }
        return new(ow, oh, Format, data);
    }
}

public partial class IWICImagingFactory : ComObject
{
    public IWICStream CreateStream(Stream stream) => new(stream);

    public IWICBitmapDecoder CreateDecoderFromFileName(string fileName, FileAccess desiredAccess, DecodeOptions metadataOptions)
    {
        try { return new(File.ReadAllBytes(fileName)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new SharpGenException(new Result(e.HResult), e.Message, e); }
    }

    public IWICBitmapDecoder CreateDecoderFromStream(IWICStream stream, DecodeOptions metadataOptions)
    {
        using var copy = new MemoryStream();
        stream.Inner.CopyTo(copy);
        return new(copy.ToArray());
    }

    public IWICBitmapEncoder CreateEncoder(Guid containerFormat) =>
        containerFormat == ContainerFormatGuids.Png || containerFormat == ContainerFormatGuids.Jpeg
            ? new(containerFormat)
            : throw Wincodec.Fail(Wincodec.ComponentNotFound, "no encoder here writes this container");

    public IWICFormatConverter CreateFormatConverter() => new();
    public IWICBitmapScaler CreateBitmapScaler() => new();
    public IWICBitmapClipper CreateBitmapClipper() => new();
    public IWICBitmapFlipRotator CreateBitmapFlipRotator() => new();
    public IWICColorContext CreateColorContext() => new();
    public IWICColorTransform CreateColorTransformer() => new();

    public unsafe IWICBitmap CreateBitmapFromMemory(uint width, uint height, Guid pixelFormat, uint stride, uint bufferSize, IntPtr buffer) =>
        CreateBitmapFromMemory(width, height, pixelFormat, stride, bufferSize, (void*)buffer);

    public unsafe IWICBitmap CreateBitmapFromMemory(uint width, uint height, Guid pixelFormat, uint stride, uint bufferSize, void* buffer) =>
        new(Raster.From((int)width, (int)height, pixelFormat, new ReadOnlySpan<byte>(buffer, (int)bufferSize), (int)stride));

    public IWICBitmap CreateBitmapFromMemory<T>(uint width, uint height, Guid pixelFormat, T[] source, uint stride = 0) where T : unmanaged =>
        new(Raster.From((int)width, (int)height, pixelFormat, MemoryMarshal.AsBytes(source.AsSpan()), (int)stride));
}

/// <summary>The caller's stream, which stays the caller's to dispose.</summary>
public partial class IWICStream : ComObject
{
    internal IWICStream(Stream stream) => Inner = stream;
    internal Stream Inner { get; }
}
public partial class IWICPalette : ComObject { }

/// <summary>An encoder's options; the JPEG frame reads ImageQuality (0 to 1) from it.</summary>
public partial class IPropertyBag2 : ComObject
{
    internal readonly Dictionary<string, object?> Values = new();
    public void Set<T>(string name, T value) => Values[name] = value;
}
public partial class IWICMetadataQueryReader : ComObject
{
    public Guid ContainerFormat => Guid.Empty;
    public Variant GetMetadataByName(string name) => default;
}
public partial class IWICColorContext : ComObject
{
    public ColorContextType Type => ColorContextType.Uninitialized;
    public uint ExifColorSpace => 0;
    public void InitializeFromExifColorSpace(uint value) { }
    public unsafe void InitializeFromMemory(byte* buffer, uint bufferSize) { }
    public unsafe void GetProfileBytes(uint bufferSize, byte* buffer, out uint actual) => actual = 0;
}

/// <summary>Every source makes its pixels once, when first asked, from the source it was initialized with.</summary>
public partial class IWICBitmapSource : ComObject
{
    private Raster? pixels;
    private protected IWICBitmapSource? Input;

    internal Raster Pixels => pixels ??= Make();
    private protected virtual Raster Make() => throw Wincodec.Fail(Wincodec.NotInitialized, "the source was not initialized");
    private protected virtual SizeI Extent => new(Pixels.Width, Pixels.Height);
    private protected virtual (double X, double Y) Resolution => Input?.Resolution ?? (96, 96);
    private protected IWICBitmapSource Source => Input ?? throw Wincodec.Fail(Wincodec.NotInitialized, "the source was not initialized");

    public SizeI Size => Extent;
    public void GetResolution(out double dpiX, out double dpiY) => (dpiX, dpiY) = Resolution;
    public void CopyPixels(uint stride, byte[] output) => CopyTo(new RectI(0, 0, Pixels.Width, Pixels.Height), (int)stride, output);
    public unsafe void CopyPixels(RectI rectangle, uint stride, uint bufferSize, IntPtr buffer) =>
        CopyTo(rectangle, (int)stride, new Span<byte>((void*)buffer, (int)bufferSize));

    private void CopyTo(RectI rect, int stride, Span<byte> output)
    {
        var clip = Pixels.Clip(rect);
        if (stride < clip.Stride) throw Wincodec.Fail(Wincodec.InvalidArg, "the stride is shorter than a row");
        if ((long)stride * (clip.Height - 1) + clip.Stride > output.Length) throw Wincodec.Fail(Wincodec.InsufficientBuffer, "the buffer is too small");
        for (int y = 0; y < clip.Height; y++) clip.Data.AsSpan(y * clip.Stride, clip.Stride).CopyTo(output[(y * stride)..]);
    }
}
public partial class IWICBitmap : IWICBitmapSource
{
    private readonly Raster memory;
    internal IWICBitmap(Raster memory) => this.memory = memory;
    private protected override Raster Make() => memory;
}

/// <summary>A decoded frame: its size comes from the header, its pixels are decoded when first read.</summary>
public partial class IWICBitmapFrameDecode : IWICBitmapSource
{
    private readonly byte[] file;
    private readonly Guid container;
    private readonly SizeI size;

    internal IWICBitmapFrameDecode(byte[] file, Guid container, SizeI size) => (this.file, this.container, this.size) = (file, container, size);

    public IWICMetadataQueryReader MetadataQueryReader => new();
    public IWICColorContext[]? TryGetColorContexts(IWICImagingFactory factory) => [];
    private protected override SizeI Extent => size;

    private protected override Raster Make()
    {
        ImageResult image;
        try { image = ImageResult.FromMemory(file, ReadComponents.RedGreenBlueAlpha); }
        catch (Exception e) { throw Wincodec.Fail(Wincodec.BadImage, e.Message, e); }
        var data = image.Data;
        for (int i = 0; i < data.Length; i += 4) (data[i], data[i + 2]) = (data[i + 2], data[i]);
        return new(image.Width, image.Height, PixelFormat.Format32bppBGRA, data);
    }

    /// <summary>PNG's pHYs in metres, JPEG's JFIF density per inch or centimetre, BMP's pixels per metre; else 96.</summary>
    private protected override (double X, double Y) Resolution
    {
        get
        {
            const double Metre = 0.0254;
            var d = file.AsSpan();
            if (container == ContainerFormatGuids.Png)
            {
                try { Png.Decode(d, out var png); return (png.DpiX ?? 96, png.DpiY ?? 96); }
                catch (PngException) { return (96, 96); }
            }
            else if (container == ContainerFormatGuids.Jpeg && d.Length >= 18 && d[2..4].SequenceEqual([(byte)0xFF, (byte)0xE0])
                     && d.Slice(6, 5).SequenceEqual("JFIF\0"u8) && d[13] is 1 or 2)
            {
                double perInch = d[13] == 1 ? 1 : 2.54;
                return (BinaryPrimitives.ReadUInt16BigEndian(d[14..]) * perInch, BinaryPrimitives.ReadUInt16BigEndian(d[16..]) * perInch);
            }
            else if (container == ContainerFormatGuids.Bmp && d.Length >= 46
                     && BinaryPrimitives.ReadInt32LittleEndian(d[38..]) is > 0 and var across && BinaryPrimitives.ReadInt32LittleEndian(d[42..]) is > 0 and var down)
            {
                return (across * Metre, down * Metre);
            }
            return (96, 96);
        }
    }
}
public partial class IWICFormatConverter : IWICBitmapSource
{
    private Guid format;

    public void Initialize(IWICBitmapSource source, Guid destinationFormat, BitmapDitherType dither = BitmapDitherType.None, IWICPalette? palette = null, double alphaThresholdPercent = 0, BitmapPaletteType paletteTranslate = BitmapPaletteType.Custom)
    {
        Raster.BytesPerPixel(destinationFormat);
        (Input, format) = (source, destinationFormat);
    }

    private protected override SizeI Extent => Source.Size;
    private protected override Raster Make() => Source.Pixels.Convert(format);
}
public partial class IWICBitmapScaler : IWICBitmapSource
{
    private SizeI size;

    /// <summary>Both modes average the area each new pixel covers.</summary>
    public void Initialize(IWICBitmapSource source, uint width, uint height, BitmapInterpolationMode mode) => (Input, size) = (source, new((int)width, (int)height));

    private protected override SizeI Extent => size;
    private protected override Raster Make() => Source.Pixels.Scale(size.Width, size.Height);
}
public partial class IWICBitmapClipper : IWICBitmapSource
{
    private RectI rectangle;
    public void Initialize(IWICBitmapSource source, RectI rectangle) => (Input, this.rectangle) = (source, rectangle);
    private protected override SizeI Extent => new(rectangle.Width, rectangle.Height);
    private protected override Raster Make() => Source.Pixels.Clip(rectangle);
}
public partial class IWICBitmapFlipRotator : IWICBitmapSource
{
    private BitmapTransformOptions options;
    public void Initialize(IWICBitmapSource source, BitmapTransformOptions options) => (Input, this.options) = (source, options);
    private protected override Raster Make() => Source.Pixels.Transform(options);
}

/// <summary>Plain: with no profiles there is nothing to transform between, so every request is declined.</summary>
public partial class IWICColorTransform : IWICBitmapSource
{
    public void Initialize(IWICBitmapSource source, IWICColorContext contextSource, IWICColorContext contextDestination, Guid pixelFormatDestination) =>
        throw Wincodec.Fail(Wincodec.UnsupportedOperation, "no colour management here");
}

public partial class IWICBitmapDecoder : ComObject
{
    private readonly byte[] file;
    private readonly SizeI size;

    /// <summary>The container is told by its signature; only those StbImageSharp reads have a decoder.</summary>
    internal IWICBitmapDecoder(byte[] file)
    {
        this.file = file;
        ContainerFormat = file switch
        {
            [0x89, (byte)'P', (byte)'N', (byte)'G', ..] => ContainerFormatGuids.Png,
            [0xFF, 0xD8, 0xFF, ..] => ContainerFormatGuids.Jpeg,
            [(byte)'B', (byte)'M', ..] => ContainerFormatGuids.Bmp,
            [(byte)'G', (byte)'I', (byte)'F', (byte)'8', ..] => ContainerFormatGuids.Gif,
            _ => throw Wincodec.Fail(Wincodec.ComponentNotFound, "no decoder here reads this picture"),
        };
        ImageInfo? info;
        try { info = ImageInfo.FromStream(new MemoryStream(file, writable: false)); }
        catch (Exception e) { throw Wincodec.Fail(Wincodec.BadHeader, e.Message, e); }
        size = info is { Width: > 0, Height: > 0 } i ? new(i.Width, i.Height) : throw Wincodec.Fail(Wincodec.BadHeader, "the picture's header can't be read");
    }

    public Guid ContainerFormat { get; }

    /// <summary>One frame: for a GIF, its first.</summary>
    public uint FrameCount => 1;

    public IWICBitmapFrameDecode GetFrame(uint index) =>
        index == 0 ? new(file, ContainerFormat, size) : throw Wincodec.Fail(Wincodec.InvalidArg, "no such frame");
}

public partial class IWICBitmapEncoder : ComObject
{
    private readonly Guid container;
    private Stream? output;

    internal IWICBitmapEncoder(Guid container) => this.container = container;

    public void Initialize(IWICStream stream, BitmapEncoderCacheOption cacheOption) => output = stream.Inner;

    public IWICBitmapFrameEncode CreateNewFrame(out IPropertyBag2? encoderOptions)
    {
        encoderOptions = new();
        return new(container, output ?? throw Wincodec.Fail(Wincodec.NotInitialized, "the encoder has no stream"));
    }

    public void Commit() => output?.Flush();
}

/// <summary>Gathers the rows written and encodes them on Commit into the encoder's stream.</summary>
public partial class IWICBitmapFrameEncode : ComObject
{
    private readonly Guid container;
    private readonly Stream output;
    private readonly MemoryStream rows = new();
    private int width, height, quality = 90;
    private (double X, double Y)? resolution;
    private Guid format;

    internal IWICBitmapFrameEncode(Guid container, Stream output) => (this.container, this.output) = (container, output);

    public void Initialize(IPropertyBag2? encoderOptions = null)
    {
        if (encoderOptions?.Values.GetValueOrDefault("ImageQuality") is float q) quality = Math.Clamp((int)Math.Round(q * 100), 1, 100);
    }

    public void SetSize(uint width, uint height) => (this.width, this.height) = ((int)width, (int)height);
    public void SetResolution(double dpiX, double dpiY) => resolution = (dpiX, dpiY);

    /// <summary>PNG takes 24bpp BGR and 32bpp BGRA, JPEG 24bpp BGR; any other is answered with the nearest it takes.</summary>
    public void SetPixelFormat(ref Guid pixelFormat) =>
        format = pixelFormat = container == ContainerFormatGuids.Png && pixelFormat != PixelFormat.Format24bppBGR ? PixelFormat.Format32bppBGRA : PixelFormat.Format24bppBGR;

    public void WritePixels(uint lineCount, uint stride, byte[] pixels)
    {
        if (width <= 0 || height <= 0 || format == Guid.Empty) throw Wincodec.Fail(Wincodec.WrongState, "size and pixel format come before the pixels");
        var lines = Raster.From(width, (int)lineCount, format, pixels, (int)stride);
        if (rows.Length + lines.Data.Length > (long)lines.Stride * height) throw Wincodec.Fail(Wincodec.TooManyScanLines, "more rows than the frame's height");
        rows.Write(lines.Data);
    }

    public void Commit()
    {
        int bpp = Raster.BytesPerPixel(format), stride = width * bpp;
        if (rows.Length != (long)stride * height) throw Wincodec.Fail(Wincodec.WrongState, "the frame's rows are not all written");
        var pixels = new Raster(width, height, format, rows.ToArray());
        if (container == ContainerFormatGuids.Jpeg)
        {
            // The JPEG writer takes RGB order.
            var rgb = pixels.Data;
            for (int i = 0; i < rgb.Length; i += bpp) (rgb[i], rgb[i + 2]) = (rgb[i + 2], rgb[i]);
            new ImageWriter().WriteJpg(rgb, width, height, WriteComponents.RedGreenBlue, output, quality);
            return;
        }
        // PNG through Clap's own writer, which takes BGRA rows; SetResolution's dpi becomes its pHYs.
        using var png = new PngWriter(output, width, height, new PngWriteOptions
        {
            HasAlpha = bpp == 4,
            Scale = resolution?.X / RasterImage.DefaultDotsPerInchPerScale,
        });
        png.WriteRows(pixels.Convert(PixelFormat.Format32bppBGRA).Data, height);
        png.Finish();
    }
}
