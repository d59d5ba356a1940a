/*
 * Creates one hardware Direct3D 11 device, built lazily and shared through Shared. Alongside it
 * come the immediate context, the lock that guards that context, the adapter name and a WinRT
 * IDirect3DDevice made from the same DXGI device. ReadBack copies a texture region into a
 * CPU-readable staging texture, maps it and copies its rows into a new BgraImage. ContextLock is
 * held from the copy until the rows are read, so other threads must take the same lock before
 * touching Context.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics.DirectX.Direct3D11;
using MapFlags = Vortice.Direct3D11.MapFlags;

namespace Clap.Media;

/// <summary>The app-wide Direct3D 11 device, with a WinRT interop device for the same
/// hardware device.</summary>
public sealed class GraphicsDevice : IDisposable
{
    /// <summary>
    /// Native export that wraps a DXGI device as a WinRT object; it returns an HRESULT and hands
    /// back an inspectable pointer through the out parameter.
    /// </summary>
    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice", ExactSpelling = true)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode builds the device once, on the first read of
    /// Shared, even when several threads ask at the same time.
    /// </summary>
    private static readonly Lazy<GraphicsDevice> SharedDevice = new(() => new GraphicsDevice());
    public static GraphicsDevice Shared => SharedDevice.Value;

    /// <summary>The ID3D11Device (use <see cref="Context"/> only while holding
    /// <see cref="ContextLock"/>).</summary>
    public ID3D11Device Device { get; }
    public ID3D11DeviceContext Context { get; }
    public System.Threading.Lock ContextLock { get; } = new();

    /// <summary>The WinRT IDirect3DDevice wrapping the same device.</summary>
    public IDirect3DDevice WinRTDevice { get; }
    public string AdapterName { get; }

    public GraphicsDevice()
    {
        // Asks for feature level 11.1 and falls back to 11.0; the flags enable BGRA surfaces and
        // the video APIs on the device.
        var result = D3D11.D3D11CreateDevice(IntPtr.Zero, DriverType.Hardware,
            DeviceCreationFlags.BgraSupport | DeviceCreationFlags.VideoSupport,
            [FeatureLevel.Level_11_1, FeatureLevel.Level_11_0], out var device, out var context);
        // Throws on a failed HRESULT, so the properties below are never set from an invalid
        // device.
        result.CheckError();
        Device = device;
        Context = context;

        // Make the device thread-safe.
        using (var mt = Device.QueryInterface<ID3D11Multithread>())
            mt.SetMultithreadProtected(true);

        // The DXGI view of the device supplies the adapter description and is the input for the
        // WinRT interop call.
        using var dxgiDevice = Device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        AdapterName = adapter.Description.Description;

        Marshal.ThrowExceptionForHR(CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out var inspectable));
        WinRTDevice = WinRT.MarshalInterface<IDirect3DDevice>.FromAbi(inspectable);
        // Releases the reference that came back through the out parameter, once the managed
        // wrapper has been created from it.
        Marshal.Release(inspectable);
    }

    /// <summary>
    /// Read a GPU texture back into a BGRA buffer (copy to a staging texture, then
    /// map). The shared <see cref="ContextLock"/> is held across the whole copy+map+pixel-read.
    /// </summary>
    public unsafe BgraImage ReadBack(ID3D11Texture2D texture, Box? region = null)
    {
        var description = texture.Description;
        // Without a region the box covers the whole first mip level: from (0,0,0) to (Width,
        // Height, 1).
        var box = region ?? new Box(0, 0, 0, (int)description.Width, (int)description.Height, 1);
        int width = box.Right - box.Left, height = box.Bottom - box.Top;
        // The staging texture has the source format and the size of the region, so the copy below
        // lands at its origin.
        var staging = Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
            Format = description.Format, SampleDescription = new(1, 0),
            Usage = ResourceUsage.Staging, BindFlags = 0, CPUAccessFlags = CpuAccessFlags.Read,
            MiscFlags = 0,
        });
        try
        {
            using (ContextLock.EnterScope())
            {
                Context.CopySubresourceRegion(staging, 0, 0, 0, 0, texture, 0, box);
                var mapped = Context.Map(staging, 0, MapMode.Read, MapFlags.None);
                try
                {
                    var image = new BgraImage(width, height);
                    // Rows are stepped by RowPitch because mapped rows can be wider than width ×
                    // 4; each row copies width × 4 bytes.
                    for (int y = 0; y < height; y++)
                        new ReadOnlySpan<byte>((void*)(mapped.DataPointer + y * (nint)mapped.RowPitch), width * 4)
                            .CopyTo(image.Row(y));
                    return image;
                }
                finally { Context.Unmap(staging, 0); }
            }
        }
        finally { staging.Dispose(); }
    }
    /// <summary>
    /// Releases the WinRT wrapper first, then the context, then the device it came from.
    /// </summary>
    public void Dispose()
    {
        WinRTDevice.Dispose();
        Context.Dispose();
        Device.Dispose();
    }
}
