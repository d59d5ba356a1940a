using System.Runtime.InteropServices;
using Clap.Core;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Platform.Chrome;

/// <summary>
/// Chrome's own window (class "Chrome_WidgetWin_1") and its geometry in physical pixels. Pure P/Invoke.
/// </summary>
public static class ChromeWindows
{
    public const string WindowClass = "Chrome_WidgetWin_1";
    public const string ExeName = "chrome.exe";

    /// <summary>The foreground window, up to its top-level owner (a dialog focused inside Chrome still belongs to it).</summary>
    public static (nint hwnd, int pid)? Foreground()
    {
        nint hwnd = PInvoke.GetForegroundWindow();
        if (hwnd == 0) return null;
        // GA_ROOT walks parents up to the top-level window, so a focused child or dialog still
        // reports Chrome's frame.
        var root = PInvoke.GetAncestor((HWND)hwnd, GET_ANCESTOR_FLAGS.GA_ROOT);
        if (root != 0) hwnd = root;
        return IsChromeWindow(hwnd, out var pid) ? (hwnd, pid) : null;
    }

    public static bool IsChromeWindow(nint hwnd, out int pid)
    {
        pid = 0;
        // The class name alone is shared by other Chromium-based programs, so the owning
        // executable is checked too.
        return ClassName(hwnd) == WindowClass && ProcessFacts.WindowBelongsTo(hwnd, ExeName, out pid);
    }

    public static unsafe string ClassName(nint hwnd)
    {
        var buf = stackalloc char[256];
        var n = PInvoke.GetClassName((HWND)hwnd, buf, 256);
        // A failed call returns 0, giving an empty name that never matches WindowClass.
        return n <= 0 ? "" : new string(buf, 0, n);
    }

    /// <summary>The window rect in physical pixels: DWM's extended frame bounds, else the window rect.</summary>
    public static unsafe CGRect? Frame(nint hwnd)
    {
        RECT r;
        // Extended frame bounds leave out the invisible resize border that GetWindowRect includes;
        // the window rect is used only when DWM fails.
        if (PInvoke.DwmGetWindowAttribute((HWND)hwnd, DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS,
                &r, (uint)sizeof(RECT)) != 0
            && !PInvoke.GetWindowRect((HWND)hwnd, out r))
            return null;
        // Empty or inverted rects give null, so callers never size a capture to zero.
        return r.right <= r.left || r.bottom <= r.top
            ? null : new(r.left, r.top, r.right - r.left, r.bottom - r.top);
    }

    /// <summary>
    /// A DPI of 0 from a failed call is raised to 96, giving scale 1 rather than dividing by zero.
    /// </summary>
    public static double Scale(nint hwnd) => Math.Max(1u, PInvoke.GetDpiForWindow((HWND)hwnd)) / 96.0;

    public static CGRect? Bounds(nint hwnd)
    {
        if (!PInvoke.GetWindowRect((HWND)hwnd, out var r) || r.right <= r.left || r.bottom <= r.top)
            return null;
        return new(r.left, r.top, r.right - r.left, r.bottom - r.top);
    }

    /// <summary>Visible, non-minimized, non-cloaked Chrome windows larger than 200×150. pid 0 means any Chrome process.</summary>
    public static unsafe List<nint> Windows(int pid = 0)
    {
        var found = new List<nint>();
        PInvoke.EnumWindows((hwnd, _) =>
        {
            if (!PInvoke.IsWindowVisible(hwnd) || PInvoke.IsIconic(hwnd)
                || ClassName(hwnd) != WindowClass) return true;
            // Skip windows that are visible but cloaked.
            int cloaked = 0;
            // Cloaked windows, such as ones on another virtual desktop, still report visible; the
            // check only skips when the query succeeds.
            if (PInvoke.DwmGetWindowAttribute(hwnd, DWMWINDOWATTRIBUTE.DWMWA_CLOAKED, &cloaked, sizeof(int)) == 0
                && cloaked != 0) return true;
            PInvoke.GetWindowThreadProcessId(hwnd, out var winPid);
            if (pid != 0 && (int)winPid != pid) return true;
            // With no pid, each window's process image is checked instead of its pid.
            if (pid == 0 && !ProcessFacts.WindowBelongsTo(hwnd, ExeName, out int _)) return true;
            var frame = Frame(hwnd);
            // Tiny windows such as popups and bubbles are left out.
            if (frame is not { Width: > 200, Height: > 150 }) return true;
            found.Add(hwnd);
            // Returning true keeps EnumWindows going over every top-level window.
            return true;
        }, 0);
        return found;
    }

    /// <summary>The Chrome window for a capture: the one whose bounds match the extension's report, else the
    /// foreground one, else the first Chrome window.</summary>
    public static nint? Find(int browserPid, CGRect? dipWindow)
    {
        var windows = Windows(browserPid);
        if (windows.Count == 0) return null;
        if (dipWindow is { } wantedDip)
        {
            nint best = 0;
            var bestError = double.MaxValue;
            foreach (var hwnd in windows)
            {
                if (Frame(hwnd) is not { } f) continue;
                var scale = Math.Max(1u, PInvoke.GetDpiForWindow((HWND)hwnd)) / 96.0;
                // Error is the sum of the four edge differences in DIPs; at 150% DPI a frame at x
                // 300 is 200 DIPs.
                var error = Math.Abs(f.X / scale - wantedDip.X) + Math.Abs(f.Y / scale - wantedDip.Y)
                    + Math.Abs(f.Width / scale - wantedDip.Width) + Math.Abs(f.Height / scale - wantedDip.Height);
                if (error < bestError) { best = hwnd; bestError = error; }
            }
            // Under 64 DIPs of total difference counts as a match; otherwise the extension's
            // report is ignored.
            if (best != 0 && bestError < 64) return best;
        }
        // The foreground window is used only if it belongs to the same pid's list.
        return Foreground() is (var fg, _) && windows.Contains(fg) ? fg : windows[0];
    }

    /// <summary>Raise and focus a window of Chrome's.</summary>
    public static bool Activate(nint hwnd) => PInvoke.SetForegroundWindow((HWND)hwnd);
}
