using System.Runtime.InteropServices;

namespace Clap.Overlay.Drawer;

/// <summary>
/// The user32/imm32 calls the drawer, the pad and their windows make directly: hooks, the
/// window procedure, cursors, the foreground, the pointer and the IME. Handles are plain nint.
/// </summary>
public static class PadNative
{
    public delegate nint HookProc(int code, nint wParam, nint lParam);
    public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    public const int GWL_WNDPROC = -4;
    const int GWLP_HWNDPARENT = -8;
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;
    public const uint WM_SETCURSOR = 0x0020;
    public const int HTCLIENT = 1;

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT
    {
        public POINT Point;
        public uint MouseData, Flags, Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct COMPOSITIONFORM
    {
        public uint Style;
        public POINT CurrentPos;
        public RECT Area;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTER_INFO
    {
        public uint PointerType, PointerId, FrameId, PointerFlags;
        public nint SourceDevice, HwndTarget;
        public POINT PixelLocation, HimetricLocation, PixelLocationRaw, HimetricLocationRaw;
        public uint Time, HistoryCount;
        public int InputData;
        public uint KeyStates;
        public ulong PerformanceCount;
        public int ButtonChangeType;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINTER_PEN_INFO
    {
        public POINTER_INFO PointerInfo;
        public uint PenFlags, PenMask, Pressure, Rotation;
        public int TiltX, TiltY;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEMOVEPOINT { public int X, Y; public uint Time; public nint ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] public static extern nint SetWindowsHookEx(int idHook, nint proc, nint module, uint threadId);
    [DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] public static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern nint GetModuleHandle(string? name);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", SetLastError = true)] public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")] public static extern nint CallWindowProc(nint previous, nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(nint hwnd, nint insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll", EntryPoint = "LoadCursorW")] public static extern nint LoadCursor(nint instance, nint id);
    [DllImport("user32.dll")] public static extern bool DestroyCursor(nint cursor);
    [DllImport("user32.dll")] public static extern nint SetCursor(nint cursor);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern nint SetFocus(nint hwnd);
    [DllImport("user32.dll")] static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern nint WindowFromPoint(POINT point);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);
    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)] static extern int GetClassName(nint hwnd, char[] name, int max);
    [DllImport("user32.dll")] public static extern short GetKeyState(int vk);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] public static extern int GetMessageTime();
    [DllImport("user32.dll", SetLastError = true)] static extern int GetMouseMovePointsEx(uint size, ref MOUSEMOVEPOINT point, [Out] MOUSEMOVEPOINT[] buffer, int count, uint resolution);
    [DllImport("user32.dll")] public static extern bool GetPointerType(uint pointerId, out uint type);
    [DllImport("user32.dll")] public static extern bool GetPointerPenInfo(uint pointerId, out POINTER_PEN_INFO info);
    [DllImport("imm32.dll")] public static extern nint ImmGetContext(nint hwnd);
    [DllImport("imm32.dll")] public static extern bool ImmReleaseContext(nint hwnd, nint himc);
    [DllImport("imm32.dll")] public static extern bool ImmSetCompositionWindow(nint himc, ref COMPOSITIONFORM form);

    public static int LowWord(nint value) => (int)(value & 0xFFFF);

    /// <summary>The pointer's screen position, in pixels.</summary>
    public static (int x, int y) CursorPos() => GetCursorPos(out var p) ? (p.X, p.Y) : (0, 0);

    /// <summary>The user's primary button is held; with the buttons swapped that is the right one.</summary>
    public static bool PrimaryButtonDown()
    {
        const int SM_SWAPBUTTON = 23, VK_LBUTTON = 0x01, VK_RBUTTON = 0x02;
        int vk = GetSystemMetrics(SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON;
        return (GetAsyncKeyState(vk) & 0x8000) != 0;
    }

    /// <summary>The window belongs to this process.</summary>
    public static bool IsOurs(nint hwnd)
    {
        if (hwnd == 0) return false;
        GetWindowThreadProcessId(hwnd, out uint pid);
        return pid == (uint)Environment.ProcessId;
    }

    public static bool ForegroundIsOurs() => IsOurs(GetForegroundWindow());

    /// <summary>A pop-up menu window: the system menu class "#32768".</summary>
    public static bool IsMenuWindow(nint hwnd)
    {
        if (hwnd == 0) return false;
        var name = new char[16];
        int n = GetClassName(hwnd, name, name.Length);
        return new string(name, 0, Math.Max(0, n)) == "#32768";
    }

    /// <summary>Makes <paramref name="owner"/> the owner of <paramref name="hwnd"/>: an owned window
    /// stays above its owner and goes with it.</summary>
    public static void SetOwner(nint hwnd, nint owner) => SetWindowLongPtr(hwnd, GWLP_HWNDPARENT, owner);

    /// <summary>The other app's window that had the keys before one of ours took them.</summary>
    static nint _rememberedForeground;

    public static void RememberForeground()
    {
        nint fg = GetForegroundWindow();
        if (fg != 0 && !IsOurs(fg)) _rememberedForeground = fg;
    }

    /// <summary>Gives the keys back to the remembered window, unless the user has since gone to
    /// another app.</summary>
    public static void RestoreForeground()
    {
        nint back = _rememberedForeground;
        _rememberedForeground = 0;
        if (back == 0 || !IsWindow(back)) return;
        nint fg = GetForegroundWindow();
        if (fg == 0 || IsOurs(fg)) SetForegroundWindow(back);
    }

    /// <summary>
    /// The pointer positions Windows recorded after <paramref name="last"/> and before the move
    /// to (<paramref name="x"/>, <paramref name="y"/>) at <paramref name="time"/>, oldest first,
    /// in screen pixels.
    /// </summary>
    public static List<(int x, int y)> MovesBetween((int x, int y, uint time) last, int x, int y, uint time)
    {
        const uint GMMP_USE_DISPLAY_POINTS = 1;
        var moves = new List<(int x, int y)>();
        var now = new MOUSEMOVEPOINT { X = x & 0xFFFF, Y = y & 0xFFFF, Time = time };
        var buffer = new MOUSEMOVEPOINT[64];
        int n = GetMouseMovePointsEx((uint)Marshal.SizeOf<MOUSEMOVEPOINT>(), ref now, buffer, buffer.Length, GMMP_USE_DISPLAY_POINTS);
        // Newest first; the first is the move being handled, which the caller feeds itself.
        for (int i = 1; i < n; i++)
        {
            var p = buffer[i];
            // Display points come as 16-bit values: those left of or above the primary monitor wrap.
            int px = p.X > 32767 ? p.X - 65536 : p.X, py = p.Y > 32767 ? p.Y - 65536 : p.Y;
            if (p.Time < last.time || p.Time == last.time && px == last.x && py == last.y) break;
            moves.Add((px, py));
        }
        moves.Reverse();
        return moves;
    }
}
