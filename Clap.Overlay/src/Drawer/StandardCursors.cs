using Windows.Win32;

namespace Clap.Overlay.Drawer;

/// <summary>The standard system cursor shapes; they are system resources, owned by nothing and
/// never destroyed, so each is loaded once and handed out as-is.</summary>
public static class StandardCursors
{
    /// <summary>
    /// Module handle 0 selects the system's predefined cursors, each named by its numeric ID.
    /// </summary>
    private static unsafe nint Load(int id) => PInvoke.LoadCursor(default, (char*)id);

    public static readonly nint Arrow    = Load(32512);
    public static readonly nint IBeam    = Load(32513);
    public static readonly nint Cross    = Load(32515);
    public static readonly nint SizeNWSE = Load(32642);
    public static readonly nint SizeNESW = Load(32643);
    public static readonly nint SizeWE   = Load(32644);
    public static readonly nint SizeNS   = Load(32645);
    public static readonly nint SizeAll  = Load(32646);
    public static readonly nint Hand     = Load(32649);
}
