using System.Text.Json.Nodes;
using Clap.Core;
using Clap.Platform;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;

namespace Clap.App.SettingsUI;

/// <summary>
/// Clap's one Settings window: the panes down the side, and the chosen pane's form
/// (<see cref="SettingsTabs"/>, drawn by <see cref="FormView"/>) beside them. Every pane is built
/// anew from <see cref="SettingsLive.Context"/> each time it shows, so it always tells what is so now.
/// Also the home of the placement helpers every small window of the app shares.
/// </summary>
public sealed class SettingsWindow : Window
{
    /// <summary>The panes, in the sidebar's order: Core's own.</summary>
    static readonly SettingsPane[] Panes = Enum.GetValues<SettingsPane>();

    const double SidebarWidth = 190;
    const double Height = 640;

    static SettingsWindow? s_shared;

    /// <summary>The window, while it is open.</summary>
    public static SettingsWindow? Opened => s_shared;

    public nint Hwnd => WindowNative.GetWindowHandle(this);

    readonly AppWindow _appWindow;
    readonly ListView _sidebar = new() { SelectionMode = ListViewSelectionMode.Single, Width = SidebarWidth, Padding = new Thickness(8, 40, 8, 8) };
    readonly ScrollViewer _scroller = new()
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
    };
    readonly SettingsTabs _tabs;
    SettingsPane _pane = SettingsPane.General;
    bool _placed;

    /// <summary>Opens the window on <paramref name="pane"/>, or on the pane it was left at; an
    /// open window is brought forward.</summary>
    public static SettingsWindow Show(SettingsPane? pane = null)
    {
        var window = s_shared ??= new SettingsWindow();
        if (pane is { } p) window.Select(p); else window.Rebuild();
        window.Place();
        PresentWindow(window, window._appWindow);
        return window;
    }

    /// <summary>Builds the open window's pane again when it is one of <paramref name="panes"/>
    /// (any pane when none are named).</summary>
    public static void Refresh(params SettingsPane[] panes)
    {
        if (s_shared is not { } window) return;
        if (panes.Length == 0 || panes.Contains(window._pane)) window.Rebuild();
    }

    SettingsWindow()
    {
        Title = "Clap Settings";
        SystemBackdrop = new MicaBackdrop();
        ExtendsContentIntoTitleBar = true;
        _appWindow = AppWindow;
        _appWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Clap.ico"));
        StyleCaptionButtons(_appWindow.TitleBar);
        if (_appWindow.Presenter is OverlappedPresenter presenter) { presenter.IsMaximizable = false; presenter.IsMinimizable = true; }

        _tabs = new SettingsTabs(Services.Settings, Services.Shortcuts, Services.Gate, SettingsLive.Actions(this));

        foreach (var pane in Panes)
        {
            var item = new ListViewItem { Content = pane.Title(), Tag = pane, Padding = new Thickness(12, 0, 12, 0) };
            AutomationProperties.SetAutomationId(item, "settings.pane." + pane.RawValue());
            _sidebar.Items.Add(item);
        }
        _sidebar.SelectionChanged += (_, _) =>
        {
            if (_sidebar.SelectedItem is ListViewItem { Tag: SettingsPane p } && p != _pane) Select(p);
        };

        var dragStrip = new Border { Height = 32, VerticalAlignment = VerticalAlignment.Top, Background = new SolidColorBrush(Colors.Transparent) };
        var root = new Grid { RequestedTheme = ElementTheme.Dark };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(_sidebar);
        _scroller.Padding = new Thickness(0, 24, 0, 0);
        Grid.SetColumn(_scroller, 1);
        root.Children.Add(_scroller);
        Grid.SetColumnSpan(dragStrip, 2);
        root.Children.Add(dragStrip);
        SetTitleBar(dragStrip);
        AutomationProperties.SetAutomationId(root, "settings.root");
        Content = root;

        // Devices come and go while the window is behind others; each activation asks again.
        Activated += async (_, e) =>
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated) return;
            if (await CaptureDevices.RefreshAsync()) Rebuild();
        };
        Closed += (_, _) => { if (s_shared == this) s_shared = null; };
    }

    /// <summary>Shows a pane, marking it in the sidebar.</summary>
    void Select(SettingsPane pane)
    {
        _pane = Panes.Contains(pane) ? pane : SettingsPane.About;
        var index = Array.IndexOf(Panes, _pane);
        if (_sidebar.SelectedIndex != index) _sidebar.SelectedIndex = index;
        Rebuild();
        _scroller.ChangeView(null, 0, null, disableAnimation: true);
    }

    /// <summary>The pane's form built from what holds now, keeping the scroll where it was.</summary>
    void Rebuild()
    {
        var index = Array.IndexOf(Panes, _pane);
        if (_sidebar.SelectedIndex != index) _sidebar.SelectedIndex = index;
        var offset = _scroller.VerticalOffset;
        var form = _tabs.Form(_pane, SettingsLive.Context(), () => DispatcherQueue.TryEnqueue(Rebuild));
        _scroller.Content = FormView.Build(form, change => change(), SettingsForm.Width);
        _scroller.UpdateLayout();
        _scroller.ChangeView(null, offset, null, disableAnimation: true);
    }

    /// <summary>A setting changed somewhere else (a link, the menu, another window): the pane
    /// shows it.</summary>
    public void SettingChangedElsewhere() => DispatcherQueue.TryEnqueue(Rebuild);

    public void ScrollTo(double offset) => _scroller.ChangeView(null, offset, null, disableAnimation: true);

    /// <summary>Sized to the sidebar and the form, centred on the screen under the pointer on
    /// its first showing.</summary>
    void Place()
    {
        if (_placed && !OffScreen) return;
        var scale = Monitors.UnderPointer().Scale;
        int width = (int)Math.Ceiling((SidebarWidth + SettingsForm.Width + 16) * scale);
        int height = (int)Math.Ceiling(Height * scale);
        if (OffScreen) { PlaceClient(_appWindow, -12000, 300, width, height); return; }
        var screen = PlacementArea(true);
        height = Math.Min(height, screen.Height);
        PlaceClient(_appWindow, screen.X + (screen.Width - width) / 2, screen.Y + Math.Max(0, (screen.Height - height) / 3), width, height);
        _placed = true;
    }

    /// <summary>A live description of the window, for the in-process test harness.</summary>
    public JsonObject State()
    {
        var position = _appWindow.Position;
        var size = _appWindow.ClientSize;
        return new JsonObject
        {
            ["open"] = _appWindow.IsVisible,
            ["hwnd"] = Hwnd.ToString(),
            ["pane"] = _pane.RawValue(),
            ["x"] = position.X,
            ["y"] = position.Y,
            ["width"] = size.Width,
            ["height"] = size.Height,
            ["scroll"] = _scroller.VerticalOffset,
            ["scrollable"] = _scroller.ScrollableHeight,
        };
    }

    // ───────────── what every small window of the app places itself with ─────────────

    /// <summary>Under test control windows open far off to the left, where they neither take
    /// the screen nor the focus, but are still laid out, sized and reported.</summary>
    public static bool OffScreen => TestControl.Enabled;

    /// <summary>The screen under the pointer: its work area (<paramref name="workArea"/>), or the
    /// whole of it.</summary>
    public static RectInt32 PlacementArea(bool workArea)
    {
        var monitor = Monitors.UnderPointer();
        var r = workArea ? monitor.WorkArea : monitor.Bounds;
        return new RectInt32((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
    }

    /// <summary>The window with a client area of the given size, its frame's corner at x, y.</summary>
    public static void PlaceClient(AppWindow window, int x, int y, int width, int height)
    {
        window.ResizeClient(new SizeInt32(width, height));
        window.Move(new PointInt32(x, y));
    }

    /// <summary>The window with a client area of the given size whose own corner is at x, y: the
    /// frame's borders (equal at the sides and the bottom, the caption on top) go outside it.</summary>
    public static void PlaceClientAt(AppWindow window, int x, int y, int width, int height)
    {
        window.ResizeClient(new SizeInt32(width, height));
        var border = (window.Size.Width - window.ClientSize.Width) / 2;
        var top = window.Size.Height - window.ClientSize.Height - border;
        window.Move(new PointInt32(x - border, y - top));
    }

    /// <summary>Shows a window: in front and active, or off screen without taking the focus.</summary>
    public static void PresentWindow(Window window, AppWindow appWindow)
    {
        if (OffScreen)
        {
            appWindow.Move(new PointInt32(-12000, 300));
            appWindow.Show(false);
            return;
        }
        appWindow.Show(true);
        window.Activate();
        appWindow.MoveInZOrderAtTop();
    }

    /// <summary>Caption buttons for a dark window: light glyphs on a quiet hover.</summary>
    public static void StyleCaptionButtons(AppWindowTitleBar titleBar)
    {
        titleBar.ButtonBackgroundColor = Colors.Transparent;
        titleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
        titleBar.ButtonForegroundColor = Colors.White;
        titleBar.ButtonInactiveForegroundColor = Color.FromArgb(128, 255, 255, 255);
        titleBar.ButtonHoverBackgroundColor = Color.FromArgb(26, 255, 255, 255);
        titleBar.ButtonHoverForegroundColor = Colors.White;
        titleBar.ButtonPressedBackgroundColor = Color.FromArgb(51, 255, 255, 255);
        titleBar.ButtonPressedForegroundColor = Colors.White;
    }
}
