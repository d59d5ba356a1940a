/*
 * Overloads on the partial PInvoke class that let callers pass managed values (in/out/ref structs,
 * strings, spans and SafeHandles) to Win32 shell, window, message, cursor and icon functions. Each
 * overload pins its managed arguments with fixed and forwards the resulting pointers to the
 * pointer-based overload of the same name. SafeHandle arguments follow one pattern:
 * DangerousAddRef before reading the raw handle, and DangerousRelease in finally only if the
 * add-ref succeeded, so the handle cannot be closed while native code uses it. A null optional
 * handle becomes a zero handle, while a null required handle throws ArgumentNullException.
 * Functions that create or return icons, cursors or images wrap the raw result with
 * Marshal.InitHandle. OverloadResolutionPriority(1) makes the compiler choose the marked overload
 * when another overload with the same name also fits the call.
 */
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;

namespace Windows.Win32;

partial class PInvoke
{
    /// <summary>
    /// Pins the caller's identifier and the out RECT for the duration of the call, so native code
    /// reads and writes fixed addresses; the RECT receives the icon's screen rectangle.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    [OverloadResolutionPriority(1)]
    public static unsafe HRESULT Shell_NotifyIconGetRect(in Win32.UI.Shell.NOTIFYICONIDENTIFIER identifier, out RECT iconLocation)
    {
        fixed (RECT* iconLocation2 = &iconLocation)
        {
            fixed (UI.Shell.NOTIFYICONIDENTIFIER* identifier2 = &identifier)
            {
                return Shell_NotifyIconGetRect(identifier2, iconLocation2);
            }
        }
    }

    /// <summary>
    /// Only the folder ID list is pinned; apidl is already a pointer to an array of child ID lists
    /// and is passed through unchanged, with cidl giving how many entries it holds.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static unsafe HRESULT SHOpenFolderAndSelectItems(in UI.Shell.Common.ITEMIDLIST pidlFolder, uint cidl, [Optional] UI.Shell.Common.ITEMIDLIST** apidl, uint dwFlags)
    {
        fixed (UI.Shell.Common.ITEMIDLIST* pidlFolder2 = &pidlFolder)
        {
            return SHOpenFolderAndSelectItems(pidlFolder2, cidl, apidl, dwFlags);
        }
    }

    /// <summary>
    /// Pins three values: the attribute output, the ID-list output and the string. The native call
    /// writes the parsed ID list and the requested attribute bits straight into the caller's out
    /// variables.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static unsafe HRESULT SHParseDisplayName(string pszName, [Optional] System.Com.IBindCtx? pbc, out UI.Shell.Common.ITEMIDLIST* ppidl, uint sfgaoIn, out uint psfgaoOut)
    {
        fixed (uint* psfgaoOut2 = &psfgaoOut)
        {
            fixed (UI.Shell.Common.ITEMIDLIST** ppidl2 = &ppidl)
            {
                // Pinning a .NET string yields a pointer to its characters, which are followed by
                // a null terminator, so native code can read it as a wide C string; a null string
                // yields a null pointer.
                fixed (char* pszName2 = pszName)
                {
                    return SHParseDisplayName(pszName2, pbc, ppidl2, sfgaoIn, psfgaoOut2);
                }
            }
        }
    }

    /// <summary>
    /// Same as the overload above, but it passes null for the attribute output, so the native call
    /// returns no attributes.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    public static unsafe HRESULT SHParseDisplayName(string pszName, [Optional] System.Com.IBindCtx? pbc, out UI.Shell.Common.ITEMIDLIST* ppidl, uint sfgaoIn)
    {
        fixed (UI.Shell.Common.ITEMIDLIST** ppidl2 = &ppidl)
        {
            fixed (char* pszName2 = pszName)
            {
                return SHParseDisplayName(pszName2, pbc, ppidl2, sfgaoIn, null);
            }
        }
    }

