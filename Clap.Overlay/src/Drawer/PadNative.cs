using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Overlay.Drawer;

/// <summary>
/// The user32/imm32 calls the drawer, the pad and their windows make directly that Windows.Win32.PInvoke
/// does not hold: the window procedure, focus, the pointer and the IME, and helpers over PInvoke's
/// foreground, pointer and window queries. Handles are plain nint.
/// </summary>
public static class PadNative
{
    public delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int X, Y; }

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

    [DllImport("user32.dll", EntryPoint = "CallWindowProcW")] public static extern nint CallWindowProc(nint previous, nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("user32.dll")] public static extern nint SetFocus(nint hwnd);
    [DllImport("user32.dll")] public static extern int GetMessageTime();
    [DllImport("user32.dll", SetLastError = true)] static extern int GetMouseMovePointsEx(uint size, ref MOUSEMOVEPOINT point, [Out] MOUSEMOVEPOINT[] buffer, int count, uint resolution);
    [DllImport("user32.dll")] public static extern bool GetPointerType(uint pointerId, out uint type);
    [DllImport("user32.dll")] public static extern bool GetPointerPenInfo(uint pointerId, out POINTER_PEN_INFO info);
    [DllImport("imm32.dll")] public static extern nint ImmGetContext(nint hwnd);
    [DllImport("imm32.dll")] public static extern bool ImmReleaseContext(nint hwnd, nint himc);
    [DllImport("imm32.dll")] public static extern bool ImmSetCompositionWindow(nint himc, ref COMPOSITIONFORM form);

    public static int LowWord(nint value) => (int)(value & 0xFFFF);

    /// <summary>The pointer's screen position, in pixels.</summary>
    public static (int x, int y) CursorPos() => PInvoke.GetCursorPos(out var p) ? (p.X, p.Y) : (0, 0);

    /// <summary>The user's primary button is held; with the buttons swapped that is the right one.</summary>
    public static bool PrimaryButtonDown()
    {
        const int VK_LBUTTON = 0x01, VK_RBUTTON = 0x02;
        int vk = PInvoke.GetSystemMetrics(SYSTEM_METRICS_INDEX.SM_SWAPBUTTON) != 0 ? VK_RBUTTON : VK_LBUTTON;
        return (PInvoke.GetAsyncKeyState(vk) & 0x8000) != 0;
    }

    /// <summary>The window belongs to this process.</summary>
    public static bool IsOurs(nint hwnd)
    {
        if (hwnd == 0) return false;
        PInvoke.GetWindowThreadProcessId((HWND)hwnd, out uint pid);
        return pid == (uint)Environment.ProcessId;
    }

    public static bool ForegroundIsOurs() => IsOurs(PInvoke.GetForegroundWindow());

    /// <summary>A pop-up menu window: the system menu class "#32768".</summary>
    public static bool IsMenuWindow(nint hwnd)
    {
        if (hwnd == 0) return false;
        var name = new char[16];
        int n = PInvoke.GetClassName((HWND)hwnd, name);
        return new string(name, 0, Math.Max(0, n)) == "#32768";
    }

    /// <summary>Makes <paramref name="owner"/> the owner of <paramref name="hwnd"/>: an owned window
    /// stays above its owner and goes with it.</summary>
    public static void SetOwner(nint hwnd, nint owner) => PInvoke.SetWindowLongPtr((HWND)hwnd, WINDOW_LONG_PTR_INDEX.GWLP_HWNDPARENT, owner);

    /// <summary>The other app's window that had the keys before one of ours took them.</summary>
    static nint _rememberedForeground;

    public static void RememberForeground()
    {
        nint fg = PInvoke.GetForegroundWindow();
        if (fg != 0 && !IsOurs(fg)) _rememberedForeground = fg;
    }

    /// <summary>Gives the keys back to the remembered window, unless the user has since gone to
    /// another app.</summary>
    public static void RestoreForeground()
    {
        nint back = _rememberedForeground;
        _rememberedForeground = 0;
        if (back == 0 || !PInvoke.IsWindow((HWND)back)) return;
        nint fg = PInvoke.GetForegroundWindow();
        if (fg == 0 || IsOurs(fg)) PInvoke.SetForegroundWindow((HWND)back);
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
