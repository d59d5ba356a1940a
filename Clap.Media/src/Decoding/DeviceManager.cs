using System;
using Vortice.MediaFoundation;

namespace Clap.Media.Decoding;

/// <summary>The one DXGI device manager every decoder on the device shares: decoding
/// and compositing in one process only helps if they touch the same surfaces.</summary>
public static class DeviceManager
{
	static readonly Lazy<IMFDXGIDeviceManager> Instance = new(() =>
	{
		MediaFactory.MFStartup(false).CheckError();
		IMFDXGIDeviceManager manager = MediaFactory.MFCreateDXGIDeviceManager();
		// Tied to the shared graphics device, so decoded surfaces can be used directly by the
		// compositor.
		manager.ResetDevice(GraphicsDevice.Shared.Device).CheckError();
		return manager;
	});
	public static IMFDXGIDeviceManager Shared => Instance.Value;
}
