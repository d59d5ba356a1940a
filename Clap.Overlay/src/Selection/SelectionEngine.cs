using Clap.Core;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.System.Threading;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Overlay.Selection;

/// <summary>
/// A window this process may pick: its place on screen, owning process and display scale.
/// <see cref="Viewport"/>, when set, narrows the pick to part of the window's own frame;
/// leaving it empty picks the whole window.
/// </summary>
public sealed record WindowChoice(IntPtr Hwnd, CGRect Frame, int Pid, double Scale)
{
  public string App { get; init; } = "";

  /// <summary>
  /// The picked area in screen points — a rectangle <em>inside</em> <see cref="Frame"/>, as
  /// <see cref="ViewportInWindow"/> says. Left unset, the whole window is picked.
  /// </summary>
  public CGRect? Viewport { get; init; }

  public bool NoShadow { get; init; }

  public ViewportScroll Scroll { get; init; }

  /// <summary>
  /// The area the user picked: the viewport when one is set, otherwise the window's whole Frame.
  /// </summary>
  public CGRect Area => Viewport ?? Frame;

  /// <summary>
  /// <see cref="Viewport"/> expressed inside <see cref="Frame"/> rather than on the screen.
  /// <c>null</c> with no viewport.
  /// </summary>
  public CGRect? ViewportInWindow =>
    Viewport is { } v ? new CGRect(v.MinX - Frame.MinX, v.MinY - Frame.MinY, v.Width, v.Height) : null;
}

/// <summary>
/// The facts about one top-level window that the "should this be pickable" decision rests on —
/// nothing more, so that <see cref="WindowRules"/> can be run on facts no window will ever produce.
/// </summary>
public sealed record WindowFacts(
  IntPtr Hwnd,
  string ClassName,
  WINDOW_STYLE Style,
  WINDOW_EX_STYLE ExStyle,
  bool Visible,
  bool Minimised,
  bool Cloaked,
  byte? LayeredAlpha,       // set only when the window uses whole-window (LWA_ALPHA) translucency
  CGRect Frame,
  double Scale,
  int Pid);

/// <summary>
/// The per-window rules behind the click-to-pick window capture, kept apart from
/// <see cref="WindowList"/> so that they can be checked on facts alone.
/// </summary>
public static class WindowRules
{
  /// <summary>
  /// Shell and desktop infrastructure class names: these cover the screen yet are
  /// not picker candidates.
  /// </summary>
  public static readonly IReadOnlySet<string> ShellClasses =
    new HashSet<string>(StringComparer.Ordinal)
    {
      "Progman",               // Windows Program Manager: desktop background and icons.
      "WorkerW",               // Desktop wallpaper backdrop.
      "Shell_TrayWnd",         // Taskbar on the primary display.
      "Shell_SecondaryTrayWnd" // Taskbar on any non-primary display.
    };

  /// <summary>
  /// Windows narrower or shorter than this, in points, are not offered.
  /// </summary>
  public const double MinimumSize = 40.0;

  /// <summary>
  /// Whether <paramref name="w"/> is a window the picker may offer: visible, neither minimised nor
  /// cloaked, not a tool window, not a click-through layered window, not nearly transparent, not a
  /// shell or own overlay window, and at least <see cref="MinimumSize"/> points each way.
  /// </summary>
  public static bool Offers(WindowFacts w)
  {
    if (!w.Visible || w.Minimised || w.Cloaked) return false;
    if ((w.ExStyle & WINDOW_EX_STYLE.WS_EX_TOOLWINDOW) != 0) return false;
    // Only a window that is both layered and transparent lets clicks through; either flag alone
    // keeps it eligible.
    if ((w.ExStyle & WINDOW_EX_STYLE.WS_EX_TRANSPARENT) != 0 &&
        (w.ExStyle & WINDOW_EX_STYLE.WS_EX_LAYERED) != 0) return false;
    // Alpha runs 0 to 255, so only 0, 1 and 2 pass this test: 2/255 is about 0.0078, while 3/255
    // is about 0.0118 and the window stays.
    if (w.LayeredAlpha is { } a && a / 255.0 <= 0.01) return false; // effectively invisible overlay
    if (ShellClasses.Contains(w.ClassName)) return false;
    if (w.ClassName.StartsWith("ClapOverlay-", StringComparison.Ordinal)) return false;
    // A scale of zero or below counts as 1, so the division cannot fail. At 144 DPI (scale 1.5) a
    // 60-pixel-wide window is 40 points and is offered.
    double s = w.Scale > 0 ? w.Scale : 1.0;
    return w.Frame.Width / s >= MinimumSize && w.Frame.Height / s >= MinimumSize;
  }
}

/// <summary>
/// Enumerates the on-screen top-level windows a click-to-pick window capture may offer.
/// </summary>
public static partial class WindowList
{
  static readonly Dictionary<int, string> Names = new();

  /// <summary>Every window the picker may offer right now, topmost first.</summary>
  public static IReadOnlyList<WindowChoice> OnScreen()
  {
    var p = new List<WindowChoice>();
    // EnumWindows visits top-level windows in z-order, so the list comes out topmost first.
    PInvoke.EnumWindows((h, _) =>
    {
      try
      {
        var w = Facts(h);
        // App, Viewport, NoShadow and Scroll are left at their defaults here.
        if (w is not null && WindowRules.Offers(w)) p.Add(new WindowChoice(w.Hwnd, w.Frame, w.Pid, w.Scale));
      }
      catch (Exception e) when (e is not OutOfMemoryException) { Log.Warn("selection", "window list: " + e.Message); }
      // Returning true keeps the enumeration going, even after an exception in one window.
      return true;
    }, 0);
    return p;
  }

