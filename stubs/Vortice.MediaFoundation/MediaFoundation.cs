// Plain stand-in for the NuGet package Vortice.MediaFoundation (namespace Vortice.MediaFoundation: Windows' media
// codecs), which no registry here serves. Only what Clap calls; nothing is decoded or encoded, reads return no
// sample and create methods return new empty objects.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;

namespace Vortice.MediaFoundation;

public enum SourceReaderIndex { FirstVideoStream = unchecked((int)0xFFFFFFFC), AllStreams = unchecked((int)0xFFFFFFFE), MediaSource = unchecked((int)0xFFFFFFFF) }
[Flags] public enum SourceReaderControlFlag { None = 0 }
[Flags] public enum SourceReaderFlag { Error = 1, EndOfStream = 2, CurrentMediaTypeChanged = 32 }

public struct SinkWriterStatistics { public ulong NumSamplesReceived, NumSamplesEncoded; }

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => Result.Ok;
    public static IMFMediaType MFCreateMediaType() => new();
    public static IMFSample MFCreateSample() => new();
    public static IMFAttributes MFCreateAttributes(int initialSize) => new();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new() { MaxLength = maxLength };
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => new();
    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, IUnknown surface, uint subresourceIndex, bool bottomUpWhenLinear) => new();
    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes) => new();
    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputURL, IMFByteStream? byteStream, IMFAttributes? attributes) => new();
    public static ulong PackSize(uint width, uint height) => ((ulong)width << 32) | height;
    public static ulong PackRatio(int numerator, int denominator) => ((ulong)(uint)numerator << 32) | (uint)denominator;
}

public partial class IMFByteStream : ComObject { }
public partial class IMFAttributes : ComObject
{
    /// <summary>
    /// Set stores nothing, and the getters give zero or empty for any key, unlike Media Foundation,
    /// which returns what was set and fails on a missing key.
    /// </summary>
    public void Set<T>(Guid key, T value) { }
    public uint GetUInt32(Guid key) => 0;
    public ulong GetUInt64(Guid key) => 0;
    public Guid GetGUID(Guid key) => Guid.Empty;
    public string GetString(Guid key) => string.Empty;
}
public partial class IMFMediaType : IMFAttributes { }
public partial class IMFSample : IMFAttributes
{
    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }
    public void AddBuffer(IMFMediaBuffer buffer) { }
    public IMFMediaBuffer GetBufferByIndex(int index) => new();
    public IMFMediaBuffer ConvertToContiguousBuffer() => new();
}
public partial class IMFMediaBuffer : ComObject
{
    public override T QueryInterface<T>() => (T)Activator.CreateInstance(typeof(T))!;
    public override T? QueryInterfaceOrNull<T>() where T : class => QueryInterface<T>();
    byte[]? _data;
    public int MaxLength { get; init; }
    public int CurrentLength { get; set; }
    // Locking hands out a zeroed buffer of MaxLength bytes (at least one), kept as long as the buffer.
    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        _data ??= GC.AllocateArray<byte>(Math.Max(MaxLength, 1), pinned: true);
        buffer = Marshal.UnsafeAddrOfPinnedArrayElement(_data, 0); maxLength = MaxLength; currentLength = CurrentLength;
    }
    public void Unlock() { }
}
public partial class IMF2DBuffer : ComObject { public int ContiguousLength => 0; }
public partial class IMFDXGIBuffer : ComObject
{
    public uint SubresourceIndex => 0;
    public IntPtr GetResource(Guid riid) => IntPtr.Zero;
}
public partial class IMFDXGIDeviceManager : ComObject { public Result ResetDevice(IUnknown device) => Result.Ok; }
public partial class IMFTransform : ComObject { public IMFAttributes Attributes => new(); }
public partial class IMFSourceReader : ComObject
{
    public void SetStreamSelection(int streamIndex, bool selected) { }
    public void SetStreamSelection(SourceReaderIndex streamIndex, bool selected) { }
    public IMFMediaType GetNativeMediaType(int streamIndex, int mediaTypeIndex) => new();
    public IMFMediaType GetCurrentMediaType(int streamIndex) => new();
    public IMFMediaType GetCurrentMediaType(SourceReaderIndex streamIndex) => new();
    public void SetCurrentMediaType(int streamIndex, IMFMediaType mediaType) { }
    public void SetCurrentPosition(long position) { }
    public void SetCurrentMediaType(SourceReaderIndex streamIndex, IMFMediaType mediaType) { }
    public Variant GetPresentationAttribute(int streamIndex, Guid key) => default;
    public Variant GetPresentationAttribute(SourceReaderIndex streamIndex, Guid key) => default;
    /// <summary>
    /// Every read reports end of stream with no sample, unlike Media Foundation, which hands back
    /// decoded samples until the stream ends.
    /// </summary>
    public IMFSample? ReadSample(int streamIndex, SourceReaderControlFlag controlFlags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
    { actualStreamIndex = streamIndex; streamFlags = SourceReaderFlag.EndOfStream; timestamp = 0; return null; }
    public IMFSample? ReadSample(SourceReaderIndex streamIndex, SourceReaderControlFlag controlFlags, out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
        => ReadSample((int)streamIndex, controlFlags, out actualStreamIndex, out streamFlags, out timestamp);
}
public partial class IMFSinkWriter : ComObject
{
    public override T QueryInterface<T>() => (T)Activator.CreateInstance(typeof(T))!;
    public override T? QueryInterfaceOrNull<T>() where T : class => QueryInterface<T>();
    public int AddStream(IMFMediaType targetMediaType) => 0;
    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters) { }
    public void BeginWriting() { }
    /// <summary>
    /// Samples are dropped here; nothing is encoded or written out.
    /// </summary>
    public void WriteSample(int streamIndex, IMFSample sample) { }
    public SinkWriterStatistics GetStatistics(int streamIndex) => default;
    public IntPtr GetServiceForStream(int streamIndex, Guid guidService, Guid riid) => IntPtr.Zero;
#pragma warning disable CS0465 // the real API names it Finalize
    public void Finalize() { }
#pragma warning restore CS0465
}
public partial class IMFSinkWriterEx : IMFSinkWriter
{
    public void GetTransformForStream(int streamIndex, int transformIndex, out Guid category, out IMFTransform transform) { category = Guid.Empty; transform = new(); }
}
