/*
 * Adds overloads to the partial PInvoke class for window composition, GDI drawing, global memory,
 * process, file, console, shell and COM calls. Each wrapper turns spans, strings and in/out/ref
 * parameters into pinned pointers with fixed, then forwards to a pointer-based overload of the
 * same name or to a *Native method of the class. Wrappers that take a SafeHandle add a reference
 * before reading its raw value and release it in finally, so the handle cannot be closed during
 * the native call. Wrappers that return a SafeHandle build it first and fill it with
 * Marshal.InitHandle once the native call returns. OverloadResolutionPriority(1) makes the
 * compiler prefer these overloads when a call also matches one of lower priority.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Windows.Win32;

public static partial class PInvoke
{
    /// <summary>
    /// Pins both out arguments so the native function writes the horizontal and vertical DPI
    /// straight into the caller's variables. The HRESULT is returned unchanged, so the values only
    /// hold a result when it reports success.
    /// </summary>
    [SupportedOSPlatform("windows8.1")]
    [OverloadResolutionPriority(1)]
    public unsafe static global::Windows.Win32.Foundation.HRESULT GetDpiForMonitor(Windows.Win32.Graphics.Gdi.HMONITOR hmonitor, Windows.Win32.UI.HiDpi.MONITOR_DPI_TYPE dpiType, out uint dpiX, out uint dpiY)
    {
        fixed (uint* pdpiY = &dpiY)
        fixed (uint* pdpiX = &dpiX)
        {
            global::Windows.Win32.Foundation.HRESULT __result = GetDpiForMonitor(hmonitor, dpiType, pdpiX, pdpiY);
            return __result;
        }
    }


    /// <summary>
    /// The attribute buffer's size in bytes is taken from the span. For example, a caller reading a
    /// 4-byte value passes a span of exactly 4 bytes.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    public static unsafe global::Windows.Win32.Foundation.HRESULT DwmGetWindowAttribute(Windows.Win32.Foundation.HWND hwnd, Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE dwAttribute, global::System.Span<byte> pvAttribute)
    {
        // An empty span pins to a null pointer, and its size is passed as 0.
        fixed (byte* ppvAttribute = &pvAttribute.GetPinnableReference())
        {
            // Length is never negative, so the unchecked cast to uint keeps its value. A 16-byte
            // span passes cbAttribute 16.
            global::Windows.Win32.Foundation.HRESULT __result = DwmGetWindowAttribute(hwnd, dwAttribute, ppvAttribute, unchecked((uint)pvAttribute.Length));
            return __result;
        }
    }


    /// <summary>
    /// This is the pointer form that the span overload forwards to. It hands its arguments
    /// unchanged to DwmGetWindowAttributeNative, so cbAttribute must match the bytes that
    /// pvAttribute points at.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    public static unsafe global::Windows.Win32.Foundation.HRESULT DwmGetWindowAttribute(Windows.Win32.Foundation.HWND hwnd, [MarshalAs(UnmanagedType.U4)] Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE dwAttribute, void* pvAttribute, uint cbAttribute)
    {
        return DwmGetWindowAttributeNative(hwnd, dwAttribute, pvAttribute, cbAttribute);
    }


    /// <summary>
    /// Setter counterpart of the span getter. The bytes are only read, and their count becomes
    /// cbAttribute through the pointer overload below.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    public static unsafe global::Windows.Win32.Foundation.HRESULT DwmSetWindowAttribute(Windows.Win32.Foundation.HWND hwnd, Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE dwAttribute, global::System.ReadOnlySpan<byte> pvAttribute)
    {
        fixed (byte* ppvAttribute = &pvAttribute.GetPinnableReference())
        {
            global::Windows.Win32.Foundation.HRESULT __result = DwmSetWindowAttribute(hwnd, dwAttribute, ppvAttribute, unchecked((uint)pvAttribute.Length));
            return __result;
        }
    }


    /// <summary>
    /// The span overload above ends here. This overload forwards every argument directly to
    /// DwmSetWindowAttributeNative.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    public static unsafe global::Windows.Win32.Foundation.HRESULT DwmSetWindowAttribute(Windows.Win32.Foundation.HWND hwnd, [MarshalAs(UnmanagedType.U4)] Windows.Win32.Graphics.Dwm.DWMWINDOWATTRIBUTE dwAttribute, void* pvAttribute, uint cbAttribute)
    {
        return DwmSetWindowAttributeNative(hwnd, dwAttribute, pvAttribute, cbAttribute);
    }


    /// <summary>
    /// The in parameter passes the caller's MARGINS by reference, and fixed pins that storage. The
    /// native call therefore reads the caller's struct and not a copy.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    public unsafe static global::Windows.Win32.Foundation.HRESULT DwmExtendFrameIntoClientArea(Windows.Win32.Foundation.HWND hWnd, in Windows.Win32.UI.Controls.MARGINS pMarInset)
    {
        fixed (Windows.Win32.UI.Controls.MARGINS* ppMarInset = &pMarInset)
        {
            global::Windows.Win32.Foundation.HRESULT __result = DwmExtendFrameIntoClientArea(hWnd, ppMarInset);
            return __result;
        }
    }


    /// <summary>
    /// The native call fills the caller's struct in place through the pinned pointer, and the
    /// HRESULT comes back unchanged.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    public unsafe static global::Windows.Win32.Foundation.HRESULT DwmGetCompositionTimingInfo(Windows.Win32.Foundation.HWND hwnd, out Windows.Win32.Graphics.Dwm.DWM_TIMING_INFO pTimingInfo)
    {
        fixed (Windows.Win32.Graphics.Dwm.DWM_TIMING_INFO* pTimingInfoLocal = &pTimingInfo)
        {
            global::Windows.Win32.Foundation.HRESULT __result = DwmGetCompositionTimingInfo(hwnd, pTimingInfoLocal);
            return __result;
        }
    }


    /// <summary>
    /// Returns the new rectangular region already stored in a DeleteObjectSafeHandle instead of as
    /// a raw HRGN.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static DeleteObjectSafeHandle CreateRectRgn_SafeHandle(int x1, int y1, int x2, int y2)
    {
        // The wrapper is created before the native call. If allocating it throws, no native region
        // exists yet, so the native handle can never be left unwrapped.
        DeleteObjectSafeHandle __handle = new DeleteObjectSafeHandle((nint)0, true);
        Windows.Win32.Graphics.Gdi.HRGN __result = CreateRectRgn(x1, y1, x2, y2);
        // Marshal.InitHandle stores the raw value in the prepared wrapper. A zero result from a
        // failed call is stored as is, so callers must check the wrapped value; no exception is
        // raised.
        Marshal.InitHandle(__handle, (nint)__result);
        return __handle;
    }


    /// <summary>
    /// Same pattern as CreateRectRgn_SafeHandle. w and h go unchanged to CreateRoundRectRgn, which
    /// reads them as the width and height of the corner ellipse.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static DeleteObjectSafeHandle CreateRoundRectRgn_SafeHandle(int x1, int y1, int x2, int y2, int w, int h)
    {
        DeleteObjectSafeHandle __handle = new DeleteObjectSafeHandle((nint)0, true);
        Windows.Win32.Graphics.Gdi.HRGN __result = CreateRoundRectRgn(x1, y1, x2, y2, w, h);
        Marshal.InitHandle(__handle, (nint)__result);
        return __handle;
    }


    /// <summary>
    /// Wraps the brush from CreateSolidBrush in the same way; the COLORREF is passed through
    /// untouched.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static DeleteObjectSafeHandle CreateSolidBrush_SafeHandle(global::Windows.Win32.Foundation.COLORREF color)
    {
        DeleteObjectSafeHandle __handle = new DeleteObjectSafeHandle((nint)0, true);
        Windows.Win32.Graphics.Gdi.HBRUSH __result = CreateSolidBrush(color);
        Marshal.InitHandle(__handle, (nint)__result);
        return __handle;
    }


    /// <summary>
    /// Wraps the object from GetStockObject in the same handle type, with the same constructor flag
    /// as the created objects above.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static DeleteObjectSafeHandle GetStockObject_SafeHandle(Windows.Win32.Graphics.Gdi.GET_STOCK_OBJECT_FLAGS i)
    {
        DeleteObjectSafeHandle __handle = new DeleteObjectSafeHandle((nint)0, true);
        global::Windows.Win32.Graphics.Gdi.HGDIOBJ __result = GetStockObject(i);
        Marshal.InitHandle(__handle, (nint)__result);
        return __handle;
    }


    /// <summary>
    /// Unlike the other SafeHandle parameters in this class, hSection may be null. It then becomes
    /// a zero section handle, and no reference is taken or released.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public unsafe static DeleteObjectSafeHandle CreateDIBSection([Optional] global::Windows.Win32.Graphics.Gdi.HDC hdc, global::Windows.Win32.Graphics.Gdi.BITMAPINFO* pbmi, global::Windows.Win32.Graphics.Gdi.DIB_USAGE usage, out void* ppvBits, [Optional] global::System.Runtime.InteropServices.SafeHandle hSection, uint offset)
    {
        // Becomes true only once DangerousAddRef has taken the reference. The finally block
        // therefore releases exactly what was acquired, even if the add-ref itself throws.
        bool __hSection_addRef = false;
        try
        {
            // ppvBits is pinned so the native call can write the address of the bitmap's pixel
            // memory straight into the caller's out variable.
            fixed (void** __local_ppvBits = &ppvBits)
            {
                global::Windows.Win32.Foundation.HANDLE __local_hSection_2;
                if (hSection is not null)
                {
                    // Holding a reference keeps the section handle from being released while its
                    // raw value is in use by CreateDIBSection.
                    hSection.DangerousAddRef(ref __hSection_addRef);
                    __local_hSection_2 = (global::Windows.Win32.Foundation.HANDLE)hSection.DangerousGetHandle();
                }
                else
                {
                    __local_hSection_2 = (global::Windows.Win32.Foundation.HANDLE)(nint)0;
                }

                DeleteObjectSafeHandle __handle = new DeleteObjectSafeHandle((nint)0, true);
                global::Windows.Win32.Graphics.Gdi.HBITMAP __result = CreateDIBSection(hdc, pbmi, usage, __local_ppvBits, __local_hSection_2, offset);
                Marshal.InitHandle(__handle, (nint)__result);
                return __handle;
            }
        }
        finally
        {
            // Runs on every exit path, including an exception from the native call, but only when
            // the add-ref succeeded.
            if (__hSection_addRef)
            {
                hSection!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// Selects the object behind h into hdc. It returns the object that was selected before,
    /// wrapped the same way as the created GDI objects.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static DeleteObjectSafeHandle SelectObject(Windows.Win32.Graphics.Gdi.HDC hdc, global::System.Runtime.InteropServices.SafeHandle h)
    {
        bool __h_addRef = false;
        try
        {
            global::Windows.Win32.Graphics.Gdi.HGDIOBJ __local_h_1;
            if (h is not null)
            {
                h.DangerousAddRef(ref __h_addRef);
                __local_h_1 = (global::Windows.Win32.Graphics.Gdi.HGDIOBJ)h.DangerousGetHandle();
            }
            else
            {
                // A null h is rejected before any native call, so the finally block finds nothing
                // to release.
                throw new global::System.ArgumentNullException(nameof(h));
            }

            DeleteObjectSafeHandle __handle = new DeleteObjectSafeHandle((nint)0, true);
            global::Windows.Win32.Graphics.Gdi.HGDIOBJ __result = SelectObject(hdc, __local_h_1);
            Marshal.InitHandle(__handle, (nint)__result);
            return __handle;
        }
        finally
        {
            if (__h_addRef)
            {
                h!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// Copies scan lines of the bitmap behind hbm into lpvBits in the format described by lpbmi. It
    /// returns the native result: the number of lines copied, or 0 on failure.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public unsafe static int GetDIBits(Windows.Win32.Graphics.Gdi.HDC hdc, global::System.Runtime.InteropServices.SafeHandle hbm, uint start, uint cLines, [Optional] void* lpvBits, global::Windows.Win32.Graphics.Gdi.BITMAPINFO* lpbmi, global::Windows.Win32.Graphics.Gdi.DIB_USAGE usage)
    {
        bool __hbm_addRef = false;
        try
        {
            global::Windows.Win32.Graphics.Gdi.HBITMAP __local_hbm_1;
            if (hbm is not null)
            {
                // The reference keeps the bitmap handle open for the whole copy, even if another
                // thread disposes hbm meanwhile.
                hbm.DangerousAddRef(ref __hbm_addRef);
                __local_hbm_1 = (global::Windows.Win32.Graphics.Gdi.HBITMAP)hbm.DangerousGetHandle();
            }
            else
            {
                throw new global::System.ArgumentNullException(nameof(hbm));
            }

            return GetDIBits(hdc, __local_hbm_1, start, cLines, lpvBits, lpbmi, usage);
        }
        finally
        {
            if (__hbm_addRef)
            {
                hbm!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// Variant without a bits buffer. It passes null for lpvBits, which makes GetDIBits fill in
    /// lpbmi only, so callers can learn the bitmap's format and size before allocating.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public unsafe static int GetDIBits(Windows.Win32.Graphics.Gdi.HDC hdc, global::System.Runtime.InteropServices.SafeHandle hbm, uint start, uint cLines, global::Windows.Win32.Graphics.Gdi.BITMAPINFO* lpbmi, global::Windows.Win32.Graphics.Gdi.DIB_USAGE usage)
    {
        bool __hbm_addRef = false;
        try
        {
            global::Windows.Win32.Graphics.Gdi.HBITMAP __local_hbm_1;
            if (hbm is not null)
            {
                hbm.DangerousAddRef(ref __hbm_addRef);
                __local_hbm_1 = (global::Windows.Win32.Graphics.Gdi.HBITMAP)hbm.DangerousGetHandle();
            }
            else
            {
                throw new global::System.ArgumentNullException(nameof(hbm));
            }

            return GetDIBits(hdc, __local_hbm_1, start, cLines, null, lpbmi, usage);
        }
        finally
        {
            if (__hbm_addRef)
            {
                hbm!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// Copies the description of the GDI object behind h into pv and returns the native result.
    /// pv.Length is passed as the buffer size.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public unsafe static int GetObject(global::System.Runtime.InteropServices.SafeHandle h, [Optional] global::System.Span<byte> pv)
    {
        bool __h_addRef = false;
        try
        {
            // An empty pv pins to a null pointer with length 0, the form in which GetObject
            // reports how many bytes it needs. A caller can pass an empty span first, then a span
            // of the returned length.
            fixed (byte* ppv = &pv.GetPinnableReference())
            {
                global::Windows.Win32.Graphics.Gdi.HGDIOBJ __local_h_1;
                if (h is not null)
                {
                    h.DangerousAddRef(ref __h_addRef);
                    __local_h_1 = (global::Windows.Win32.Graphics.Gdi.HGDIOBJ)h.DangerousGetHandle();
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(h));
                }

                return GetObject(__local_h_1, pv.Length, ppv);
            }
        }
        finally
        {
            if (__h_addRef)
            {
                h!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// c is forwarded as the character count and is not taken from the string, so it must not
    /// exceed lpString.Length. For example, TextOut(hdc, 10, 20, "Hello", 5) draws all five
    /// characters.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public unsafe static Windows.Win32.Foundation.BOOL TextOut(Windows.Win32.Graphics.Gdi.HDC hdc, int x, int y, string lpString, int c)
    {
        // fixed on a string pins its characters in place; a null string yields a null pointer.
        fixed (char* plpString = lpString)
        {
            return TextOut(hdc, x, y, plpString, c);
        }
    }


    /// <summary>
    /// Forwards to SetBkModeNative. The returned int is the native result: the previous background
    /// mode, or 0 on failure.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public static int SetBkMode(Windows.Win32.Graphics.Gdi.HDC hdc, [MarshalAs(UnmanagedType.I4)] Windows.Win32.Graphics.Gdi.BACKGROUND_MODE mode)
    {
        return SetBkModeNative(hdc, mode);
    }


    /// <summary>
    /// Pins the face name and returns the new font in a DeleteObjectSafeHandle. A null face name
    /// becomes a null pointer, leaving the choice of face to the font mapper.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public unsafe static DeleteObjectSafeHandle CreateFont(int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight, uint bItalic, uint bUnderline, uint bStrikeOut, Windows.Win32.Graphics.Gdi.FONT_CHARSET iCharSet, Windows.Win32.Graphics.Gdi.FONT_OUTPUT_PRECISION iOutPrecision, Windows.Win32.Graphics.Gdi.FONT_CLIP_PRECISION iClipPrecision, Windows.Win32.Graphics.Gdi.FONT_QUALITY iQuality, uint iPitchAndFamily, [Optional] string pszFaceName)
    {
        fixed (char* ppszFaceName = pszFaceName)
        {
            // Created before the native call, for the same reason as in the region wrappers.
            DeleteObjectSafeHandle __handle = new DeleteObjectSafeHandle((nint)0, true);
            global::Windows.Win32.Graphics.Gdi.HFONT __result = CreateFont(cHeight, cWidth, cEscapement, cOrientation, cWeight, bItalic, bUnderline, bStrikeOut, iCharSet, iOutPrecision, iClipPrecision, iQuality, iPitchAndFamily, ppszFaceName);
            Marshal.InitHandle(__handle, (nint)__result);
            return __handle;
        }
    }


    /// <summary>
    /// PCWSTR form that the string overload calls. It forwards every argument, in order, to
    /// CreateFontNative and returns the raw HFONT.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public static global::Windows.Win32.Graphics.Gdi.HFONT CreateFont(int cHeight, int cWidth, int cEscapement, int cOrientation, int cWeight, uint bItalic, uint bUnderline, uint bStrikeOut, [MarshalAs(UnmanagedType.U4)] Windows.Win32.Graphics.Gdi.FONT_CHARSET iCharSet, [MarshalAs(UnmanagedType.U4)] Windows.Win32.Graphics.Gdi.FONT_OUTPUT_PRECISION iOutPrecision, [MarshalAs(UnmanagedType.U4)] Windows.Win32.Graphics.Gdi.FONT_CLIP_PRECISION iClipPrecision, [MarshalAs(UnmanagedType.U4)] Windows.Win32.Graphics.Gdi.FONT_QUALITY iQuality, uint iPitchAndFamily, [Optional] global::Windows.Win32.Foundation.PCWSTR pszFaceName)
    {
        return CreateFontNative(cHeight, cWidth, cEscapement, cOrientation, cWeight, bItalic, bUnderline, bStrikeOut, iCharSet, iOutPrecision, iClipPrecision, iQuality, iPitchAndFamily, pszFaceName);
    }


    /// <summary>
    /// Looks up a module that is already loaded, by name. A null name pins to a null pointer, which
    /// asks for the module of the current process's executable.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public unsafe static FreeLibrarySafeHandle GetModuleHandle([Optional] string lpModuleName)
    {
        fixed (char* plpModuleName = lpModuleName)
        {
            // Built with the flag false, as in GetStdHandle_SafeHandle, because GetModuleHandle
            // adds no reference to the module for a later release to balance.
            FreeLibrarySafeHandle __handle = new FreeLibrarySafeHandle((nint)0, false);
            global::Windows.Win32.Foundation.HMODULE __result = GetModuleHandle(plpModuleName);
            Marshal.InitHandle(__handle, (nint)__result);
            return __handle;
        }
    }


    /// <summary>
    /// Passes hMem to GlobalFree and wraps whatever handle value comes back.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static GlobalFreeSafeHandle GlobalFree_SafeHandle([Optional] global::Windows.Win32.Foundation.HGLOBAL hMem)
    {
        GlobalFreeSafeHandle __handle = new GlobalFreeSafeHandle((nint)0, true);
        global::Windows.Win32.Foundation.HGLOBAL __result = GlobalFree(hMem);
        Marshal.InitHandle(__handle, (nint)__result);
        return __handle;
    }


    /// <summary>
    /// Allocates dwBytes of global memory with uFlags and wraps the result. A failed allocation
    /// leaves a zero handle in the wrapper.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static GlobalFreeSafeHandle GlobalAlloc_SafeHandle(Windows.Win32.System.Memory.GLOBAL_ALLOC_FLAGS uFlags, nuint dwBytes)
    {
        GlobalFreeSafeHandle __handle = new GlobalFreeSafeHandle((nint)0, true);
        global::Windows.Win32.Foundation.HGLOBAL __result = GlobalAlloc(uFlags, dwBytes);
        Marshal.InitHandle(__handle, (nint)__result);
        return __handle;
    }


    /// <summary>
    /// Returns the pointer from GlobalLock for the memory behind hMem. Each successful lock needs a
    /// matching GlobalUnlock, and the SafeHandle reference is held only for the duration of this
    /// call.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static unsafe void* GlobalLock(global::System.Runtime.InteropServices.SafeHandle hMem)
    {
        bool __hMem_addRef = false;
        try
        {
            global::Windows.Win32.Foundation.HGLOBAL __local_hMem_1;
            if (hMem is not null)
            {
                hMem.DangerousAddRef(ref __hMem_addRef);
                __local_hMem_1 = (global::Windows.Win32.Foundation.HGLOBAL)hMem.DangerousGetHandle();
            }
            else
            {
                throw new global::System.ArgumentNullException(nameof(hMem));
            }

            return GlobalLock(__local_hMem_1);
        }
        finally
        {
            if (__hMem_addRef)
            {
                hMem!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// Counterpart of GlobalLock above. It takes the same SafeHandle, so lock and unlock can be
    /// paired on one object.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static global::Windows.Win32.Foundation.BOOL GlobalUnlock(global::System.Runtime.InteropServices.SafeHandle hMem)
    {
        bool __hMem_addRef = false;
        try
        {
            global::Windows.Win32.Foundation.HGLOBAL __local_hMem_1;
            if (hMem is not null)
            {
                hMem.DangerousAddRef(ref __hMem_addRef);
                __local_hMem_1 = (global::Windows.Win32.Foundation.HGLOBAL)hMem.DangerousGetHandle();
            }
            else
            {
                throw new global::System.ArgumentNullException(nameof(hMem));
            }

            return GlobalUnlock(__local_hMem_1);
        }
        finally
        {
            if (__hMem_addRef)
            {
                hMem!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// Returns the size in bytes of the block behind hMem, as reported by GlobalSize; 0 signals
    /// failure.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static nuint GlobalSize(global::System.Runtime.InteropServices.SafeHandle hMem)
    {
        bool __hMem_addRef = false;
        try
        {
            global::Windows.Win32.Foundation.HGLOBAL __local_hMem_1;
            if (hMem is not null)
            {
                hMem.DangerousAddRef(ref __hMem_addRef);
                __local_hMem_1 = (global::Windows.Win32.Foundation.HGLOBAL)hMem.DangerousGetHandle();
            }
            else
            {
                throw new global::System.ArgumentNullException(nameof(hMem));
            }

            return GlobalSize(__local_hMem_1);
        }
        finally
        {
            if (__hMem_addRef)
            {
                hMem!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// Pipe must be the server end of a named pipe. The client's process ID is written into the
    /// caller's out argument through the pinned pointer.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    public unsafe static Windows.Win32.Foundation.BOOL GetNamedPipeClientProcessId(global::System.Runtime.InteropServices.SafeHandle Pipe, out uint ClientProcessId)
    {
        bool __Pipe_addRef = false;
        try
        {
            fixed (uint* pClientProcessId = &ClientProcessId)
            {
                global::Windows.Win32.Foundation.HANDLE __local_Pipe_1;
                if (Pipe is not null)
                {
                    Pipe.DangerousAddRef(ref __Pipe_addRef);
                    __local_Pipe_1 = (global::Windows.Win32.Foundation.HANDLE)Pipe.DangerousGetHandle();
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(Pipe));
                }

                return GetNamedPipeClientProcessId(__local_Pipe_1, pClientProcessId);
            }
        }
        finally
        {
            if (__Pipe_addRef)
            {
                Pipe!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// lpdwSize goes in as the capacity of lpExeName in characters and comes back as the number
    /// written, not counting the terminator. It is not taken from lpExeName.Length, so the caller
    /// keeps the two in step: a 260-char span goes with lpdwSize 260.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    public unsafe static Windows.Win32.Foundation.BOOL QueryFullProcessImageName(global::System.Runtime.InteropServices.SafeHandle hProcess, Windows.Win32.System.Threading.PROCESS_NAME_FORMAT dwFlags, global::System.Span<char> lpExeName, ref uint lpdwSize)
    {
        bool __hProcess_addRef = false;
        try
        {
            fixed (uint* plpdwSize = &lpdwSize)
            fixed (char* plpExeName = &lpExeName.GetPinnableReference())
            {
                global::Windows.Win32.Foundation.HANDLE __local_hProcess_1;
                if (hProcess is not null)
                {
                    hProcess.DangerousAddRef(ref __hProcess_addRef);
                    __local_hProcess_1 = (global::Windows.Win32.Foundation.HANDLE)hProcess.DangerousGetHandle();
                }
                else
                {
                    throw new global::System.ArgumentNullException(nameof(hProcess));
                }

                return QueryFullProcessImageName(__local_hProcess_1, dwFlags, plpExeName, plpdwSize);
            }
        }
        finally
        {
            if (__hProcess_addRef)
            {
                hProcess!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// Wraps the process handle from OpenProcess in a SafeFileHandle that owns it, so disposing the
    /// wrapper closes it. A failed open leaves a zero handle inside.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static Microsoft.Win32.SafeHandles.SafeFileHandle OpenProcess_SafeHandle(Windows.Win32.System.Threading.PROCESS_ACCESS_RIGHTS dwDesiredAccess, global::Windows.Win32.Foundation.BOOL bInheritHandle, uint dwProcessId)
    {
        // Created before the native call, so a handle returned by OpenProcess never ends up
        // unwrapped.
        Microsoft.Win32.SafeHandles.SafeFileHandle __handle = new Microsoft.Win32.SafeHandles.SafeFileHandle((nint)0, true);
        global::Windows.Win32.Foundation.HANDLE __result = OpenProcess(dwDesiredAccess, bInheritHandle, dwProcessId);
        Marshal.InitHandle(__handle, (nint)__result);
        return __handle;
    }


    /// <summary>
    /// The reference is held for the whole wait, which may last up to dwMilliseconds. A Dispose on
    /// another thread therefore cannot close the handle underneath the waiting call.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static Windows.Win32.Foundation.WAIT_EVENT WaitForSingleObject(global::System.Runtime.InteropServices.SafeHandle hHandle, uint dwMilliseconds)
    {
        bool __hHandle_addRef = false;
        try
        {
            global::Windows.Win32.Foundation.HANDLE __local_hHandle_1;
            if (hHandle is not null)
            {
                hHandle.DangerousAddRef(ref __hHandle_addRef);
                __local_hHandle_1 = (global::Windows.Win32.Foundation.HANDLE)hHandle.DangerousGetHandle();
            }
            else
            {
                throw new global::System.ArgumentNullException(nameof(hHandle));
            }

            return WaitForSingleObject(__local_hHandle_1, dwMilliseconds);
        }
        finally
        {
            if (__hHandle_addRef)
            {
                hHandle!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// Releases ownership of the mutex behind hMutex. The native call succeeds only on the thread
    /// that owns the mutex.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static Windows.Win32.Foundation.BOOL ReleaseMutex(global::System.Runtime.InteropServices.SafeHandle hMutex)
    {
        bool __hMutex_addRef = false;
        try
        {
            global::Windows.Win32.Foundation.HANDLE __local_hMutex_1;
            if (hMutex is not null)
            {
                hMutex.DangerousAddRef(ref __hMutex_addRef);
                __local_hMutex_1 = (global::Windows.Win32.Foundation.HANDLE)hMutex.DangerousGetHandle();
            }
            else
            {
                throw new global::System.ArgumentNullException(nameof(hMutex));
            }

            return ReleaseMutex(__local_hMutex_1);
        }
        finally
        {
            if (__hMutex_addRef)
            {
                hMutex!.DangerousRelease();
            }

        }
    }


    /// <summary>
    /// nSize goes in as the buffer's capacity in characters, and an empty lpBuffer pins to null.
    /// When the buffer is too small, the native call stores the needed size in nSize, so the caller
    /// can retry with a larger span.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public unsafe static Windows.Win32.Foundation.BOOL GetComputerNameEx(Windows.Win32.System.SystemInformation.COMPUTER_NAME_FORMAT NameType, [Optional] global::System.Span<char> lpBuffer, ref uint nSize)
    {
        fixed (uint* pnSize = &nSize)
        fixed (char* plpBuffer = &lpBuffer.GetPinnableReference())
        {
            return GetComputerNameEx(NameType, plpBuffer, pnSize);
        }
    }


    /// <summary>
    /// All three counts are written in bytes to the caller's variables through pinned pointers. A
    /// null directory name pins to null, which queries the disk of the current directory.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public unsafe static Windows.Win32.Foundation.BOOL GetDiskFreeSpaceEx([Optional] string lpDirectoryName, out ulong lpFreeBytesAvailableToCaller, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes)
    {
        fixed (ulong* plpTotalNumberOfFreeBytes = &lpTotalNumberOfFreeBytes)
        fixed (ulong* plpTotalNumberOfBytes = &lpTotalNumberOfBytes)
        fixed (ulong* plpFreeBytesAvailableToCaller = &lpFreeBytesAvailableToCaller)
        fixed (char* plpDirectoryName = lpDirectoryName)
        {
            return GetDiskFreeSpaceEx(plpDirectoryName, plpFreeBytesAvailableToCaller, plpTotalNumberOfBytes, plpTotalNumberOfFreeBytes);
        }
    }


    /// <summary>
    /// Passes null for every output pointer, so only the BOOL result comes back, telling whether
    /// the query succeeds for the directory.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    public unsafe static Windows.Win32.Foundation.BOOL GetDiskFreeSpaceEx([Optional] string lpDirectoryName)
    {
        fixed (char* plpDirectoryName = lpDirectoryName)
        {
            return GetDiskFreeSpaceEx(plpDirectoryName, null, null, null);
        }
    }


    /// <summary>
    /// Both names are pinned for the call. A null lpNewFileName becomes a null pointer, whose
    /// meaning depends on dwFlags.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public unsafe static Windows.Win32.Foundation.BOOL MoveFileEx(string lpExistingFileName, [Optional] string lpNewFileName, Windows.Win32.Storage.FileSystem.MOVE_FILE_FLAGS dwFlags)
    {
        fixed (char* plpNewFileName = lpNewFileName)
        fixed (char* plpExistingFileName = lpExistingFileName)
        {
            return MoveFileEx(plpExistingFileName, plpNewFileName, dwFlags);
        }
    }


    /// <summary>
    /// Pins the file name and applies dwFileAttributes through the pointer overload.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public unsafe static Windows.Win32.Foundation.BOOL SetFileAttributes(string lpFileName, Windows.Win32.Storage.FileSystem.FILE_FLAGS_AND_ATTRIBUTES dwFileAttributes)
    {
        fixed (char* plpFileName = lpFileName)
        {
            return SetFileAttributes(plpFileName, dwFileAttributes);
        }
    }


    /// <summary>
    /// The SafeFileHandle is created with ownsHandle false, so disposing it never closes the
    /// process's standard handle.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public static Microsoft.Win32.SafeHandles.SafeFileHandle GetStdHandle_SafeHandle(Windows.Win32.System.Console.STD_HANDLE nStdHandle)
    {
        Microsoft.Win32.SafeHandles.SafeFileHandle __handle = new Microsoft.Win32.SafeHandles.SafeFileHandle((nint)0, false);
        global::Windows.Win32.Foundation.HANDLE __result = GetStdHandle(nStdHandle);
        Marshal.InitHandle(__handle, (nint)__result);
        return __handle;
    }


    /// <summary>
    /// Runs the drag operation through the pointer overload. The final drop effect is written into
    /// the caller's pdwEffect through the pinned pointer.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public unsafe static global::Windows.Win32.Foundation.HRESULT DoDragDrop(global::System.Runtime.InteropServices.ComTypes.IDataObject pDataObj, Windows.Win32.System.Ole.IDropSource pDropSource, global::Windows.Win32.System.Ole.DROPEFFECT dwOKEffects, out global::Windows.Win32.System.Ole.DROPEFFECT pdwEffect)
    {
        fixed (Windows.Win32.System.Ole.DROPEFFECT* ppdwEffect = &pdwEffect)
        {
            global::Windows.Win32.Foundation.HRESULT __result = DoDragDrop(pDataObj, pDropSource, dwOKEffects, ppdwEffect);
            return __result;
        }
    }


    /// <summary>
    /// Passes null for the reserved argument of OleInitialize.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public static unsafe global::Windows.Win32.Foundation.HRESULT OleInitialize()
    {
        return OleInitialize(null);
    }


    /// <summary>
    /// Creates the COM class rclsid and returns it as T. The interface ID comes from
    /// ComOrWinRTObjectMarshaller.GetIID&lt;T&gt;, and ComOrWinRTObjectMarshaller.ConvertToManaged
    /// turns the returned object into T. The DynamicallyAccessedMembers annotation keeps T's public
    /// fields from being trimmed.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public unsafe static global::Windows.Win32.Foundation.HRESULT CoCreateInstance<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(in global::System.Guid rclsid, [Optional] object? pUnkOuter, global::Windows.Win32.System.Com.CLSCTX dwClsContext, out T? ppv)
        where T : class
    {
        fixed (global::System.Guid* pRclsid = &rclsid)
        {
            // The IID is held in a local so its address can be passed; it only needs to live until
            // the call returns.
            global::System.Guid piid = ComOrWinRTObjectMarshaller.GetIID<T>();
            object? __local_ppv_2 = null;
            global::Windows.Win32.Foundation.HRESULT __result = CoCreateInstance(pRclsid, pUnkOuter, dwClsContext, &piid, out __local_ppv_2);
            // ppv is assigned on every path from whatever the call left in the local, which stays
            // null if nothing was stored.
            ppv = (T?)ComOrWinRTObjectMarshaller.ConvertToManaged(__local_ppv_2);
            return __result;
        }
    }

    /// <summary>
    /// lpData is passed by reference and pinned, so the native call reads the caller's
    /// NOTIFYICONDATAW in place without copying the struct.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static unsafe global::Windows.Win32.Foundation.BOOL Shell_NotifyIcon(global::Windows.Win32.UI.Shell.NOTIFY_ICON_MESSAGE dwMessage, in global::Windows.Win32.UI.Shell.NOTIFYICONDATAW lpData)
    {
        fixed (global::Windows.Win32.UI.Shell.NOTIFYICONDATAW* plpData = &lpData)
        {
            global::Windows.Win32.Foundation.BOOL __result = Shell_NotifyIcon(dwMessage, plpData);
            return __result;
        }
    }
}
