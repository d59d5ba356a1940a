// Plain stand-in for the NuGet package Vortice.MediaFoundation (namespace Vortice.MediaFoundation), which no registry
// here serves. Only what Clap calls; methods do nothing and create methods return new empty objects.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;
    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFSample MFCreateSample() => new();
    public static IMFAttributes MFCreateAttributes(int initialSize) => new();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new();
}

public partial class IMFAttributes : ComObject { }
public partial class IMFMediaType : IMFAttributes { }
public partial class IMFSample : IMFAttributes { }
public partial class IMFMediaBuffer : ComObject { }
public partial class IMF2DBuffer : ComObject { }
public partial class IMFDXGIBuffer : ComObject { }
public partial class IMFDXGIDeviceManager : ComObject { }
public partial class IMFSourceReader : ComObject { }
public partial class IMFSinkWriter : ComObject { }
public partial class IMFSinkWriterEx : IMFSinkWriter { }