    /// <summary>
    /// Pins the folder GUID and the output slot. An optional token is add-ref'd before its raw
    /// value is read, and a null token is passed as a zero handle. The returned PWSTR is written
    /// straight into ppszPath and is not freed here, so the caller owns that string.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    public static unsafe HRESULT SHGetKnownFolderPath(in Guid rfid, UI.Shell.KNOWN_FOLDER_FLAG dwFlags, [Optional] SafeHandle? hToken, out PWSTR ppszPath)
    { bool hTokenAddRef = false; try { fixed (PWSTR* ppszPath2 = &ppszPath) { fixed (Guid* rfid2 = &rfid) { HANDLE hToken2; if (hToken is not null) { hToken.DangerousAddRef(ref hTokenAddRef); hToken2 = (HANDLE)hToken.DangerousGetHandle(); } else { hToken2 = (HANDLE)(nint)0; } return SHGetKnownFolderPath(rfid2, dwFlags, hToken2, ppszPath2); } } } finally { if (hTokenAddRef) { hToken!.DangerousRelease(); } } }

    /// <summary>
    /// The enum is marshaled as a 32-bit unsigned value before the call is forwarded to
    /// SHGetKnownFolderPathNative.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    public static unsafe HRESULT SHGetKnownFolderPath(Guid* rfid, [MarshalAs(UnmanagedType.U4)] UI.Shell.KNOWN_FOLDER_FLAG dwFlags, [Optional] HANDLE hToken, PWSTR* ppszPath) => SHGetKnownFolderPathNative(rfid, dwFlags, hToken, ppszPath);

    /// <summary>
    /// Asks ComOrWinRTObjectMarshaller for the interface ID of T and requests that interface for
    /// the parsed item. It then converts the returned object back through the same marshaller and
    /// casts it to T, so a converted object that is not a T throws InvalidCastException.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    public static unsafe HRESULT SHCreateItemFromParsingName<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(string pszPath, [Optional] System.Com.IBindCtx? pbc, out T? ppv)
        where T : class
    {
        fixed (char* pszPath2 = pszPath)
        {
            // The GUID is a local on the stack, so taking its address for the native call needs no
            // fixed block.
            global::System.Guid ppvTId = ComOrWinRTObjectMarshaller.GetIID<T>();
            object? ppv3 = null;
            HRESULT __result = SHCreateItemFromParsingName(pszPath2, pbc, &ppvTId, out ppv3);
            ppv = (T?)ComOrWinRTObjectMarshaller.ConvertToManaged(ppv3);
            return __result;
        }
    }

    /// <summary>
    /// Passing the structure by ref lets fields that the native call fills in (such as a process
    /// handle, when requested by its mask) show up in the caller's copy afterward.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL ShellExecuteEx(ref UI.Shell.SHELLEXECUTEINFOW pExecInfo)
    {
        fixed (UI.Shell.SHELLEXECUTEINFOW* pExecInfo2 = &pExecInfo)
        {
            return ShellExecuteEx(pExecInfo2);
        }
    }

    /// <summary>
    /// The event ID is marshaled as a 32-bit signed value; dwItem1 and dwItem2 are raw pointers
    /// whose meaning depends on uFlags.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    public static unsafe void SHChangeNotify([MarshalAs(UnmanagedType.I4)] UI.Shell.SHCNE_ID wEventId, UI.Shell.SHCNF_FLAGS uFlags, [Optional] void* dwItem1, [Optional] void* dwItem2) => SHChangeNotifyNative(wEventId, uFlags, dwItem1, dwItem2);

