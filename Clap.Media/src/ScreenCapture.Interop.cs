using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using Vortice.Direct3D11;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;

namespace Clap.Media;

/// <summary>The capture items for window and monitor handles, and the Direct3D texture behind a
/// captured surface: the two COM interop interfaces Windows.Graphics.Capture is used through.</summary>
public static partial class ScreenCapture
{
    [GeneratedComInterface]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    internal partial interface IGraphicsCaptureItemInterop
    {
        [PreserveSig] int CreateForWindow(nint window, in Guid iid, out nint result);
        [PreserveSig] int CreateForMonitor(nint monitor, in Guid iid, out nint result);
    }

    [GeneratedComInterface]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    internal partial interface IDirect3DDxgiInterfaceAccess
    {
        [PreserveSig] int GetInterface(in Guid iid, out nint result);
    }

    private static readonly StrategyBasedComWrappers Wrappers = new();

    /// <summary>A capture item for a window (<paramref name="monitor"/> false) or a monitor.</summary>
    private static GraphicsCaptureItem CreateItem(nint handle, bool monitor)
    {
        using WinRT.IObjectReference factory = WinRT.ActivationFactory.Get("Windows.Graphics.Capture.GraphicsCaptureItem");
        var interop = (IGraphicsCaptureItemInterop)Wrappers.GetOrCreateObjectForComInstance(factory.ThisPtr, CreateObjectFlags.None);
        int hr = monitor
            ? interop.CreateForMonitor(handle, in IidGraphicsCaptureItem, out nint item)
            : interop.CreateForWindow(handle, in IidGraphicsCaptureItem, out item);
        Marshal.ThrowExceptionForHR(hr);
        try { return GraphicsCaptureItem.FromAbi(item); }
        // FromAbi takes its own reference.
        finally { Marshal.Release(item); }
    }

    /// <summary>The Direct3D 11 texture of a captured surface; the caller disposes it.</summary>
    public static ID3D11Texture2D Texture(IDirect3DSurface surface)
    {
        nint unknown = WinRT.MarshalInterface<IDirect3DSurface>.FromManaged(surface);
        try
        {
            var access = (IDirect3DDxgiInterfaceAccess)Wrappers.GetOrCreateObjectForComInstance(unknown, CreateObjectFlags.None);
            Marshal.ThrowExceptionForHR(access.GetInterface(in IidTexture2D, out nint texture));
            return new ID3D11Texture2D(texture);
        }
        finally { Marshal.Release(unknown); }
    }
}
