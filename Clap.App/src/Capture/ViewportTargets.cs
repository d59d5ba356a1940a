/*
 * Opens top-most, non-activating test windows on request from the test-control bridge and fills
 * them with either WinUI content hosted through DesktopWindowXamlSource or a WebView2 page below a
 * painted toolbar strip. Open registers the window class once, creates the window, records it in
 * Targets by handle and then starts its content; WndProc uses the same map to paint, lay out and
 * clean up. Content becomes ready later (web after navigation, native after layout), so tests poll
 * viewport.targetState for ready, error and the content rectangle in screen pixels. viewport.find
 * runs the viewport chooser on a thread-pool task and stores its answer in Results under a fresh
 * id, which viewport.result polls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json.Nodes;
using Clap.Core;
using Clap.Overlay.Selection;
using Clap.Platform;
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;
using HWND = Windows.Win32.Foundation.HWND;
using LRESULT = Windows.Win32.Foundation.LRESULT;

namespace Clap.App.Capture;

/// <summary>
/// <c>viewport.target</c> (build/testing §13.1) is this project's
/// heterogeneous-content window — native or web — under test. It makes
/// no capture decision: tests read the viewport frame through the real
/// choosers and then capture through the platform. Native content is real
/// WinUI (a <see cref="DesktopWindowXamlSource"/>); web content is real
/// WebView2.
/// </summary>
[SupportedOSPlatform("windows10.0.19041.0")]
internal static class ViewportTargets
{
    /// <summary>
    /// Live target windows keyed by handle: an entry is added right after CreateWindowEx succeeds
    /// and removed first thing in Close, and WndProc and StartWebAsync use it to tell whether a
    /// window is still open.
    /// </summary>
    static readonly Dictionary<nint, Target> Targets = [];
    /// <summary>
    /// One entry per viewport.find request, holding null while the chooser runs and the finished
    /// answer afterwards; an entry stays after it is read, so a result can be polled more than
    /// once.
    /// </summary>
    static readonly ConcurrentDictionary<int, JsonObject?> Results = [];
    /// <summary>
    /// Toolbar height in device-independent units; Target.ToolbarPixels scales it by DPI, e.g. at
    /// 144 DPI the scale is 1.5 and the strip is 84 pixels.
    /// </summary>
    const double ToolbarPoints = 56;
    const string ClassName = "ClapViewportTarget";
    /// <summary>
    /// Request ids come from Interlocked.Increment, so the first id is 1 and concurrent requests
    /// never share one.
    /// </summary>
    static int _nextRequest;
    /// <summary>
    /// Holding the delegate in a static field keeps it reachable for as long as the window class
    /// points at it; it also serves as the flag that the class has been registered.
    /// </summary>
    static WNDPROC? _proc;

    // The toolbar is opaque and flat (§4.1).
    static readonly SolidColorBrush Toolbar = new(ColorHelper.FromArgb(255, 225, 225, 225));

    // Edge/interior banding with a distinctive header: the viewport-finder
    // subject (§13.1's viewport.find tests).
    static readonly (byte R, byte G, byte B)[] BandColours =
        [(208,40,120), (40,120,220), (40,170,90), (230,150,30), (130,60,200)];

    /// <summary>
    /// Registers the viewport.target group on the test-control bridge;
    /// with test control off, nothing registers. (build/testing §4.1)
    /// </summary>
#pragma warning disable CA1416
    public static void RegisterTestCommands()
    {
        if (!TestControl.Enabled) return;
        TestControl.Register("viewport.target", a => (long)Open(a));
        TestControl.Register("viewport.targetState", a => State(Get(a)));
        TestControl.Register("viewport.closeTargets", _ =>
        {
            // ToList takes a snapshot because Close removes entries from Targets, and changing a
            // dictionary while enumerating it throws.
            foreach (var t in Targets.Values.ToList()) Close(t);
            return true;
        });

        // viewport.find (build/testing §13.1): run the real chooser against
        // a test window — any window in the process — and return its
        // verdict with the pass's measured time. Asynchronous (start /
        // result), because a notYet pass is a polling one that lawfully
        // waits: the bridge thread must not. A test-control verb only.
        TestControl.Register("viewport.find", a =>
        {
            var id = Interlocked.Increment(ref _nextRequest);
            var windowHandle = (nint)a["hwnd"]!.GetValue<long>();
            var point = new CGPoint(
                a["x"]!.GetValue<double>(), a["y"]!.GetValue<double>());
            // Window facts are read before the task starts, so an unknown handle fails the request
            // with ArgumentException and no id is issued.
            var facts = WindowList.Facts(new HWND(windowHandle))
                ?? throw new ArgumentException("no such window");
            var window = new WindowChoice(windowHandle, facts.Frame, facts.Pid, facts.Scale);
            // Seeded before the task runs so the id is present while the chooser works;
            // viewport.result returns null both for a pending and for an unknown id, so callers
            // poll until an object comes back.
            Results[id] = null;
            _ = Task.Run(() =>
            {
                var watch = Stopwatch.StartNew();
                JsonObject answer;
                try
                {
                    // Found maps to kind "found" with its rect as [x, y, width, height], NotYet to
                    // "notYet", and any other lookup result to "none".
                    answer = new ViewportFinder().Find(point, window) switch
                    {
                        ViewportLookup.Found found => new()
                        {
                            ["kind"] = "found", ["rect"] = Rect(found.Rect),
                        },
                        ViewportLookup.NotYet => new() { ["kind"] = "notYet" },
                        _ => new() { ["kind"] = "none" },
                    };
                }
                catch (Exception e) when (e is not OutOfMemoryException)
                {
                    // Turning exceptions into an "error" answer means the poller always gets a
                    // final result; OutOfMemoryException is left to escape the task.
                    answer = new() { ["kind"] = "error", ["error"] = e.ToString() };
                }
                // The elapsed time is added to every answer, the error case included.
                answer["ms"] = watch.Elapsed.TotalMilliseconds;
                Results[id] = answer;
            });
            return id;
        });
        TestControl.Register("viewport.result", a =>
        {
            var id = a["id"]!.GetValue<int>();
            if (!Results.TryGetValue(id, out var answer)) return null;
            // A copy is returned, so the stored answer never gains a parent and later polls can
            // return it again.
            return answer?.DeepClone();
        });
    }

    /// <summary>
    /// Throws ArgumentException for any handle not in Targets, which includes windows already
    /// closed.
    /// </summary>
    static Target Get(JsonObject a) => Targets.TryGetValue((nint)a["hwnd"]!.GetValue<long>(), out var t)
        ? t : throw new ArgumentException("no such target");

    static JsonArray Rect(CGRect r) => new JsonArray { r.X, r.Y, r.Width, r.Height };

    /// <summary>
    /// Creates one target window from the request's x, y, w and h (all required ints) and returns
    /// its handle; web content is started without waiting, so the caller gets the handle before the
    /// content exists.
    /// </summary>
    static unsafe nint Open(JsonObject a)
    {
        // The class is registered only on the first Open; the result of RegisterClassEx is
        // ignored, so a failed registration shows up as CreateWindowEx returning a null handle
        // below.
        if (_proc is null)
        {
            _proc = WndProc;
            // The pinned class-name pointer is valid only inside this fixed block, which is why
            // registration happens within it.
            fixed (char* cls = ClassName)
            {
                var wc = new WNDCLASSEXW
                {
                    cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(), lpfnWndProc = _proc,
                    lpszClassName = cls, hInstance = (HINSTANCE)PInvoke.GetModuleHandle((string?)null).DangerousGetHandle(),
                    hCursor = PInvoke.LoadCursor(HINSTANCE.Null, PInvoke.IDC_ARROW),
                };
                _ = PInvoke.RegisterClassEx(wc);
            }
        }
        // Kind records the requested string, but only "web" selects WebView2 content below; any
        // other value, or none, gets native content.
        var target = new Target
        {
            Kind = a["kind"]?.GetValue<string>() ?? "native",
        };
        // WS_EX_NOACTIVATE together with SW_SHOWNOACTIVATE keeps the target from taking focus, and
        // WS_EX_TOPMOST keeps it above other windows.
        target.Hwnd = PInvoke.CreateWindowEx(WINDOW_EX_STYLE.WS_EX_NOACTIVATE | WINDOW_EX_STYLE.WS_EX_TOPMOST, ClassName,
            $"Clap viewport target ({target.Kind})", WINDOW_STYLE.WS_OVERLAPPEDWINDOW | WINDOW_STYLE.WS_CLIPCHILDREN,
            a["x"]!.GetValue<int>(), a["y"]!.GetValue<int>(),
            a["w"]!.GetValue<int>(), a["h"]!.GetValue<int>(), HWND.Null, null, null, null);
        if (target.Hwnd.IsNull) throw new InvalidOperationException("the target window wasn't made");
        // Registered before ShowWindow and UpdateWindow because those deliver size and paint
        // messages to WndProc, which finds the target through this map.
        Targets[(nint)target.Hwnd] = target;
        _ = PInvoke.ShowWindow(target.Hwnd, SHOW_WINDOW_CMD.SW_SHOWNOACTIVATE);
        // Forces the toolbar and white background to paint before any content has been made.
        _ = PInvoke.UpdateWindow(target.Hwnd);

        // The web task is not awaited: its readiness or error appears later in the target's state.
        if (a["kind"]?.GetValue<string>() == "web") _ = StartWebAsync(target);
        else StartNative(target, a["content"]?.GetValue<string>() ?? "bands",
            a["sidebar"]?.GetValue<bool>() == true);
        return (nint)target.Hwnd;
    }

    /// <summary>
    /// Client-area size in physical pixels.
    /// </summary>
    static (int Width, int Height) ClientSize(Target t)
    {
        _ = PInvoke.GetClientRect(t.Hwnd, out var r);
        return (r.right - r.left, r.bottom - r.top);
    }

    // Screen coordinates: tests compare against window-list frames, which
    // are screen rects — and a point is found at a coordinate in the
    // window's own frame.
    static CGPoint ClientOrigin(Target t)
    {
        System.Drawing.Point p = new(0, 0);
        _ = PInvoke.ClientToScreen(t.Hwnd, ref p);
        return new CGPoint(p.X, p.Y);
    }

    /// <summary>
    /// Builds a page of 120 rows of 40 px (4800 px in all) between a sticky header and footer, so
    /// it always scrolls; the 16 px black square at the header's top-left mirrors the marker on the
    /// native bands.
    /// </summary>
    static string Page()
    {
        var rows = string.Concat(Enumerable.Range(1, 120)
            .Select(i => $"<div class=\"row\">Row {i}</div>"));
        return "<!doctype html><html><head><meta charset=\"utf-8\"><style>html{color-scheme:light;" +
            "background:#fff;color:#000}html,body{margin:0;font:20px 'Segoe UI'}" +
            "header{position:sticky;top:0;height:48px;background:#d02878;color:#fff;" +
            "display:flex;align-items:center;padding-left:40px}header i{position:absolute;" +
            "left:0;top:0;width:16px;height:16px;background:#000}.row{height:40px;" +
            "display:flex;align-items:center;padding-left:24px}.row:nth-child(odd){" +
            "background:#e8ecf8}footer{position:sticky;bottom:0;height:40px;background:#333;" +
            "color:#fff;display:flex;align-items:center;padding-left:24px}</style></head>" +
            "<body><header><i></i>Viewport target</header><main>" + rows +
            "</main><footer>Footer</footer></body></html>";
    }

    /// <summary>
    /// Real WebView2 content below the painted toolbar strip.
    /// </summary>
    static async Task StartWebAsync(Target t)
    {
        try
        {
            // To the app's user-data root — a host that writes beside its
            // own binary breaks installed use.
            var folder = AppPaths.Ensure(Path.Combine(AppPaths.Local, "ViewportTargetWebView2"));
            // An empty browser folder selects the installed WebView2 runtime, and the user-data
            // folder comes from the app's local data root.
            var environment = await CoreWebView2Environment.CreateWithOptionsAsync(
                "", folder, new CoreWebView2EnvironmentOptions());
            var controller = await environment.CreateCoreWebView2ControllerAsync(
                CoreWebView2ControllerWindowReference.CreateFromWindowHandle((ulong)(nint)t.Hwnd));
            // The window may have been closed while the environment and controller were being
            // made; then the controller is closed and nothing is stored on the target.
            if (!Targets.ContainsKey((nint)t.Hwnd)) { controller.Close(); return; }
            t.Web = controller;
            // Bounds are set below the toolbar before the view becomes visible.
            Layout(t);
            controller.IsVisible = true;
            // Ready only once the page has finished navigating, so a test
            // that follows the open sees the content.
            var loaded = new TaskCompletionSource();
            // The handler is attached before navigating so a fast completion isn't missed;
            // TrySetResult tolerates a second completion.
            controller.CoreWebView2.NavigationCompleted +=
                (_, _) => loaded.TrySetResult();
            controller.CoreWebView2.NavigateToString(Page());
            // After 15 seconds WaitAsync throws TimeoutException, which the catch below turns into
            // Error with Ready left false.
            await loaded.Task.WaitAsync(TimeSpan.FromSeconds(15));
            t.Ready = true;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            t.Error = e.Message;
            // An exception never out of an unobserved fire-and-forget
            // task; every awaiting test still sees Error.
            Log.Error("test", "viewport target: no WebView2", e);
        }
    }

    /// <summary>
    /// Builds the WinUI tree (toolbar row over a content area, optionally with a sidebar) inside
    /// the target window; failures end up in Error rather than leaving the method.
    /// </summary>
    static void StartNative(Target t, string content, bool sidebar)
    {
        try
        {
            var source = new DesktopWindowXamlSource();
            source.Initialize(Win32Interop.GetWindowIdFromWindow((nint)t.Hwnd));
            FrameworkElement main = content switch
            {
                "list" => List(), "text" => Text(), _ => Bands(),
            };
            // One name for whatever scrolls, across every mode: the finder's
            // required scroll.container peer (build/testing §13.1).
            AutomationProperties.SetAutomationId(main, "viewport.content");
            // A fixed light theme keeps the colours the same whatever the system theme.
            var root = new Grid { Background = new SolidColorBrush(Colors.White),
                RequestedTheme = ElementTheme.Light };
            // The first row has the same height as the painted strip, so native and web targets
            // share one toolbar height.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(ToolbarPoints) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // A back/forward/share toolbar over the content — chrome that
            // the viewport safety window must exclude (product §8 item 6).
            var toolbar = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Background = Toolbar, Padding = new Thickness(10), Spacing = 8 };
            foreach (var label in new[] { "Back", "Forward", "Share" })
                toolbar.Children.Add(new Button { Content = label });
            root.Children.Add(toolbar);
            var area = new Grid();
            Microsoft.UI.Xaml.Controls.Grid.SetRow(area, 1);
            root.Children.Add(area);
            if (sidebar)
            {
                // A native source list beside the content — what a visible
                // library browser looks like. Distinct chrome that the
                // viewport finder must keep out of the edges (§13.1).
                area.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
                area.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var list = new StackPanel { Background = new SolidColorBrush(
                    ColorHelper.FromArgb(255, 240, 240, 244)),
                    Padding = new Thickness(8), Spacing = 4 };
                foreach (var item in new[] { "Library", "Recents", "Favourites", "Shared", "Trash" })
                    list.Children.Add(new Button { Content = item,
                        HorizontalAlignment = HorizontalAlignment.Stretch });
                area.Children.Add(list);
                // Only with a sidebar does the area get columns; without one, main fills the whole
                // area.
                Microsoft.UI.Xaml.Controls.Grid.SetColumn(main, 1);
            }
            area.Children.Add(main);
            source.Content = root;
            t.Xaml = source;
            t.Root = root;
            t.Content = main;
            // The XAML island is sized to the full client area, so its toolbar covers the painted
            // strip.
            Layout(t);
            source.SiteBridge.Show();
            // Ready is recomputed on every layout pass and is true only while the content has a
            // positive height.
            main.LayoutUpdated += (_, _) => t.Ready = main.ActualHeight > 0;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            t.Error = e.Message;
            Log.Error("test", "viewport target: no WinUI content", e);
        }
    }

    /// <summary>
    /// Forty 60-pixel bands (2400 pixels) cycle through the five colours, so band 5 repeats band
    /// 0's colour.
    /// </summary>
    static ScrollViewer Bands()
    {
        var strip = new StackPanel();
        for (var i = 0; i < 40; i++)
        {
            var (r, g, b) = BandColours[i % BandColours.Length];
            var band = new Grid { Height = 60,
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, r, g, b)) };
            if (i == 0)   // one dark marker, the first header's top-left
                band.Children.Add(new Border { Width = 16, Height = 16,
                    Background = new SolidColorBrush(Colors.Black),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top });
            band.Children.Add(new TextBlock { Text = $"Band {i}",
                Margin = new Thickness(24, 16, 0, 0),
                Foreground = new SolidColorBrush(Colors.White) });
            strip.Children.Add(band);
        }
        return new ScrollViewer { Content = strip, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    static ListView List()
    {
        var list = new ListView();
        for (var i = 1; i <= 100; i++) list.Items.Add($"Row {i}");
        return list;
    }

    static TextBox Text()
    {
        var box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            Text = string.Join("\r", Enumerable.Range(1, 100)
                .Select(i => $"Line {i} of the text view")),
        };
        // Sets the attached property on the text box, where it controls its internal scroll bar.
        ScrollViewer.SetVerticalScrollBarVisibility(box,
            ScrollBarVisibility.Auto);
        return box;
    }

    /// <summary>
    /// The XAML island always spans the whole client area, while WebView2 starts ToolbarPixels
    /// down; Math.Max stops a negative height when the window is shorter than the toolbar.
    /// </summary>
    static void Layout(Target t)
    {
        var (w, h) = ClientSize(t);
        t.Xaml?.SiteBridge.MoveAndResize(new RectInt32(0, 0, w, h));
        if (t.Web is { } web)
            web.Bounds = new Windows.Foundation.Rect(0, t.ToolbarPixels, w, Math.Max(0, h - t.ToolbarPixels));
    }

    /// <summary>
    /// Returns the content rectangle in screen pixels. For web it is the client area minus the
    /// toolbar, e.g. origin (100, 200) at scale 1.5 gives (100, 284, w, h − 84). For native content
    /// the offset from the root is in device-independent units and is multiplied by
    /// RasterizationScale: at 1.5 a sidebar offset of (170, 56) becomes (255, 84). Native content
    /// that has not been laid out yet gives null.
    /// </summary>
    static CGRect? Viewport(Target t)
    {
        var origin = ClientOrigin(t);
        var (width, height) = ClientSize(t);
        if (t.Web is not null)
            return new CGRect(origin.X, origin.Y + t.ToolbarPixels, width, height - t.ToolbarPixels);
        if (t.Content is not { } content || t.Root is not { } root || content.ActualWidth <= 0
            || content.XamlRoot is not { } xamlRoot) return null;
        var offset = content.TransformToVisual(root).TransformPoint(new global::Windows.Foundation.Point(0, 0));
        var scale = xamlRoot.RasterizationScale;
        return new CGRect(
            origin.X + CGMath.Rounded(offset.X * scale),
            origin.Y + CGMath.Rounded(offset.Y * scale),
            CGMath.Rounded(content.ActualWidth * scale),
            CGMath.Rounded(content.ActualHeight * scale));
    }

    /// <summary>
    /// The window frame comes from WindowList, while viewport is null when Viewport cannot measure
    /// yet.
    /// </summary>
    static JsonObject State(Target t) => new()
    {
        ["hwnd"] = (long)(nint)t.Hwnd, ["kind"] = t.Kind, ["ready"] = t.Ready, ["error"] = t.Error,
        ["scale"] = t.Scale, ["frame"] = Rect(WindowList.Frame(t.Hwnd)),
        ["viewport"] = Viewport(t) is { } rect ? Rect(rect) : null, ["toolbar"] = t.ToolbarPixels,
    };

    /// <summary>
    /// Removing the entry first means the WM_DESTROY sent by DestroyWindow finds no target and does
    /// not call Close again; only COM and disposal errors are swallowed, and the window is
    /// destroyed after them.
    /// </summary>
    static void Close(Target t)
    {
        Targets.Remove((nint)t.Hwnd);
        try { t.Web?.Close(); t.Xaml?.Dispose(); }
        catch (Exception e) when (e is COMException or ObjectDisposedException)
        {
            Log.Warn("test", "viewport target: " + e.Message);
        }
        _ = PInvoke.DestroyWindow(t.Hwnd);
    }

    /// <summary>
    /// Windows not in Targets (before registration or after Close) get default handling for
    /// everything except background erasing.
    /// </summary>
    static LRESULT WndProc(HWND hwnd, uint msg, WPARAM wParam, LPARAM lParam)
    {
        Targets.TryGetValue((nint)hwnd, out var t);
        switch (msg)
        {
            case PInvoke.WM_PAINT when t is not null: Paint(t); return default;
            case PInvoke.WM_SIZE when t is not null: Layout(t); break;
            // Returning nonzero without drawing leaves the whole client area to Paint, which fills
            // all of it.
            case PInvoke.WM_ERASEBKGND: return new LRESULT(3);
            // Runs when the window is closed other than through Close, so its entry, WebView2
            // controller and XAML island are released.
            case PInvoke.WM_DESTROY when t is not null: Close(t); return default;
        }
        return PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    // A gray toolbar strip over a white client area makes the combined
    // captures verifiable as toolbar + content with no gap (§13.1).
    static void Paint(Target t)
    {
        // Fills the top ToolbarPixels with gray 225 and the rest of the client area with white.
        var dc = PInvoke.BeginPaint(t.Hwnd, out var ps);
        var (width, height) = ClientSize(t);
        Fill(dc, new RECT(0, 0, width, t.ToolbarPixels), 225, 225, 225);
        Fill(dc, new RECT(0, t.ToolbarPixels, width, height), 255, 255, 255);
        _ = PInvoke.EndPaint(t.Hwnd, in ps);
    }

    static unsafe void Fill(HDC dc, RECT r, byte red, byte green, byte blue)
    {
        // COLORREF holds red in the low byte, so (225, 225, 225) packs to 0x00E1E1E1.
        var brush = PInvoke.CreateSolidBrush(new COLORREF((uint)(red | (green << 8) | (blue << 16))));
        _ = PInvoke.FillRect(dc, &r, brush);
        // Each brush is deleted right after use, so painting doesn't accumulate GDI objects.
        _ = PInvoke.DeleteObject(brush);
    }

    /// <summary>
    /// Mutable state for one window: Xaml, Root and Content are set only for native targets, and
    /// Web only for web targets.
    /// </summary>
    sealed class Target
    {
        public HWND Hwnd;
        public string Kind = "";
        public bool Ready;
        public string? Error;
        public DesktopWindowXamlSource? Xaml;
        public FrameworkElement? Root, Content;
        public CoreWebView2Controller? Web;
        /// <summary>
        /// Read live from the window's DPI, so moving it to another monitor changes Scale and
        /// ToolbarPixels.
        /// </summary>
        public double Scale => PInvoke.GetDpiForWindow(Hwnd) / 96.0;
        public int ToolbarPixels => (int)CGMath.Rounded(ToolbarPoints * Scale);
    }
#pragma warning restore CA1416
}