    /// <summary>
    /// With the default empty span, GetPinnableReference yields a null reference, so native code
    /// gets a null buffer and a size of 0. It then returns the required length without the
    /// terminator: a 12-character path returns 12, so the caller allocates 13. An iFile of
    /// 0xFFFFFFFF returns the number of dropped files instead.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    public static uint DragQueryFile(UI.Shell.HDROP hDrop, uint iFile, Span<char> lpszFile = default)
    {
        unsafe
        {
            fixed (char* pStr = &lpszFile.GetPinnableReference())
            {
                return DragQueryFile(hDrop, iFile, pStr, (uint)lpszFile.Length);
            }
        }
    }

    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL UnregisterClass(string? lpClassName, [Optional] SafeHandle? hInstance)
    {
        // The flag stays false unless DangerousAddRef actually added a reference (for example, it
        // throws on an already closed handle), so finally releases only what was added.
        bool hInstanceAddRef = false;
        try
        {
            fixed (char* lpClassName2 = lpClassName)
            {
                HINSTANCE hinstance2;
                if (hInstance is not null)
                {
                    hInstance.DangerousAddRef(ref hInstanceAddRef);
                    hinstance2 = (HINSTANCE)hInstance.DangerousGetHandle();
                }
                else
                {
                    hinstance2 = (HINSTANCE)(nint)0;
                }

                return UnregisterClass(lpClassName2, hinstance2);
            }
        }
        finally
        {
            if (hInstanceAddRef)
            {
                hInstance!.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// hWndParent is taken as a raw HWND, while the menu and instance use separate SafeHandles with
    /// their own add-ref flags. Null strings pin to null pointers.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe HWND CreateWindowEx(UI.WindowsAndMessaging.WINDOW_EX_STYLE dwExStyle, [Optional] string? lpClassName, [Optional] string? lpWindowName, UI.WindowsAndMessaging.WINDOW_STYLE dwStyle, int X, int Y, int nWidth, int nHeight, [Optional] HWND hWndParent, [Optional] SafeHandle? hMenu, [Optional] SafeHandle? hInstance, [Optional] void* lpParam)
    {
        bool hMenuAddRef = false;
        bool hInstanceAddRef = false;
        try
        {
            fixed (char* lpWindowName2 = lpWindowName)
            {
                fixed (char* lpClassName2 = lpClassName)
                {
                    UI.WindowsAndMessaging.HMENU hmenu2;
                    if (hMenu is not null)
                    {
                        hMenu.DangerousAddRef(ref hMenuAddRef);
                        hmenu2 = (UI.WindowsAndMessaging.HMENU)hMenu.DangerousGetHandle();
                    }
                    else
                    {
                        hmenu2 = (UI.WindowsAndMessaging.HMENU)(nint)0;
                    }

                    HINSTANCE hinstance2;
                    if (hInstance is not null)
                    {
                        hInstance.DangerousAddRef(ref hInstanceAddRef);
                        hinstance2 = (HINSTANCE)hInstance.DangerousGetHandle();
                    }
                    else
                    {
                        hinstance2 = (HINSTANCE)(nint)0;
                    }

                    return CreateWindowEx(dwExStyle, lpClassName2, lpWindowName2, dwStyle, X, Y, nWidth, nHeight, hWndParent, hmenu2, hinstance2, lpParam);
                }
            }
        }
        finally
        {
            // Each handle is released on its own flag. If the instance add-ref throws after the
            // menu add-ref succeeded, the menu reference is still released.
            if (hMenuAddRef)
            {
                hMenu!.DangerousRelease();
            }

            if (hInstanceAddRef)
            {
                hInstance!.DangerousRelease();
            }
        }
    }
    /// <summary>
    /// Pins the out RECT so native code can fill in the window's bounds in screen coordinates.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL GetWindowRect(HWND hWnd, out RECT lpRect)
    {
        fixed (RECT* lpRect2 = &lpRect)
        {
            return GetWindowRect(hWnd, lpRect2);
        }
    }

    /// <summary>
    /// Client coordinates start at the window's client origin, so left and top come back as 0 and
    /// right and bottom hold the client width and height.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL GetClientRect(HWND hWnd, out RECT lpRect)
    {
        fixed (RECT* lpRect2 = &lpRect)
        {
            return GetClientRect(hWnd, lpRect2);
        }
    }

    /// <summary>
    /// Pins the string and returns the message ID the system assigns to it; registering the same
    /// string again returns the same ID.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe uint RegisterWindowMessage(string lpString)
    {
        fixed (char* lpString2 = lpString)
        {
            return RegisterWindowMessage(lpString2);
        }
    }

    /// <summary>
    /// The span length is passed as the maximum count, including the terminator, so a 256-char span
    /// holds at most 255 characters. The result is the number of characters copied, without the
    /// terminator.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public static unsafe int GetWindowText(HWND hWnd, Span<char> lpString)
    {
        fixed (char* lpString2 = &lpString.GetPinnableReference())
        {
            return GetWindowText(hWnd, lpString2, lpString.Length);
        }
    }

    /// <summary>
    /// Uses the same buffer rule as GetWindowText: the span length is the capacity including the
    /// terminator, and the result excludes it.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public static unsafe int GetClassName(HWND hWnd, Span<char> lpClassName)
    {
        fixed (char* lpClassName2 = &lpClassName.GetPinnableReference())
        {
            return GetClassName(hWnd, lpClassName2, lpClassName.Length);
        }
    }

    /// <summary>
    /// Returns the thread ID and writes the owning process ID into the pinned out value.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static uint GetWindowThreadProcessId(HWND hWnd, out uint lpdwProcessId)
    {
        unsafe
        {
            fixed (uint* lpdwProcessId2 = &lpdwProcessId)
            {
                return GetWindowThreadProcessId(hWnd, lpdwProcessId2);
            }
        }
    }


    /// <summary>
    /// Passing a null process-ID pointer makes the native call return only the thread ID.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public static unsafe uint GetWindowThreadProcessId(HWND hWnd) => GetWindowThreadProcessId(hWnd, null);

    /// <summary>
    /// Pins a System.Drawing.Point as the native POINT. This works because both are two 32-bit ints
    /// laid out X then Y.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL GetCursorPos(out Point lpPoint)
    {
        fixed (Point* lpPoint2 = &lpPoint)
        {
            return GetCursorPos(lpPoint2);
        }
    }

    /// <summary>
    /// Passed by ref because the native call reads cbSize from the structure and fills in the
    /// remaining fields; the caller sets cbSize first.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL GetCursorInfo(ref UI.WindowsAndMessaging.CURSORINFO pci)
    {
        fixed (UI.WindowsAndMessaging.CURSORINFO* pci2 = &pci)
        {
            return GetCursorInfo(pci2);
        }
    }

    /// <summary>
    /// The icon handle is required, so null throws inside try before any add-ref. The finally then
    /// sees the flag still false and releases nothing.
    /// </summary>
    [SupportedOSPlatform("windows6.0.6000")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL GetIconInfoEx(SafeHandle hicon, ref UI.WindowsAndMessaging.ICONINFOEXW piconinfo)
    {
        bool haddref = false;
        try
        {
            fixed (UI.WindowsAndMessaging.ICONINFOEXW* piconinfo2 = &piconinfo)
            {
                UI.WindowsAndMessaging.HICON hicon2;
                if (hicon is not null)
                {
                    hicon.DangerousAddRef(ref haddref);
                    hicon2 = (UI.WindowsAndMessaging.HICON)hicon.DangerousGetHandle();
                }
                else
                {
                    throw new ArgumentNullException(nameof(hicon));
                }

                return GetIconInfoEx(hicon2, piconinfo2);
            }
        }
        finally
        {
            if (haddref)
            {
                hicon.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// Uses the same required-handle pattern as GetIconInfoEx, filling an ICONINFO through the
    /// pinned out parameter instead.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL GetIconInfo(SafeHandle hIcon, out UI.WindowsAndMessaging.ICONINFO piconinfo)
    {
        bool hibaddref = false;
        try
        {
            fixed (UI.WindowsAndMessaging.ICONINFO* piconinfo2 = &piconinfo)
            {
                UI.WindowsAndMessaging.HICON hicon2;
                if (hIcon is not null)
                {
                    hIcon.DangerousAddRef(ref hibaddref);
                    hicon2 = (UI.WindowsAndMessaging.HICON)hIcon.DangerousGetHandle();
                }
                else
                {
                    throw new ArgumentNullException(nameof(hIcon));
                }

                return GetIconInfo(hicon2, piconinfo2);
            }
        }
        finally
        {
            if (hibaddref)
            {
                hIcon.DangerousRelease();
            }
        }
    }

    /// <summary>
    /// The owning wrapper is created before the native call, so an exception in the constructor
    /// happens before any new icon exists. After the call, InitHandle only stores the returned
    /// value. A failed copy leaves the wrapper holding the zero handle the call returned.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static DestroyIconSafeHandle CopyIcon(SafeHandle hIcon)
    {
        bool hIconAddRef = false;
        try
        {
            UI.WindowsAndMessaging.HICON hicon;
            if (hIcon is not null)
            {
                hIcon.DangerousAddRef(ref hIconAddRef);
                hicon = (UI.WindowsAndMessaging.HICON)hIcon.DangerousGetHandle();
            }
            else
            {
                throw new ArgumentNullException(nameof(hIcon));
            }

            var __result = new DestroyIconSafeHandle((nint)0, true);
            UI.WindowsAndMessaging.HICON __PInvokeResult = CopyIcon(hicon);
            global::System.Runtime.InteropServices.Marshal.InitHandle(__result, (nint)__PInvokeResult);
            return __result;
        }
        finally
        {
            if (hIconAddRef)
            {
                hIcon.DangerousRelease();
            }
        }


    }
    /// <summary>
    /// The wrapper is created with ownsHandle false, so SafeHandle never runs its release logic for
    /// the loaded cursor. A null instance passes a zero handle.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe DestroyCursorSafeHandle LoadCursor([Optional] SafeHandle? hInstance, string lpCursorName)
    {
        bool hInstanceAddRef = false;
        try
        {
            fixed (char* lpCursorName2 = lpCursorName)
            {
                HINSTANCE hinstance;
                if (hInstance is not null)
                {
                    hInstance.DangerousAddRef(ref hInstanceAddRef);
                    hinstance = (HINSTANCE)hInstance.DangerousGetHandle();
                }
                else
                {
                    hinstance = (HINSTANCE)(nint)0;
                }

                var __result = new DestroyCursorSafeHandle((nint)0, false);
                UI.WindowsAndMessaging.HCURSOR __PInvokeResult = LoadCursor(hinstance, lpCursorName2);
                global::System.Runtime.InteropServices.Marshal.InitHandle(__result, (nint)__PInvokeResult);
                return __result;
            }
        }
        finally
        {
            if (hInstanceAddRef)
            {
                hInstance!.DangerousRelease();
            }
        }


    }

    /// <summary>
    /// Returns the previously active cursor in a non-owning wrapper; a null cursor passes a zero
    /// handle, which removes the cursor image.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static DestroyCursorSafeHandle SetCursor([Optional] SafeHandle? hCursor)
    {
        bool hCursorAddRef = false;
        try
        {
            UI.WindowsAndMessaging.HCURSOR hCursorLocal;
            if (hCursor is not null)
            {
                hCursor.DangerousAddRef(ref hCursorAddRef);
                hCursorLocal = (UI.WindowsAndMessaging.HCURSOR)hCursor.DangerousGetHandle();
            }
            else
            {
                hCursorLocal = (UI.WindowsAndMessaging.HCURSOR)(nint)0;
            }

            var __result = new DestroyCursorSafeHandle((nint)0, false);
            UI.WindowsAndMessaging.HCURSOR __PInvokeResult = SetCursor(hCursorLocal);
            global::System.Runtime.InteropServices.Marshal.InitHandle(__result, (nint)__PInvokeResult);
            return __result;
        }
        finally
        {
            if (hCursorAddRef)
            {
                hCursor!.DangerousRelease();
            }
        }


    }
    /// <summary>
    /// The cursor handle is required, and null throws ArgumentNullException. The id selects which
    /// system cursor is replaced.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static BOOL SetSystemCursor(SafeHandle hcur, UI.WindowsAndMessaging.SYSTEM_CURSOR_ID id)
    {
        bool hcurAddRef = false;
        try
        {
            UI.WindowsAndMessaging.HCURSOR hcur2;
            if (hcur is not null)
            {
                hcur.DangerousAddRef(ref hcurAddRef);
                hcur2 = (UI.WindowsAndMessaging.HCURSOR)hcur.DangerousGetHandle();
            }
            else
            {
                throw new ArgumentNullException(nameof(hcur));
            }

            return SetSystemCursor(hcur2, id);
        }
        finally
        {
            if (hcurAddRef)
            {
                hcur.DangerousRelease();
            }
        }


    }
    /// <summary>
    /// Passes null for pvParam, for actions whose input fits entirely in uiParam.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public static unsafe BOOL SystemParametersInfo(UI.WindowsAndMessaging.SYSTEM_PARAMETERS_INFO_ACTION uiAction, uint uiParam, UI.WindowsAndMessaging.SYSTEM_PARAMETERS_INFO_UPDATE_FLAGS fWinIni) => SystemParametersInfo(uiAction, uiParam, null, fWinIni);

    /// <summary>
    /// The BOOL result can be nonzero for errors as well as for messages, since errors return -1.
    /// Loops should therefore stop on zero (WM_QUIT) and treat -1 separately rather than testing
    /// the result for truth.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL GetMessage(out UI.WindowsAndMessaging.MSG lpMsg, [Optional] HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax)
    {
        fixed (UI.WindowsAndMessaging.MSG* lpMsg2 = &lpMsg)
        {
            return GetMessage(lpMsg2, hWnd, wMsgFilterMin, wMsgFilterMax);
        }
    }

    /// <summary>
    /// Like GetMessage, but it returns at once; wRemoveMsg decides whether the peeked message is
    /// taken off the queue.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL PeekMessage(out UI.WindowsAndMessaging.MSG lpMsg, [Optional] HWND hWnd, uint wMsgFilterMin, uint wMsgFilterMax, UI.WindowsAndMessaging.PEEK_MESSAGE_REMOVE_TYPE wRemoveMsg)
    {
        fixed (UI.WindowsAndMessaging.MSG* lpMsg2 = &lpMsg)
        {
            return PeekMessage(lpMsg2, hWnd, wMsgFilterMin, wMsgFilterMax, wRemoveMsg);
        }
    }

    /// <summary>
    /// Takes the message by in-reference and pins it, so a message filled by GetMessage or
    /// PeekMessage can be passed without pointer syntax.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL TranslateMessage(in UI.WindowsAndMessaging.MSG lpMsg)
    {
        fixed (UI.WindowsAndMessaging.MSG* lpMsg2 = &lpMsg)
        {
            return TranslateMessage(lpMsg2);
        }
    }

    /// <summary>
    /// Returns the value produced by the window procedure the message was dispatched to.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe LRESULT DispatchMessage(in UI.WindowsAndMessaging.MSG lpMsg)
    {
        fixed (UI.WindowsAndMessaging.MSG* lpMsg2 = &lpMsg)
        {
            return DispatchMessage(lpMsg2);
        }
    }

    /// <summary>
    /// The count comes from the span length, and an empty span pins to null with a count of 0, so
    /// the wait ends only on input or timeout. A result equal to WAIT_OBJECT_0 plus the handle
    /// count means input arrived: with 2 handles, WAIT_OBJECT_0 + 2 signals a message rather than
    /// handle 0 or 1.
    /// </summary>
    [SupportedOSPlatform("windows5.1.2600")]
    public static unsafe WAIT_EVENT MsgWaitForMultipleObjectsEx([Optional] ReadOnlySpan<HANDLE> pHandles, uint dwMilliseconds, UI.WindowsAndMessaging.QUEUE_STATUS_FLAGS dwWakeMask, UI.WindowsAndMessaging.MSG_WAIT_FOR_MULTIPLE_OBJECTS_EX_FLAGS dwFlags)
    {
        fixed (HANDLE* pHandles2 = &pHandles.GetPinnableReference())
        {
            return MsgWaitForMultipleObjectsEx((uint)pHandles.Length, pHandles2, dwMilliseconds, dwWakeMask, dwFlags);
        }
    }

    /// <summary>
    /// Wraps the new icon in an owning DestroyIconSafeHandle using the same create-then-InitHandle
    /// order as CopyIcon.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe DestroyIconSafeHandle CreateIconIndirect(in UI.WindowsAndMessaging.ICONINFO piconinfo)
    {
        fixed (UI.WindowsAndMessaging.ICONINFO* piconinfo2 = &piconinfo)
        {
            var __result = new DestroyIconSafeHandle((nint)0, true);
            UI.WindowsAndMessaging.HICON __PInvokeResult = CreateIconIndirect(piconinfo2);
            global::System.Runtime.InteropServices.Marshal.InitHandle(__result, (nint)__PInvokeResult);
            return __result;
        }


    }

    /// <summary>
    /// The resource size passed to native code is the span length, so the span must cover exactly
    /// the icon or cursor resource bits.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public static unsafe DestroyIconSafeHandle CreateIconFromResourceEx(ReadOnlySpan<byte> presbits, BOOL fIcon, uint dwVer, int cxDesired, int cyDesired, UI.WindowsAndMessaging.IMAGE_FLAGS Flags)
    {
        fixed (byte* presbits2 = &presbits.GetPinnableReference())
        {
            var __result = new DestroyIconSafeHandle((nint)0, true);
            UI.WindowsAndMessaging.HICON __PInvokeResult = CreateIconFromResourceEx(presbits2, (uint)presbits.Length, fIcon, dwVer, cxDesired, cyDesired, Flags);
            global::System.Runtime.InteropServices.Marshal.InitHandle(__result, (nint)__PInvokeResult);
            return __result;
        }


    }

    /// <summary>
    /// The add-ref and wrapping steps match LoadCursor, except the result goes into an owning
    /// SafeFileHandle. The same call shape serves every GDI_IMAGE_TYPE, since only a raw HANDLE
    /// comes back.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe Microsoft.Win32.SafeHandles.SafeFileHandle LoadImage([Optional] SafeHandle? hInst, string name, UI.WindowsAndMessaging.GDI_IMAGE_TYPE type, int cx, int cy, UI.WindowsAndMessaging.IMAGE_FLAGS fuLoad)
    {
        bool hInstAddRef = false;
        try
        {
            fixed (char* name2 = name)
            {
                HINSTANCE hinstance;
                if (hInst is not null)
                {
                    hInst.DangerousAddRef(ref hInstAddRef);
                    hinstance = (HINSTANCE)hInst.DangerousGetHandle();
                }
                else
                {
                    hinstance = (HINSTANCE)(nint)0;
                }

                var __result = new Microsoft.Win32.SafeHandles.SafeFileHandle((nint)0, true);
                HANDLE __PInvokeResult = LoadImage(hinstance, name2, type, cx, cy, fuLoad);
                global::System.Runtime.InteropServices.Marshal.InitHandle(__result, (nint)__PInvokeResult);
                return __result;
            }
        }
        finally
        {
            if (hInstAddRef)
            {
                hInst!.DangerousRelease();
            }
        }


    }

    /// <summary>
    /// Pins the out value so native code can write the window's current display-affinity setting
    /// into it.
    /// </summary>
    [SupportedOSPlatform("windows6.1")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL GetWindowDisplayAffinity(HWND hWnd, out uint pdwAffinity)
    {
        fixed (uint* pdwAffinity2 = &pdwAffinity)
        {
            return GetWindowDisplayAffinity(hWnd, pdwAffinity2);
        }
    }

    /// <summary>
    /// A null region passes a zero handle, which removes the window's region; bRedraw decides
    /// whether the window is repainted after the change.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static int SetWindowRgn(HWND hWnd, [Optional] SafeHandle? hRgn, BOOL bRedraw)
    {
        bool hRgnAddRef = false;
        try
        {
            Graphics.Gdi.HRGN hRgnLocal;
            if (hRgn is not null)
            {
                hRgn.DangerousAddRef(ref hRgnAddRef);
                hRgnLocal = (Graphics.Gdi.HRGN)hRgn.DangerousGetHandle();
            }
            else
            {
                hRgnLocal = (Graphics.Gdi.HRGN)(nint)0;
            }

            return SetWindowRgn(hWnd, hRgnLocal, bRedraw);
        }
        finally
        {
            if (hRgnAddRef)
            {
                hRgn!.DangerousRelease();
            }
        }


    }

    /// <summary>
    /// Passed by ref because native code reads cbSize and the request fields, and fills the
    /// structure in when a query is requested.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    [OverloadResolutionPriority(1)]
    public static unsafe BOOL TrackMouseEvent(ref UI.Input.KeyboardAndMouse.TRACKMOUSEEVENT lpEventTrack)
    {
        fixed (UI.Input.KeyboardAndMouse.TRACKMOUSEEVENT* lpEventTrack2 = &lpEventTrack)
        {
            return TrackMouseEvent(lpEventTrack2);
        }
    }

    /// <summary>
    /// The span rules match GetWindowText. lParam uses the keyboard-message layout, where bits
    /// 16–23 hold the scan code and bit 24 the extended-key flag.
    /// </summary>
    [SupportedOSPlatform("windows5.0")]
    public static unsafe int GetKeyNameText(int lParam, Span<char> lpString)
    {
        fixed (char* lpString2 = &lpString.GetPinnableReference())
        {
            return GetKeyNameText(lParam, lpString2, lpString.Length);
        }
    }
}
