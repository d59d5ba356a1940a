using System.Runtime.InteropServices;

namespace Clap.Platform;

/// <summary>
/// The COM marker interface IAgileObject: an object that implements it may be called from any
/// apartment without marshalling, as callbacks from the audio and WinRT activation APIs are. It
/// has no methods; implementing it is the whole contract.
/// </summary>
[ComImport]
[Guid("94EA2B94-E9CC-49E0-C0FF-EE64CA8F5B90")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IAgileObject
{
}
