/*
 * Creates native test windows on demand, keeps each one in a table keyed by its hwnd, and fills it
 * with one of three scrolling content hosts that the test commands later query, scroll and close.
 * Every target reserves a toolbar strip at the top of its client area, and sizes are derived from
 * the window's DPI, so heights move between points, physical pixels and CSS pixels. The window
 * class is registered once, on the first open. Content startup runs after the window is shown: the
 * list host is ready at once, the WinUI host once layout has run, and the web host asynchronously
 * once navigation completes. Startup failures are recorded on the target rather than thrown to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.App.ScrollCapture;

/// Debug-only subjects for the `scroll.*` drive commands: one native window in one of three
/// shapes, each reporting how far it has scrolled and where its content sits on screen. Nothing
/// is registered unless test control is enabled; the kind, the band count and the stickiness
/// come from the command's arguments.
///
/// - web — a WebView2 page of bands that posts its scroll position back to the host.
/// - winui — a [Microsoft.UI.Xaml.Controls.ScrollViewer] of band images under a toolbar.
/// - list — an owner-draw, no-data list box: its scroll is the item at the top of the box
/// ([LB_GETTOPINDEX]).
///
/// Commands:
/// - `scroll.target` — opens one from `kind` (`"web"`, `"winui"` or `"list"`, default
/// `"winui"`), `bands`, `sticky`, the top-left `x`/`y` and the size `w`/`h`; returns its hwnd.
/// - `scroll.targetState` — its hwnd, kind, ready, error, scale, bands, frame, viewport (null
/// until there is one to measure), toolbar, scrollY, documentHeight and bandPixels.
/// - `scroll.targetScroll` — scrolls the target `hwnd` to `y`.
/// - `scroll.closeTargets` — closes every open target.
internal static partial class ScrollTargets {
    /// The toolbar's height in points, above the content region.
    const double ToolbarPoints = 56;

    /// <summary>
    /// Class name shared by the one-time registration in Open and every CreateWindowEx call there.
    /// </summary>
    const string ClassName = "ClapScrollTarget";
    /// <summary>
    /// Holds the window procedure delegate for the life of the process, so the function pointer
    /// handed to RegisterClassEx is never collected; being non-null also marks the class as
    /// registered.
    /// </summary>
    static WNDPROC _proc;

    /// Bands per image of a WinUI target, so a long document is many small bitmaps.
    const int BandsPerImage = 100;

    /// <summary>
    /// Win32 list-box style bits and message numbers (LBS_*, LB_*, WM_DRAWITEM, WM_MEASUREITEM) for
    /// the owner-draw, no-data list box.
    /// </summary>
    const uint LbsNotify = 0x0001, LbsOwnerDrawFixed = 0x0010, LbsNoIntegralHeight = 0x0100,
               LbsNoData = 0x2000, LbSetCount = 0x01a7, LbSetItemHeight = 0x01a0,
               LbGetTopIndex = 0x018e, LbSetTopIndex = 0x0197, WmDrawItem = 0x002b,
               WmMeasureItem = 0x002c;

    /// <summary>
    /// Direct gdi32 import of StretchDIBits, taking raw bitmap bits and a BITMAPINFO pointer.
    /// </summary>
    [DllImport("gdi32.dll")]
    static extern unsafe int StretchDIBits(nint hdc, int xDest, int yDest, int destWidth,
                                           int destHeight, int xSrc, int ySrc, int srcWidth,
                                           int srcHeight, void* bits, BITMAPINFO* info,
                                           uint usage, uint rop);

    /// <summary>
    /// Open targets by top-level hwnd; Open adds an entry and Close removes it, and the web startup
    /// checks it to see whether its target was closed meanwhile.
    /// </summary>
    static readonly Dictionary<nint, Target> Targets = new();

    /// <summary>
    /// Does nothing unless test control is enabled, so release builds expose none of these
    /// commands.
    /// </summary>
    public static void RegisterTestCommands() {
        if (!TestControl.Enabled) return;
        TestControl.Register("scroll.target", args => (JsonNode)(long)Open(args));
        TestControl.Register("scroll.targetState", args => State(Get(args)));
        TestControl.Register("scroll.targetScroll", args => {
            ScrollTo(Get(args), args["y"].GetValue<double>());
            return (JsonNode)true;
        });
        TestControl.Register("scroll.closeTargets", _ => {
            // Iterates a copy because Close removes entries from Targets while the loop runs.
            foreach (var target in Targets.Values.ToList()) Close(target);
            return (JsonNode)true;
        });
    }

    /// <summary>
    /// Looks the target up by its hwnd and throws an ArgumentException for one that was never
    /// opened or is already closed.
    /// </summary>
    static Target Get(JsonObject args) =>
        Targets.TryGetValue((nint)args["hwnd"].GetValue<long>(), out var target) ? target
            : throw new ArgumentException("no such target");

    /// <summary>
    /// Flattens a rectangle to a JSON array in the order x, y, width, height.
    /// </summary>
    static JsonArray Rect(Core.CGRect r) => new() { r.X, r.Y, r.Width, r.Height };

    /// <summary>
    /// Opens one target and returns its hwnd; kind, bands and sticky default to "winui", 600 and
    /// false, while x, y, w and h must be present.
    /// </summary>
    static unsafe nint Open(JsonObject a) {
        if (_proc is null) {
            _proc = WndProc;
            // The class name is pinned only for the RegisterClassEx call, which copies it.
            fixed (char* name = ClassName) {
                var wc = new WNDCLASSEXW {
                    cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(), lpfnWndProc = _proc,
                    lpszClassName = name, hInstance = (HINSTANCE)PInvoke.GetModuleHandle(null).DangerousGetHandle(),
                    hCursor = PInvoke.LoadCursor(HINSTANCE.Null, PInvoke.IDC_ARROW),
                };
                PInvoke.RegisterClassEx(in wc);
            }
        }

        var target = new Target {
            Kind = a["kind"] is { } k ? k.GetValue<string>() : "winui",
            Bands = a["bands"]?.GetValue<int>() ?? 600,
            Sticky = a["sticky"]?.GetValue<bool>() ?? false,
        };
        // No-activate, topmost window shown without activation, so opening a target doesn't take
        // focus from whatever else the test drives.
        target.Hwnd = PInvoke.CreateWindowEx(WINDOW_EX_STYLE.WS_EX_NOACTIVATE | WINDOW_EX_STYLE.WS_EX_TOPMOST, ClassName,
            $"Clap scroll target ({target.Kind})",
            WINDOW_STYLE.WS_OVERLAPPEDWINDOW | WINDOW_STYLE.WS_CLIPCHILDREN,
            a["x"].GetValue<int>(), a["y"].GetValue<int>(),
            a["w"].GetValue<int>(), a["h"].GetValue<int>(),
            HWND.Null, null, null, null);
        if (target.Hwnd.IsNull) throw new InvalidOperationException("the target window wasn't made");
        // Registered before the content starts, since the async web startup checks the table after
        // each await.
        Targets[(nint)target.Hwnd] = target;
        PInvoke.ShowWindow(target.Hwnd, SHOW_WINDOW_CMD.SW_SHOWNOACTIVATE);
        PInvoke.UpdateWindow(target.Hwnd);
        switch (target.Kind) {
            // Not awaited: the web host finishes starting later, and its errors land in Error
            // instead of propagating here.
            case "web": StartWebAsync(target); break;
            case "list": StartList(target); break;
            // Any kind other than "web" or "list" gets the WinUI host.
            default: StartWinUI(target); break;
        }
        return (nint)target.Hwnd;
    }

    /// <summary>
    /// Client-area size in physical pixels.
    /// </summary>
    static (int Width, int Height) ClientSize(Target t) {
        PInvoke.GetClientRect(t.Hwnd, out var client);
        return (client.right - client.left, client.bottom - client.top);
    }

    /// <summary>
    /// Screen position of the client area's top-left corner, the origin for every viewport
    /// rectangle.
    /// </summary>
    static Core.CGPoint ClientOrigin(Target t) {
        var point = new System.Drawing.Point(0, 0);
        PInvoke.ClientToScreen(t.Hwnd, ref point);
        return new Core.CGPoint(point.X, point.Y);
    }

    /// <summary>
    /// Hosts a XAML island over the whole client area: a fixed toolbar row of ToolbarPoints and a
    /// star row holding the scroller.
    /// </summary>
    static void StartWinUI(Target t) {
        try {
            var xaml = new DesktopWindowXamlSource();
            xaml.Initialize(Win32Interop.GetWindowIdFromWindow((nint)t.Hwnd));
            var root = new Grid {
                Background = new SolidColorBrush(Colors.White),
                RequestedTheme = ElementTheme.Light,
            };
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ToolbarPoints) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var toolbar = new StackPanel {
                Orientation = Orientation.Horizontal,
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, 225, 225, 225)),
                Padding = new Thickness(10), Spacing = 8,
            };
            foreach (var label in new[] { "Back", "Forward", "Share" })
                toolbar.Children.Add(new Button { Content = label });
            root.Children.Add(toolbar);

            var (width, _) = ClientSize(t);
            var scale = t.Scale;
            var content = new StackPanel();
            // Splits the bands into images of at most BandsPerImage each; 250 bands gives images
            // of 100, 100 and 50.
            for (var first = 0; first < t.Bands; first += BandsPerImage) {
                var count = Math.Min(BandsPerImage, t.Bands - first);
                var pixels = TargetBands.Draw(first, count, width, t.BandPixels, scale);
                // The bitmap is sized in physical pixels and the Image in points (pixels divided
                // by scale), so each bitmap pixel covers one screen pixel; at scale 1.5 a 100-band
                // image is 1500 pixels and 1000 points tall.
                var bitmap = new WriteableBitmap(width, count * t.BandPixels);
                using (var stream = bitmap.PixelBuffer.AsStream())
                    stream.Write(pixels);
                bitmap.Invalidate();
                content.Children.Add(new Microsoft.UI.Xaml.Controls.Image {
                    Source = bitmap,
                    Width = width / scale,
                    Height = count * t.BandPixels / scale, Stretch = Stretch.Fill,
                });
            }
            var scroller = new ScrollViewer {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Background = new SolidColorBrush(Colors.White),
            };
            AutomationProperties.SetAutomationId(scroller, "scroll.content");
            AutomationProperties.SetName(scroller, "Bands");
            Grid.SetRow(scroller, 1);
            root.Children.Add(scroller);
            xaml.Content = root;
            t.Xaml = xaml; t.Root = root; t.Scroller = scroller;
            // Sizes the island to the client area before it is shown.
            Layout(t);
            xaml.SiteBridge.Show();
            // Ready follows every layout pass, so it turns true only once the scroller has a real
            // height and extent, and can turn false again.
            scroller.LayoutUpdated += (_, _) => t.Ready = scroller.ActualHeight > 0 && scroller.ExtentHeight > 0;
        } catch (Exception error) when (error is not OutOfMemoryException) {
            t.Error = error.Message;
            Platform.Log.Error("test", "scroll target: no WinUI content", error);
        }
    }

    /// <summary>
    /// Creates a child list box filling the area below the toolbar, at least one pixel tall.
    /// </summary>
    static unsafe void StartList(Target t) {
        try {
            var (width, height) = ClientSize(t);
            t.List = PInvoke.CreateWindowEx(0, "LISTBOX", null,
                (WINDOW_STYLE)(WINDOW_STYLE.WS_CHILD | WINDOW_STYLE.WS_VISIBLE |
                    WINDOW_STYLE.WS_VSCROLL | (WINDOW_STYLE)LbsNotify |
                    (WINDOW_STYLE)LbsOwnerDrawFixed | (WINDOW_STYLE)LbsNoIntegralHeight |
                    (WINDOW_STYLE)LbsNoData),
                0, t.ToolbarPixels, width, Math.Max(1, height - t.ToolbarPixels),
                t.Hwnd, null, null, null);
            if (t.List.IsNull) throw new InvalidOperationException("no list box");
            // Each item is one band tall in physical pixels, so top index times BandPixels is the
            // scroll offset in pixels.
            PInvoke.SendMessage(t.List, LbSetItemHeight, (WPARAM)0, t.BandPixels);
            // With no-data items, LB_SETCOUNT alone sets the item count; there are no strings.
            PInvoke.SendMessage(t.List, LbSetCount, (WPARAM)(nuint)t.Bands, 0);
            t.Ready = true;
        } catch (Exception error) when (error is not OutOfMemoryException) {
            t.Error = error.Message;
            Platform.Log.Error("test", "scroll target: no list box", error);
        }
    }

    /// <summary>
    /// Each band is a 10 CSS-pixel-high flex row in the band's color, holding 6-pixel-wide black or
    /// white cells from VideoBarcode.
    /// </summary>
    static string Page(int bands, bool sticky) {
        var body = new StringBuilder();
        for (var index = 0; index < bands; index++) {
            body.Append($"<div class=b style=\"background:{TargetBands.Hex(index)}\">");
            foreach (var white in VideoBarcode.CellsFor(index))
                body.Append(white ? "<i style=\"background:#fff\"></i>"
                                  : "<i style=\"background:#000\"></i>");
            body.Append("</div>");
        }
        // Sticky adds a 60-pixel header that stays in the flow and sticks to the top, plus a
        // 40-pixel fixed footer outside the flow.
        var decorations = sticky
            ? "header { position: sticky; top: 0; height: 60px; background: #ff00ff; z-index: 2; }" +
              "footer { position: fixed; left: 0; right: 0; bottom: 0; height: 40px; background: #00ffff; z-index: 2; }"
            : "";
        return "<!doctype html><meta charset=utf-8><style>html, body { margin: 0; padding: 0; } .b { height: 10px; display: flex; }" +
            $" .b i {{ width: 6px; height: 10px; display: block; }} {decorations}</style><body>" +
            (sticky ? "<header></header>" : "") + body +
            (sticky ? "<footer></footer>" : "") +
            "<script>addEventListener('scroll', () => chrome.webview.postMessage(String(scrollY)));</script></body>";
    }

    static async Task StartWebAsync(Target t) {
        try {
            // Uses its own WebView2 user-data folder under the app's local data, created if
            // absent.
            var data = Platform.AppPaths.Ensure(Path.Combine(Platform.AppPaths.Local, "ScrollTargetWebView2"));
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                "", data, new CoreWebView2EnvironmentOptions());
            var controller = await environment.CreateCoreWebView2ControllerAsync(
                CoreWebView2ControllerWindowReference.CreateFromWindowHandle((ulong)(nint)t.Hwnd));
            // The target was closed during the awaits, so the new controller is closed and nothing
            // else is set up.
            if (!Targets.ContainsKey((nint)t.Hwnd)) { controller.Close(); return; }
            t.Web = controller;
            Layout(t);
            controller.IsVisible = true;
            var loaded = new TaskCompletionSource();
            // Both handlers are attached before navigation so neither the completion nor an early
            // scroll message is missed.
            controller.CoreWebView2.NavigationCompleted += (_, _) => loaded.TrySetResult();
            controller.CoreWebView2.WebMessageReceived += (_, e) => {
                // Parsed with the invariant culture to match the page's number formatting;
                // non-numeric messages are ignored.
                if (double.TryParse(e.TryGetWebMessageAsString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var y)) t.WebScrollY = y;
            };
            controller.CoreWebView2.NavigateToString(Page(t.Bands, t.Sticky));
            // Gives up after 20 seconds with a TimeoutException, which the catch records as the
            // target's error.
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
            t.Ready = true;
        } catch (Exception error) when (error is not OutOfMemoryException) {
            t.Error = error.Message;
            Platform.Log.Error("test", "scroll target: no WebView2", error);
        }
    }

    /// The content's height below the toolbar, floored to whole points.
    static int ContentHeight(Target t, int clientHeight) =>
        Math.Max(0, (int)Core.CGMath.Rounded(Math.Floor((clientHeight - t.ToolbarPixels) / t.Scale) * t.Scale));

    /// <summary>
    /// Resizes each host that exists: the XAML island over the whole client area, the WebView below
    /// the toolbar at a whole-point height, and the list box below the toolbar at its full
    /// remaining height.
    /// </summary>
    static void Layout(Target t) {
        var (width, height) = ClientSize(t);
        t.Xaml?.SiteBridge.MoveAndResize(new(0, 0, width, height));
        if (t.Web is { } controller) controller.Bounds = new(0, t.ToolbarPixels, width, ContentHeight(t, height));
        if (!t.List.IsNull) PInvoke.SetWindowPos(t.List, HWND.Null, 0, t.ToolbarPixels, width,
            Math.Max(1, height - t.ToolbarPixels),
            SET_WINDOW_POS_FLAGS.SWP_NOZORDER | SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE);
    }

    /// The content's viewport in screen pixels; null while a WinUI target has none to measure.
    static Core.CGRect? Viewport(Target t) {
        // Web and list viewports come from client geometry; only WinUI needs its live layout.
        var origin = ClientOrigin(t);
        var (clientWidth, clientHeight) = ClientSize(t);
        if (t.Web is not null)
            return new Core.CGRect(origin.X, origin.Y + t.ToolbarPixels,
                clientWidth, ContentHeight(t, clientHeight));
        if (!t.List.IsNull)
            return new Core.CGRect(origin.X, origin.Y + t.ToolbarPixels,
                clientWidth, clientHeight - t.ToolbarPixels);
        if (t.Scroller is not { } scroller || t.Root is not { } root ||
                scroller.ActualWidth <= 0 || scroller.XamlRoot is not { } xamlRoot) return null;
        // The scroller's offset within the root in points, turned into pixels with the island's
        // rasterization scale.
        var inRoot = scroller.TransformToVisual(root).TransformPoint(new(0, 0));
        var rasterizationScale = xamlRoot.RasterizationScale;
        return new Core.CGRect(origin.X + Core.CGMath.Rounded(inRoot.X * rasterizationScale),
            origin.Y + Core.CGMath.Rounded(inRoot.Y * rasterizationScale),
            Core.CGMath.Rounded(scroller.ActualWidth * rasterizationScale),
            Core.CGMath.Rounded(scroller.ActualHeight * rasterizationScale));
    }

    /// <summary>
    /// WinUI gives points; the list gives its top index times BandPixels divided by Scale, so index
    /// 40 at scale 1.5 is 40 × 15 / 1.5 = 400; web gives the last posted scrollY, which stays 0
    /// until the page first scrolls.
    /// </summary>
    static double ScrollY(Target t) => t.Scroller is not null ? t.Scroller.VerticalOffset :
        t.List is { IsNull: false } list
            ? (int)PInvoke.SendMessage(list, LbGetTopIndex, (WPARAM)0, 0).Value * t.BandPixels / t.Scale
            : t.WebScrollY;

    /// <summary>
    /// Takes y in the same units ScrollY reports and does not wait for the scroll to land.
    /// </summary>
    static void ScrollTo(Target t, double y) {
        // Animation is disabled so the offset jumps straight to y.
        if (t.Scroller is not null) t.Scroller.ChangeView(null, y, null, true);
        else if (t.List is { IsNull: false } list)
            PInvoke.SendMessage(list, LbSetTopIndex, (WPARAM)(nuint)Math.Max(0,
                (int)Math.Round(y * t.Scale / t.BandPixels)), 0);
        else t.Web?.CoreWebView2.ExecuteScriptAsync(
            FormattableString.Invariant($"scrollTo(0, {y})"));
    }

    /// <summary>
    /// Snapshot of one target for scroll.targetState, with geometry in screen pixels.
    /// </summary>
    static JsonObject State(Target t) => new() {
        ["hwnd"] = (long)(nint)t.Hwnd, ["kind"] = t.Kind, ["ready"] = t.Ready, ["error"] = t.Error,
        ["scale"] = t.Scale, ["bands"] = t.Bands,
        ["frame"] = Rect(Overlay.Selection.WindowList.Frame(t.Hwnd)),
        ["viewport"] = Viewport(t) is { } viewport ? Rect(viewport) : null,
        ["toolbar"] = t.ToolbarPixels, ["scrollY"] = ScrollY(t),
        ["documentHeight"] = t.Bands * 10.0 + (t.Sticky ? 60 : 0),
        ["bandPixels"] = t.BandPixels,
    };

    /// <summary>
    /// Removes the entry first, so a web startup still awaiting sees the target gone and closes its
    /// own controller.
    /// </summary>
    static void Close(Target t) {
        Targets.Remove((nint)t.Hwnd);
        try { t.Web?.Close(); t.Xaml?.Dispose(); }
        catch (Exception e) when (e is COMException or ObjectDisposedException) {
            Platform.Log.Warn("test", "scroll target: " + e.Message);
        }
        PInvoke.DestroyWindow(t.Hwnd);
    }

    /// <summary>
    /// State for one open target; only the host fields for its kind are set.
    /// </summary>
    private sealed class Target {
        public HWND Hwnd;
        public string Kind = "";
        public int Bands;
        public bool Sticky;
        public bool Ready;
        /// <summary>
        /// Message of the startup failure; null while none has happened.
        /// </summary>
        public string Error;
        public DesktopWindowXamlSource Xaml;
        /// The element a WinUI target's viewport is measured against; null for web and list targets.
        public FrameworkElement Root;
        public ScrollViewer Scroller;
        public HWND List;
        public CoreWebView2Controller Web;
        /// <summary>
        /// Last scrollY posted by the page, in CSS pixels.
        /// </summary>
        public double WebScrollY;
        /// <summary>
        /// Recomputed from the window's current DPI on every read: 144 dpi gives 1.5.
        /// </summary>
        public double Scale => PInvoke.GetDpiForWindow(Hwnd) / 96.0;
        /// <summary>
        /// 56 points at scale 1.5 gives 84 pixels.
        /// </summary>
        public int ToolbarPixels => (int)Core.CGMath.Rounded(ToolbarPoints * Scale);
        /// <summary>
        /// A band is 10 points tall, which is 15 pixels at scale 1.5.
        /// </summary>
        public int BandPixels => (int)Core.CGMath.Rounded(10 * Scale);
    }

    /// <summary>
    /// Mirrors the Win32 MEASUREITEMSTRUCT field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MeasureItem {
        public uint CtlType, CtlID, ItemID, ItemWidth, ItemHeight;
        public nuint ItemData;
    }

    /// <summary>
    /// Mirrors the Win32 DRAWITEMSTRUCT field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DrawItem {
        public uint CtlType, CtlID, ItemID, ItemAction, ItemState;
        public nint HwndItem, Hdc;
        public RECT Rect;
        public nuint ItemData;
    }

    /// <summary>
    /// Fills the toolbar strip gray and everything below it white, between BeginPaint and EndPaint.
    /// </summary>
    private static unsafe void Paint(Target t) {
        var hdc = PInvoke.BeginPaint(t.Hwnd, out var ps);
        var (width, height) = ClientSize(t);
        Fill(hdc, new RECT(0, 0, width, t.ToolbarPixels), 225, 225, 225);
        Fill(hdc, new RECT(0, t.ToolbarPixels, width, height), 255, 255, 255);
        PInvoke.EndPaint(t.Hwnd, in ps);
    }

    private static unsafe void Fill(HDC dc, RECT r, byte red, byte green, byte blue) {
        // COLORREF keeps red in the low byte and blue in the third; the brush is deleted after one
        // fill.
        var brush = PInvoke.CreateSolidBrush(new COLORREF((uint)(red | (green << 8) | (blue << 16))));
        PInvoke.FillRect(dc, &r, brush);
        PInvoke.DeleteObject(brush);
    }
}
