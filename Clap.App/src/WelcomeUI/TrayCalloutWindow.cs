/*
 * Shows one always-on-top window without a title bar near the taskbar's notification area, with a
 * downward arrow that points at the app's tray icon when it is pinned, or else at the overflow
 * chevron. Show creates or reuses the shared instance. A one-second timer, the root's Loaded
 * event, onboarding changes and own-UI hide notifications all lead into Refresh. Refresh finds an
 * anchor through Win32 taskbar windows, rebuilds the content only when forced or when the pin,
 * promote or anchor state changes, and then calls Place. Place sizes the window and asks
 * TrayCallout.Place for the frame and the arrow offset. State reports the resulting geometry and
 * texts as JSON.
 */
using Clap.Core;
using Clap.Platform;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using Thickness = Microsoft.UI.Xaml.Thickness;
using RECT = Windows.Win32.Foundation.RECT;

using static Clap.App.Editor.MacControls;
using static Clap.App.SettingsUI.FormView;

namespace Clap.App.WelcomeUI;

/// A chromeless bubble next to the tray whose arrow points at the app's tray icon or the
/// overflow chevron.
public sealed class TrayCalloutWindow : Window
{
    /// <summary>
    /// Sizes are in DIPs; Place multiplies WidthDips by the monitor scale to get a pixel width, and
    /// the arrow offset is converted back to DIPs before it is applied.
    /// </summary>
    public const double WidthDips = 320, ArrowWidth = 18, ArrowHeight = 9;
    /// <summary>
    /// Multiplied by the monitor scale to give the chevron size passed to TrayCallout.Chevron, e.g.
    /// 48 pixels at scale 1.5.
    /// </summary>
    private const double ChevronDips = 32;

    /// <summary>
    /// At most one callout is tracked; the Closed handler clears this field, so Show after a close
    /// builds a fresh window.
    /// </summary>
    static TrayCalloutWindow? s_shared;
    public static TrayCalloutWindow? Opened => s_shared;

    public static TrayCalloutWindow Show()
    {
        s_shared ??= new TrayCalloutWindow();
        // A forced refresh rebuilds the content even when the shown state has not changed.
        s_shared.Refresh(force: true);
        return s_shared;
    }

    public static void Dismiss() => s_shared?.Close();

