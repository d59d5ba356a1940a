/*
 * Builds MonitorInfo records for the display monitors. All walks every monitor handle through
 * EnumDisplayMonitors and hands each one to Describe. Describe reads the rects and device name
 * with one GetMonitorInfo call, then the effective DPI and the current refresh rate, falling back
 * to 96 DPI and 60 Hz when either cannot be read. UnderPointer, At and ForWindow resolve a point
 * or window to the nearest monitor and describe it. If that returns null, they use the first
 * enumerated monitor. VirtualScreen unions the bounds of all monitors.
 */
using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.Graphics.Gdi;
using global::Windows.Win32.UI.HiDpi;
using Clap.Core;

namespace Clap.Platform;

/// <summary>
/// The monitor topology: every monitor enumerated with EnumDisplayMonitors and described
/// by its bounds, work area, scale, refresh rate and primary flag.
/// </summary>
public static class Monitors
{
    public static unsafe IReadOnlyList<MonitorInfo> All()
    {
        var found = new List<MonitorInfo>();

        PInvoke.EnumDisplayMonitors(global::Windows.Win32.Graphics.Gdi.HDC.Null, null, new MONITORENUMPROC(
            (h, dc, r, p) =>
            {
                // A monitor whose info cannot be read is skipped, and returning true keeps
                // EnumDisplayMonitors going to the next handle.
                var info = Describe(h);
                if (info is not null) found.Add(info);
                return true;
            }), 0);

        return found;
    }

    public static unsafe MonitorInfo? Describe(global::Windows.Win32.Graphics.Gdi.HMONITOR h)
    {
        MONITORINFOEXW mi = default;                        // device name + rects, one call
        // Setting cbSize to the extended struct's size makes GetMonitorInfo also fill szDevice,
        // which EnumDisplaySettings needs below.
        mi.monitorInfo.cbSize = (uint)sizeof(MONITORINFOEXW);
        if (!PInvoke.GetMonitorInfo(h, (MONITORINFO*)&mi)) return null;
        var device = mi.szDevice.ToString();

        // Scale: GetDpiForMonitor.  Frame rate: EnumDisplaySettings on the device.
        uint dpi = 96;
        var hr = PInvoke.GetDpiForMonitor(h, MONITOR_DPI_TYPE.MDT_EFFECTIVE_DPI, out uint dx, out uint dy);
        // Only the horizontal DPI is used. 96 DPI is scale 1.0, so 144 gives a scale of 1.5.
        if (hr.Succeeded) dpi = dx;

        int hz = 60;
        DEVMODEW dm = new() { dmSize = (ushort)sizeof(DEVMODEW) };
        // A reported frequency of 0 or 1 is not taken as a real rate, which leaves 60 Hz.
        if (PInvoke.EnumDisplaySettings(device,
                global::Windows.Win32.Graphics.Gdi.ENUM_DISPLAY_SETTINGS_MODE.ENUM_CURRENT_SETTINGS, ref dm)
            && dm.dmDisplayFrequency > 1) hz = (int)dm.dmDisplayFrequency;

        // RECT edges become x, y, width, height: a monitor spanning left -1920 to right 0 gets
        // width 1920.
        var b = mi.monitorInfo.rcMonitor;
        var w = mi.monitorInfo.rcWork;
        return new MonitorInfo(h.Value, device,
            new CGRect(b.left, b.top, b.right - b.left, b.bottom - b.top),
            new CGRect(w.left, w.top, w.right - w.left, w.bottom - w.top),
            dpi / 96.0, (int)dpi, hz,
            (mi.monitorInfo.dwFlags & 1) /*MONITORINFOF_PRIMARY*/ != 0);
    }

    /// <summary>The monitor under the mouse pointer — GetCursorPos + MonitorFromPoint.</summary>
    public static MonitorInfo UnderPointer()
    {
        PInvoke.GetCursorPos(out var p);
        return At(p.X, p.Y);
    }

    public static MonitorInfo At(int x, int y) =>
        Describe(PInvoke.MonitorFromPoint(new System.Drawing.Point(x, y),
                     global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST))
        ?? All()[0];

    public static MonitorInfo ForWindow(HWND hwnd) =>
        Describe(PInvoke.MonitorFromWindow(hwnd,
                     global::Windows.Win32.Graphics.Gdi.MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST))
        ?? All()[0];

    /// <summary>Union of every monitor.</summary>
    public static CGRect VirtualScreen() =>
        All().Aggregate(CGRect.Null, (u, m) => u.Union(m.Bounds));
}
