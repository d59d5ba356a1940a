using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Ole;
using Windows.Win32.System.SystemServices;
using Windows.Win32.System.Threading;

namespace Windows.Win32.System.Memory
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [Flags]
    public enum GLOBAL_ALLOC_FLAGS : uint
    {
        GHND = 0x0042,
        GMEM_FIXED = 0x0000,
        GMEM_MOVEABLE = 0x0002,
        GMEM_ZEROINIT = 0x0040,
        GPTR = 0x0040,
    }
}

namespace Windows.Win32.System.Threading
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum PROCESS_NAME_FORMAT : uint
    {
        PROCESS_NAME_WIN32 = 0,
        PROCESS_NAME_NATIVE = 1,
    }
}

namespace Windows.Win32.System.SystemServices
{
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [Flags]
    public enum MODIFIERKEYS_FLAGS : uint
    {
        MK_LBUTTON = 0x0001,
        MK_RBUTTON = 0x0002,
        MK_SHIFT = 0x0004,
        MK_CONTROL = 0x0008,
        MK_MBUTTON = 0x0010,
        MK_XBUTTON1 = 0x0020,
        MK_XBUTTON2 = 0x0040,
    }
}

namespace Windows.Win32.System.Ole
{
    [global::System.Runtime.InteropServices.ComImport, global::System.Runtime.InteropServices.Guid("00000121-0000-0000-C000-000000000046"), global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown), global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public interface IDropSource
    {
        [global::System.Runtime.InteropServices.PreserveSig]
        HRESULT QueryContinueDrag(BOOL fEscapePressed, System.SystemServices.MODIFIERKEYS_FLAGS grfKeyState);

        [global::System.Runtime.InteropServices.PreserveSig]
        HRESULT GiveFeedback(Ole.DROPEFFECT dwEffect);
    }

    [global::System.Runtime.InteropServices.ComImport, global::System.Runtime.InteropServices.Guid("00000122-0000-0000-C000-000000000046"), global::System.Runtime.InteropServices.InterfaceType(global::System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown), global::System.Runtime.Versioning.SupportedOSPlatform("windows5.0")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public unsafe interface IDropTarget
    {
        void DragEnter(Com.IDataObject pDataObj, System.SystemServices.MODIFIERKEYS_FLAGS grfKeyState, Foundation.POINTL pt, Ole.DROPEFFECT* pdwEffect);
        void DragOver(System.SystemServices.MODIFIERKEYS_FLAGS grfKeyState, Foundation.POINTL pt, Ole.DROPEFFECT* pdwEffect);
        void DragLeave();
        void Drop(Com.IDataObject pDataObj, System.SystemServices.MODIFIERKEYS_FLAGS grfKeyState, Foundation.POINTL pt, Ole.DROPEFFECT* pdwEffect);
    }
}