    readonly AppWindow _appWindow;
    readonly Grid _root = new();
    readonly StackPanel _body = new() { Spacing = 8, Padding = new Thickness(16, 12, 12, 0) };
    readonly Polygon _arrow = new() { Width = ArrowWidth, Height = ArrowHeight, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Polling lets the bubble follow the taskbar or icon when they move, because Place runs on
    /// every tick.
    /// </summary>
    readonly DispatcherTimer _follow = new() { Interval = TimeSpan.FromSeconds(1) };
    (bool? pinned, bool promotable, bool anchorless)? _shown;
    TrayCalloutWindow()
    {
        Title = "Clap";
        SystemBackdrop = new DesktopAcrylicBackdrop();
        _appWindow = AppWindow;
        _appWindow.IsShownInSwitchers = false;
        _appWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Clap.ico"));
        if (_appWindow.Presenter is OverlappedPresenter p)
        {
            // Keeps the border but drops the title bar.
            p.SetBorderAndTitleBar(true, false);
            p.IsResizable = false; p.IsMaximizable = false; p.IsMinimizable = false;
            p.IsAlwaysOnTop = true;
        }

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.Children.Add(_body);
        // The top edge spans the full width and the apex sits at the bottom centre, so the arrow
        // in the second row points down and away from the body.
        _arrow.Points = [new(0, 0), new(ArrowWidth, 0), new(ArrowWidth / 2, ArrowHeight)];
        _arrow.Fill = Res("AccentFillColorDefaultBrush");
        // Only the left margin changes later; Place recomputes it on each run to slide the arrow
        // under the target.
        _arrow.Margin = new Thickness(0, top: 6, 0, bottom: 4);
        Grid.SetRow(_arrow, 1);
        _root.Children.Add(_arrow);
        AutomationProperties.SetAutomationId(_root, "callout.root");
        Content = _root;

        _follow.Tick += (_, _) => Refresh(force: false);
        _root.Loaded += (_, _) => Refresh(force: false);
        Onboarding.Changed += OnChanged;
        Services.OwnUI.Observe(OnOwnUI);
        Closed += (_, _) =>
        {
            _follow.Stop();
            Onboarding.Changed -= OnChanged;
            // A replaced window must not clear the field that now refers to its successor.
            if (s_shared == this) s_shared = null;
            Log.Info("welcome", "callout closed");
        };
        _follow.Start();
    }

    void OnChanged() => Refresh(force: true);
    bool _hiddenForCapture;

    void OnOwnUI(bool hidden)
    {
        // The own-UI callback has no matching unsubscribe, so a closed or replaced window ignores
        // it here.
        if (s_shared != this) return;
        _hiddenForCapture = hidden;
        // While hidden, Refresh returns early so the timer cannot show the window again; on
        // unhide, a forced refresh rebuilds it and places it.
        if (hidden) _appWindow.Hide(); else Refresh(force: true);
    }

    void Refresh(bool force)
    {
        if (_hiddenForCapture) return;
        // Only true counts as pinned; false and null both give the "under ^" wording and the
        // chevron anchor.
        bool? pinned = Clap.App.SettingsUI.TrayPin.IsPinned();
        var anchor = Anchor(pinned == true);
        var state = (pinned, Clap.App.SettingsUI.TrayPin.CanPromote, anchor is null);
        // The tuples compare by value, so any change among the three parts triggers a rebuild;
        // otherwise only Place runs.
        if (force || _shown is not { } shown2 || shown2 != state)
        {
            _shown = state;
            Build(visible: pinned == true, promotable: state.Item2);
        }
        Place(anchor);
    }

    /// <summary>
    /// Rebuilds the content from scratch: a header with a wrapping title and a close button, the
    /// explanatory text, and sometimes an action button.
    /// </summary>
    void Build(bool visible, bool promotable)
    {
        _body.Children.Clear();
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new TextBlock
        {
            Text = visible ? "Clap lives here" : "Clap lives under ^",
            FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap
        };
        AutomationProperties.SetAutomationId(title, "callout.title");
        header.Children.Add(title);
        var close = new Button
        {
            Content = new FontIcon { Glyph = "\uE711", FontSize = 10 },
            Width = 28, Height = 28, Padding = new Thickness(0),
            Background = new SolidColorBrush(Colors.Transparent), BorderThickness = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetName(close, "Close");
        AutomationProperties.SetAutomationId(close, "callout.close");
        close.Click += (_, _) => Close();
        Grid.SetColumn(close, 1);
        header.Children.Add(close);
        _body.Children.Add(header);

        var body = new TextBlock
        {
            Text = Words(visible, promotable), FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Foreground = Res("TextFillColorSecondaryBrush"),
            Margin = new Thickness(0, top: -4, 8, 0)
        };
        AutomationProperties.SetAutomationId(body, "callout.text");
        _body.Children.Add(body);
        // The button appears only when the icon is not pinned and can be promoted, which matches
        // the Words variant ending in a colon.
        if (!visible && promotable)
        {
            var keep = AccentButton(new Button { Content = "Keep Clap’s Icon Visible", Margin = new Thickness(0, 4, 0, 0) });
            AutomationProperties.SetAutomationId(keep, "callout.keepVisible");
            keep.Click += (_, _) => Onboarding.KeepTrayVisible();
            _body.Children.Add(keep);
        }
    }

    /// <summary>
    /// Gives three variants: visible yields the click hint; hidden and promotable leads into the
    /// button; hidden and not promotable tells the user to drag the icon.
    /// </summary>
    public static string Words(bool visible, bool promotable) => visible
        ? "Click its icon for screenshots, recordings and Settings."
        : promotable
            ? "Windows keeps new icons there. Click ^ to find Clap’s, or keep it next to the clock:"
            : "Windows keeps new icons there. Click ^ to find Clap’s, and drag it onto the taskbar to keep it in sight.";

    /// <summary>
    /// Records which kind of target the last Anchor call chose, for State; it stays empty until
    /// then.
    /// </summary>
    string _target = "";

    (CGRect Anchor, CGRect Frame, CGRect Monitor, TrayCallout.Edge Edge, double Scale)? Anchor(bool pinned)
    {
        HWND tray = PInvoke.FindWindowEx(HWND.Null, HWND.Null, "Shell_TrayWnd", null);
        RECT rc;
        // With no taskbar window or rectangle, this returns null and Place hides the bubble.
        if (tray.IsNull || !PInvoke.GetWindowRect(tray, out rc)) return null;
        var trayBounds = new CGRect(rc.left, rc.top, rc.right - rc.left, rc.bottom - rc.top);
        MonitorInfo mon = Monitors.At((int)trayBounds.MidX, (int)trayBounds.MidY);
        // The monitor under the taskbar's centre decides which edge the taskbar sits on, and so
        // which way the bubble and arrow orient.
        var edge = TrayCallout.EdgeOf(trayBounds, mon.Bounds);

        // Keep the tray inside its monitor along the edge it sits on.
        trayBounds.Origin = edge switch
        {
            TrayCallout.Edge.Bottom => new CGPoint(trayBounds.X, Math.Min(trayBounds.Y, mon.Bounds.MaxY - trayBounds.Height)),
            TrayCallout.Edge.Top => new CGPoint(trayBounds.X, Math.Max(trayBounds.Y, mon.Bounds.Y)),
            TrayCallout.Edge.Right => new CGPoint(Math.Min(trayBounds.X, mon.Bounds.MaxX - trayBounds.Width), trayBounds.Y),
            _ => new CGPoint(Math.Max(trayBounds.X, mon.Bounds.X), trayBounds.Y)
        };
        // Converts the fixed DIP sizes below into pixels on this monitor.
        double scale = mon.Scale;

        // When pinned, point at the tray icon itself if it lies inside the tray.
        if (pinned && AppController.Shared.TrayIconBounds() is { } iconBounds
            && trayBounds.Contains(new CGPoint(iconBounds.MidX, iconBounds.MidY)))
        {
            _target = "icon";
            return (iconBounds, trayBounds, mon.Bounds, edge, scale);
        }

        // Otherwise point at the chevron, next to the notification area; without its window,
        // estimate the area at the far end of the tray.
        HWND clock = PInvoke.FindWindowEx(tray, HWND.Null, "TrayNotifyWnd", null);
        RECT clockRect;
        // Falls back to a 260-DIP strip at the far end of the tray; for a bottom taskbar at scale
        // 1.5 this is the rightmost 390 pixels.
        CGRect measured = !clock.IsNull && PInvoke.GetWindowRect(clock, out clockRect)
            ? new CGRect(clockRect.left, clockRect.top, clockRect.right - clockRect.left, clockRect.bottom - clockRect.top)
            : edge is TrayCallout.Edge.Bottom or TrayCallout.Edge.Top
                ? new CGRect(trayBounds.MaxX - 260 * scale, trayBounds.Y, 260 * scale, trayBounds.Height)
                : new CGRect(trayBounds.X, trayBounds.MaxY - 260 * scale, trayBounds.Width, 260 * scale);
        // Align the area with the tray across the taskbar.
        if (edge is TrayCallout.Edge.Bottom or TrayCallout.Edge.Top)
            measured = new CGRect(measured.X, trayBounds.Y, measured.Width, measured.Height);
        else
            measured = new CGRect(trayBounds.X, measured.Y, measured.Width, measured.Height);
        _target = "chevron";
        // The anchor is a chevron-sized rectangle that TrayCallout derives from the notification
        // area.
        return (TrayCallout.Chevron(measured, ChevronDips * scale, edge), trayBounds, mon.Bounds, edge, scale);
    }

    TrayCallout.Placement? _placement;
    /// <summary>
    /// Set only on the on-screen path, so State keeps the previous target while the window is
    /// parked off screen.
    /// </summary>
    CGRect? _lastTarget;
    void Place((CGRect Anchor, CGRect Frame, CGRect Monitor, TrayCallout.Edge Edge, double Scale)? anchor)
    {
        // A missing anchor hides the window but keeps the built content for the next refresh.
        if (anchor is not { } value) { _appWindow.Hide(); return; }
        var (a, tray, work, edge, scale) = value;
        double width = Math.Ceiling(WidthDips * scale);
        _root.UpdateLayout();
        _root.Measure(new Size(WidthDips, double.PositiveInfinity));
        // Height comes from laying out the root at the fixed DIP width with unbounded height; a
        // desired 140 DIPs at scale 1.25 becomes 175 pixels.
        double height = Math.Ceiling(_root.DesiredSize.Height * scale);

        var place = TrayCallout.Place(a, tray, work, edge,
            new CGSize(width, height), margin: 8 * scale, gap: 12 * scale, arrowInset: 20 * scale);
        _placement = place;
        // ArrowAt is in pixels within the frame; for example, 300 at scale 1.5 gives 200 − 9 = 191
        // DIPs, so the arrow is centred there, and the offset never drops below 8.
        _arrow.Margin = new Thickness(Math.Max(8, place.ArrowAt / scale - ArrowWidth / 2), top: 6, 0, bottom: 4);
        CGRect f = place.Frame;
        if (Clap.App.SettingsUI.SettingsWindow.OffScreen)
        {
            // Same off-screen placement as the Settings window.
            Clap.App.SettingsUI.SettingsWindow.PlaceClient(_appWindow, -12000, 300, (int)f.Width, (int)f.Height);
            _appWindow.Show(false);
            return;
        }
        Clap.App.SettingsUI.SettingsWindow.PlaceClientAt(_appWindow, (int)f.X, (int)f.Y, (int)f.Width, (int)f.Height);
        // Show(false) shows the window without activating it, so focus stays where it was.
        if (!_appWindow.IsVisible) _appWindow.Show(false);
        _lastTarget = a;
    }

    /// Geometry of the open bubble: the placed frame, where the arrow landed, the target it
    /// points at, and the texts it shows.
    public static JsonObject State()
    {
        var w = s_shared;
        // Maps an element's bounds into root coordinates; it is called only after the null check
        // below.
        Rect In(FrameworkElement e) => e.TransformToVisual(w!._root).TransformBounds(new Rect(0, 0, e.ActualWidth, e.ActualHeight));
        if (w is null) return new JsonObject { ["open"] = false };
        PointInt32 p = w._appWindow.Position;
        SizeInt32 s = w._appWindow.ClientSize;
        // Falls back to a zero size when the root has no XamlRoot yet.
        Size room = w._root.XamlRoot?.Size ?? default;
        Rect arrow = In(w._arrow);
        FrameworkElement? lastChild = w._body.Children.OfType<FrameworkElement>().LastOrDefault();
        Rect last = lastChild is null ? default : In(lastChild);
        return new JsonObject
        {
            ["open"] = true,
            ["visible"] = w._appWindow.IsVisible,
            ["x"] = p.X, ["y"] = p.Y, ["width"] = s.Width, ["height"] = s.Height,
            ["scale"] = w._root.XamlRoot?.RasterizationScale,
            ["roomHeight"] = room.Height, ["contentHeight"] = w._root.ActualHeight,
            ["arrowBottomGap"] = room.Height - arrow.Bottom, ["arrowHeight"] = arrow.Height,
            ["lastBottom"] = last.Bottom, ["lastRightGap"] = room.Width - last.Right,
            ["target"] = w._target,
            ["targetRect"] = w._lastTarget is { } t ? new JsonArray(t.X, t.Y, t.Width, t.Height) : null,
            ["arrowAt"] = w._placement?.ArrowAt,
            ["texts"] = new JsonArray(w._body.Children.OfType<FrameworkElement>()
                .SelectMany(Texts).Select(t => (JsonNode)t).ToArray())
        };
    }

    /// <summary>
    /// Collects texts recursively, so the header Grid yields its title; the close button is skipped
    /// because its content is an icon, not a string.
    /// </summary>
    static IEnumerable<string> Texts(FrameworkElement e) => e switch
    {
        TextBlock t => [t.Text],
        Button { Content: string s } => [s],
        Panel p => p.Children.OfType<FrameworkElement>().SelectMany(Texts),
        _ => []
    };
}
