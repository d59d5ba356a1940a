// Plain stand-in for the NuGet package Vortice.WIC (namespace Vortice.WIC), which no registry here serves.
// Only what Clap calls; methods do nothing and create methods return new empty objects.
using SharpGen.Runtime;

namespace Vortice.WIC;

public enum BitmapInterpolationMode { NearestNeighbor, Linear, Cubic, Fant, HighQualityCubic }
public enum BitmapEncoderCacheOption { InMemory, TempFile, NoCache }

public static class PixelFormat
{
    public static readonly Guid Format24bppBGR = new("6fddc324-4e03-4bfe-b185-3d77768dc90c");
    public static readonly Guid Format32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
}
public static class ContainerFormatGuids
{
    public static readonly Guid Jpeg = new("19e4a5aa-5662-4fc5-a0c0-1758028e1057");
    public static readonly Guid Png = new("1b7cfaf4-713f-473c-bbcd-6137425faeaf");
}

public partial class IWICImagingFactory : ComObject { }
public partial class IWICBitmapSource : ComObject { }
public partial class IWICBitmap : IWICBitmapSource { }
public partial class IWICBitmapFrameDecode : IWICBitmapSource { }
public partial class IWICFormatConverter : IWICBitmapSource { }
public partial class IWICBitmapScaler : IWICBitmapSource { }
public partial class IWICBitmapClipper : IWICBitmapSource { }
public partial class IWICBitmapFlipRotator : IWICBitmapSource { }
public partial class IWICColorTransform : IWICBitmapSource { }
public partial class IWICBitmapDecoder : ComObject { }
public partial class IWICColorContext : ComObject { }
public partial class IWICMetadataQueryReader : ComObject { }
public partial class IWICStream : ComObject { }
