using Clap.Core;

namespace Clap.Platform;

/// <summary>
/// One display monitor as <see cref="Monitors"/> describes it: its HMONITOR, its GDI device name
/// (\\.\DISPLAY1), the full and work-area rectangles in physical pixels, its scale (DPI / 96),
/// its effective DPI, its refresh rate and whether it is the primary monitor.
/// </summary>
public sealed record MonitorInfo(
    nint Handle,
    string DeviceName,
    CGRect Bounds,
    CGRect WorkArea,
    double Scale,
    int Dpi,
    int RefreshHz,
    bool IsPrimary);