  /// <summary><paramref name="h"/>'s geometry, class and style; a window that is not visible gets empty facts.</summary>
  public static unsafe WindowFacts? Facts(HWND h)
  {
    // Only Visible is read from these facts, and it is false, so Offers rejects the window before
    // it looks at anything else.
    if (!PInvoke.IsWindowVisible(h)) return new WindowFacts(h, "", 0, 0, false, false, false, null, CGRect.Zero, 1, 0);
    Span<char> classBuf = stackalloc char[256];
    int cn = PInvoke.GetClassName(h, classBuf);
    // A zero return means GetClassName failed; the clamp then gives an empty class name, which
    // matches no shell class or overlay prefix.
    string cls = new(classBuf[..Math.Max(0, cn)]);
    WINDOW_STYLE style = (WINDOW_STYLE)PInvoke.GetWindowLong(h, WINDOW_LONG_PTR_INDEX.GWL_STYLE);
    WINDOW_EX_STYLE ex = (WINDOW_EX_STYLE)PInvoke.GetWindowLong(h, WINDOW_LONG_PTR_INDEX.GWL_EXSTYLE);
    uint cloakedVal = 0;
    // When this call fails, cloakedVal stays 0 and the window counts as not cloaked.
    PInvoke.DwmGetWindowAttribute(h, DWMWINDOWATTRIBUTE.DWMWA_CLOAKED, &cloakedVal, sizeof(uint));
    byte? layeredAlpha = null;
    if ((ex & WINDOW_EX_STYLE.WS_EX_LAYERED) != 0)
    {
      // GetLayeredWindowAttributes fails on a window without LWA_ALPHA — no whole-window alpha.
      COLORREF key; byte a; LAYERED_WINDOW_ATTRIBUTES_FLAGS flags;
      if (PInvoke.GetLayeredWindowAttributes(h, &key, &a, &flags) &&
          (flags & LAYERED_WINDOW_ATTRIBUTES_FLAGS.LWA_ALPHA) != 0)
        layeredAlpha = a;
    }
    uint pid; PInvoke.GetWindowThreadProcessId(h, &pid);
    var frame = Frame(h);
    int dpi = (int)PInvoke.GetDpiForWindow(h);
    // 96 DPI is scale 1.0, so 120 DPI gives 1.25. A result of 0 falls back to 1.0.
    double scale = dpi > 0 ? dpi / 96.0 : 1.0;
    return new WindowFacts(h, cls, style, ex, true, PInvoke.IsIconic(h), cloakedVal != 0, layeredAlpha, frame, scale, (int)pid);
  }

  /// <summary>
  /// The window's extent — its DWM extended frame bounds, falling back to the rect
  /// GetWindowRect reports.
  /// </summary>
  public static unsafe CGRect Frame(HWND h)
  {
    RECT r;
    // The extended frame bounds leave out the invisible resize border that GetWindowRect counts.
    // If DWM cannot report them, the wider GetWindowRect rect is used instead.
    if (PInvoke.DwmGetWindowAttribute(h, DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS, &r,
          (uint)sizeof(RECT)).Failed)
      PInvoke.GetWindowRect(h, out r);
    // RECT holds edges, while CGRect takes an origin and a size. Edges of 10, 20, 110 and 220 give
    // a 100 × 200 rect at (10, 20).
    return new CGRect(r.left, r.top, r.right - r.left, r.bottom - r.top);
  }

  /// <summary>
  /// The application name for the process that owns <paramref name="hwnd"/>; for a UWP frame host,
  /// the name of the app process hosted inside it.
  /// </summary>
  public static unsafe string AppName(IntPtr hwnd, int pid)
  {
    var h = new HWND((void*)hwnd);
    var (image, name) = ProcessName(pid);

    // UWP apps: the owning process is ApplicationFrameHost, which wraps the app's window.
    // The app itself owns the CoreWindow child; name that process when it differs.
    if (string.Equals(image, "ApplicationFrameHost", StringComparison.OrdinalIgnoreCase))
    {
      var child = PInvoke.FindWindowEx(h, HWND.Null, "Windows.UI.Core.CoreWindow", null);
      if (!child.IsNull)
      {
        uint cpid; PInvoke.GetWindowThreadProcessId(child, &cpid);
        // A cpid of 0 means the lookup found no process, and a cpid equal to pid means the child
        // belongs to the same host. Either way the host's name stays.
        if (cpid != 0 && cpid != pid)
          (image, name) = ProcessName((int)cpid);
      }
    }

    return name;
  }

  /// <summary>
  /// A process's image name without its extension, and the name to show for it: the file
  /// description its executable carries, else the image name. Both are empty when the process
  /// can't be read.
  /// </summary>
  static (string Image, string Name) ProcessName(int pid)
  {
    if (ImagePath(pid) is not { } path) return ("", "");
    var image = Path.GetFileNameWithoutExtension(path);
    string? described = null;
    try { described = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileDescription; }
    catch (FileNotFoundException) { }
    return (image, string.IsNullOrWhiteSpace(described) ? image : described.Trim());
  }

  static string? ImagePath(int pid)
  {
    using var proc = PInvoke.OpenProcess_SafeHandle(
      PROCESS_ACCESS_RIGHTS.PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
    // A process that cannot be opened, for example one that has exited, gives null.
    if (proc.IsInvalid) return null;
    Span<char> buf = stackalloc char[1024];
    // On input, len is the buffer capacity in characters. On success it is the written length
    // without the terminator, and the slice uses it.
    uint len = 1024;
    return PInvoke.QueryFullProcessImageName(proc, PROCESS_NAME_FORMAT.PROCESS_NAME_WIN32, buf, ref len)
      ? new string(buf[..(int)len])
      : null;
  }
}
