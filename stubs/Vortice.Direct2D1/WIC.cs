// Plain stand-in for the Windows Imaging Component part of the NuGet package Vortice.Direct2D1 (namespace Vortice.WIC),
// which no registry here serves. Only what Clap calls; nothing is decoded or encoded, sizes are empty and create methods
// return new empty objects. The format GUIDs are the Windows SDK's identifiers.
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Vortice.Mathematics;

namespace Vortice.WIC;

public enum BitmapInterpolationMode { NearestNeighbor, Linear, Cubic, Fant, HighQualityCubic }
public enum BitmapEncoderCacheOption { InMemory, TempFile, NoCache }
public enum DecodeOptions { CacheOnDemand }
public enum BitmapDitherType { None = 0, Solid = 0 }
public enum BitmapPaletteType { Custom = 0 }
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

public partial class IWICImagingFactory : ComObject
{
    public IWICStream CreateStream(Stream stream) => new();
    public IWICBitmapDecoder CreateDecoderFromFileName(string fileName, FileAccess desiredAccess, DecodeOptions metadataOptions) => new();
    public IWICBitmapDecoder CreateDecoderFromStream(IWICStream stream, DecodeOptions metadataOptions) => new();
    public IWICBitmapEncoder CreateEncoder(Guid containerFormat) => new();
    public IWICFormatConverter CreateFormatConverter() => new();
    public IWICBitmapScaler CreateBitmapScaler() => new();
    public IWICBitmapClipper CreateBitmapClipper() => new();
    public IWICBitmapFlipRotator CreateBitmapFlipRotator() => new();
    public IWICColorContext CreateColorContext() => new();
    public IWICColorTransform CreateColorTransformer() => new();
    public IWICBitmap CreateBitmapFromMemory(uint width, uint height, Guid pixelFormat, uint stride, uint bufferSize, IntPtr buffer) => new();
    public unsafe IWICBitmap CreateBitmapFromMemory(uint width, uint height, Guid pixelFormat, uint stride, uint bufferSize, void* buffer) => new();
    public IWICBitmap CreateBitmapFromMemory<T>(uint width, uint height, Guid pixelFormat, T[] source, uint stride = 0) where T : unmanaged => new();
}
public partial class IWICStream : ComObject { }
public partial class IWICPalette : ComObject { }
public partial class IPropertyBag2 : ComObject { public void Set<T>(string name, T value) { } }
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
public partial class IWICBitmapSource : ComObject
{
    public SizeI Size => default;
    public Guid PixelFormat => Guid.Empty;
    public void GetResolution(out double dpiX, out double dpiY) { dpiX = 96; dpiY = 96; }
    public void CopyPixels(uint stride, byte[] output) { }
    public void CopyPixels(RectI rectangle, uint stride, uint bufferSize, IntPtr buffer) { }
}
public partial class IWICBitmap : IWICBitmapSource { }
public partial class IWICBitmapFrameDecode : IWICBitmapSource
{
    public IWICMetadataQueryReader MetadataQueryReader => new();
    public IWICColorContext[]? TryGetColorContexts(IWICImagingFactory factory) => [];
}
public partial class IWICFormatConverter : IWICBitmapSource
{
    public void Initialize(IWICBitmapSource source, Guid destinationFormat, BitmapDitherType dither = BitmapDitherType.None, IWICPalette? palette = null, double alphaThresholdPercent = 0, BitmapPaletteType paletteTranslate = BitmapPaletteType.Custom) { }
}
public partial class IWICBitmapScaler : IWICBitmapSource
{
    public void Initialize(IWICBitmapSource source, uint width, uint height, BitmapInterpolationMode mode) { }
}
public partial class IWICBitmapClipper : IWICBitmapSource { public void Initialize(IWICBitmapSource source, RectI rectangle) { } }
public partial class IWICBitmapFlipRotator : IWICBitmapSource { public void Initialize(IWICBitmapSource source, BitmapTransformOptions options) { } }
public partial class IWICColorTransform : IWICBitmapSource
{
    public void Initialize(IWICBitmapSource source, IWICColorContext contextSource, IWICColorContext contextDestination, Guid pixelFormatDestination) { }
}
public partial class IWICBitmapDecoder : ComObject
{
    public Guid ContainerFormat => Guid.Empty;
    public uint FrameCount => 0;
    public IWICBitmapFrameDecode GetFrame(uint index) => new();
}
public partial class IWICBitmapEncoder : ComObject
{
    public void Initialize(IWICStream stream, BitmapEncoderCacheOption cacheOption) { }
    public IWICBitmapFrameEncode CreateNewFrame(out IPropertyBag2? encoderOptions) { encoderOptions = null; return new(); }
    public void Commit() { }
}
public partial class IWICBitmapFrameEncode : ComObject
{
    public void Initialize(IPropertyBag2? encoderOptions = null) { }
    public void SetSize(uint width, uint height) { }
    public void SetResolution(double dpiX, double dpiY) { }
    public void SetPixelFormat(ref Guid pixelFormat) { }
    public void WritePixels(uint lineCount, uint stride, byte[] pixels) { }
    public void Commit() { }
}
