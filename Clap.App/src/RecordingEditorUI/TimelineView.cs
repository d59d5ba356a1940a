using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Clap.Core;
using Clap.Media;
using Clap.Platform;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics.DirectX;
using Windows.UI.ViewManagement;
using UiTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;

namespace Clap.App.RecordingEditorUI;

/// <summary>The recording editor's timeline.
///
/// The picture draws in one <see cref="CanvasControl"/> and the playhead in its own, so a
/// playhead step redraws only the playhead, and that into a buffer the size of the playhead
/// rather than this. The playhead's decorations hang past the playhead's edges, by a band
/// <see cref="PlayheadPad"/> wide, so the buffer is that much larger than the line, and the
/// control is offset by the same band to keep the line over the frame it names.</summary>
public sealed class TimelineView : UserControl
{
    /// <summary>How far the playhead's control reaches past its line on either side, in
    /// points, so what hangs off the line is drawn whole, with nothing clipped.</summary>
    const double PlayheadPad = 8;

    readonly RecordingEditorModel _model;
    readonly Grid _root = new() { Background = new SolidColorBrush(Colors.Transparent) };
    readonly CanvasControl _canvas = new() { ClearColor = Colors.Transparent };
    readonly CanvasControl _playhead = new() { ClearColor = Colors.Transparent, IsHitTestVisible = false };
    readonly Canvas _overlay = new() { IsHitTestVisible = false };
    readonly TranslateTransform _playheadAt = new();
    /// <summary>Where the playhead's line sits in its own control, and how tall it is.</summary>
    (double X, double Y, double Height) _playheadDrawn = (PlayheadPad, PlayheadPad, 0);
    TimelinePainter? _painter;
    CanvasDevice? _painterDevice;
    Filmstrip<CanvasBitmap> _filmstrip = new();
    readonly UiTimer _filmTimer;
    /// <summary>When the filmstrip last loaded. This is on <see cref="Stopwatch.GetTimestamp"/>,
    /// which only ever goes forward, so a zero is "never".</summary>
    long _lastLoad;
    CancellationTokenSource? _loadCts;
    UISettings? _uiSettings;
    Rgba _accent = AccentColour();
    bool _refitting;
    bool _frozen;
    /// <summary>Picture at a time, at a height in pixels. Null leaves the filmstrip blank.</summary>
    Func<double, int, CancellationToken, Task<BgraImage>>? _thumbnail;
    double _sourceAspect;
    /// <summary>The marks row's scroll knob, placed over the picture.</summary>
    readonly Border _knob = new()
    {
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(115, 255, 255, 255)),
        BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(64, 0, 0, 0)),
        BorderThickness = new Thickness(0.5),
        Opacity = 0,
        OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromSeconds(0.25) },
        IsHitTestVisible = false,
    };

    /// <param name="timeline">The model in points, built at a width nothing has shown yet;
    /// <see cref="SizeChanged"/> fits it when the control lays out, and the window can be
    /// resized before that.</param>
    public TimelineView(RecordingTimeline timeline, RecordingEditorModel model)
    {
        Timeline = timeline;
        _model = model;
        Height = 132;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        IsTabStop = false;
        RequestedTheme = ElementTheme.Dark;
        ManipulationMode = Microsoft.UI.Xaml.Input.ManipulationModes.Scale;
        AutomationProperties.SetAutomationId(this, "editor.timeline");
        AutomationProperties.SetName(this, "Timeline");
        _playhead.RenderTransform = _playheadAt;

        _overlay.Children.Add(_knob);
        // The playhead over the marks' knob, so the line reads on the strip above or below.
        _overlay.Children.Add(_playhead);
        _root.Children.Add(_canvas);
        _root.Children.Add(_overlay);
        Content = _root;

        _canvas.Draw += (sender, args) =>
        {
            Painter(sender).Draw(args.DrawingSession, Timeline, _model,
                new TimelinePainter.Look(_accent, Aspect, _filmstrip, _pressed, RasterScale));
            Timeline.Displayed();
            PlacePlayhead();
        };
        _playhead.Draw += (sender, args) =>
            Painter(sender).DrawPlayhead(args.DrawingSession, _playheadDrawn.X, _playheadDrawn.Y, _playheadDrawn.Height);
        _filmTimer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _filmTimer.Interval = TimeSpan.FromSeconds(0.12);
        _filmTimer.IsRepeating = false;
        _filmTimer.Tick += (_, _) => LoadFilmstrip();
        Timeline.OnScaleChange += FilmstripChanged;
        // A snap guide newly taken ticks, as the picture editor's measure does.
        Timeline.AlignmentFeedback = Clap.App.Feedback.Feedback.MeasureTick;
        Timeline.Later = (seconds, run) =>
        {
            var timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
            timer.Interval = TimeSpan.FromSeconds(seconds);
            timer.IsRepeating = false;
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                run();
                Sync();
            };
            timer.Start();
        };

        SizeChanged += (_, e) =>
        {
            Timeline.SetFrameSize(e.NewSize.Width, e.NewSize.Height);
            _canvas.Invalidate();
            Sync();
        };

        Loaded += (_, _) => OnLoaded();
        // A timeline can outlive the route it was on, and then <see cref="CompositionTarget"/>
        // keeps a handler of its, for a refit that never needed to happen.
        Unloaded += (_, _) => OnUnloaded();
        ContextRequested += OnContextRequested;
    }

    public RecordingTimeline Timeline { get; }

    /// <summary>Where the filmstrip's pictures come from. Setting it drops a load in flight
    /// and loads again; the model never waits on any of it.</summary>
    public Func<double, int, CancellationToken, Task<BgraImage>>? Thumbnail
    {
        get => _thumbnail;
        set
        {
            _thumbnail = value;
            _loadCts?.Cancel();
            _lastLoad = 0;
            FilmstripChanged();
        }
    }

    /// <summary>What the screen's frame is, width over height. The film row wants the shape of
    /// a frame. Zero means the document's shape.</summary>
    public double SourceAspect
    {
        get => _sourceAspect;
        set
        {
            if (value == _sourceAspect)
            {
                return;
            }
            _sourceAspect = value;
            FilmstripChanged();
        }
    }

    /// <summary>While frozen the timeline takes no pointer input; freezing ends a gesture in
    /// hand and clears the hover.</summary>
    public bool IsFrozen
    {
        get => _frozen;
        set
        {
            if (value == _frozen)
            {
                return;
            }
            _frozen = value;
            if (value && _pressed)
            {
                // The gesture ends at its last point, since no release of its own will arrive now,
                // before the captures go, so the capture-lost that follows doesn't end it twice.
                EndPress(_last, _lastMods);
                ReleasePointerCaptures();
            }
            if (value)
            {
                Timeline.MouseExited();
            }
            Sync();
        }
    }

    /// <summary>Raised when a pointer goes down on the timeline.</summary>
    public event Action? Pressed;

    public void Press() => Pressed?.Invoke();

    /// <summary>Redraws everything after the model changed from outside.</summary>
    public void Refresh()
    {
        _canvas.Invalidate();
        FilmstripChanged();
        Sync();
    }

    public void PlayheadMoved() => Sync();

    double Aspect => SourceAspect > 0
        ? SourceAspect
        : _model.Document.Size.Width / Math.Max(_model.Document.Size.Height, 1);

    double RasterScale => XamlRoot?.RasterizationScale is double scale && scale > 0 ? scale : 1;

    /// <summary>The painter for the canvas's device. A new device loses the old one's bitmaps,
    /// so the filmstrip starts over.</summary>
    TimelinePainter Painter(CanvasControl canvas)
    {
        var device = canvas.Device;
        if (_painter != null && _painterDevice == device)
        {
            return _painter;
        }
        // Only a replacement device, not the first one, drops the old bitmaps; the first painter
        // has nothing to throw away.
        if (_painterDevice != null)
        {
            _filmstrip = new Filmstrip<CanvasBitmap>();
            _loadCts?.Cancel();
            _canvas.Invalidate();
            _playhead.Invalidate();
        }
        // The old painter belongs to the old device and goes with it.
        _painter?.Dispose();
        _painter = new TimelinePainter(device);
        _painterDevice = device;
        // Queued rather than called, since this runs inside a draw, and the load it starts
        // invalidates the canvas.
        DispatcherQueue.TryEnqueue(FilmstripChanged);
        return _painter;
    }

    /// <summary>Brings the controls up to the model: the picture if it changed, the playhead,
    /// the knob and the cursor, and a per-frame loop while the model animates.</summary>
    void Sync()
    {
        if (Timeline.NeedsDisplay)
        {
            _canvas.Invalidate();
            Timeline.Displayed();
        }
        PlacePlayhead();
        PlaceKnob();
        ShowCursor();
        // The flag keeps one Rendering handler at most; a second subscription would step every
        // animation twice per frame.
        if (!_refitting && Timeline.IsAnimating)
        {
            _refitting = true;
            CompositionTarget.Rendering += OnRendering;
        }
    }

    void OnRendering(object? sender, object e)
    {
        // Each step runs on its own line so that none is skipped by a short-circuit of another's
        // result.
        bool refit = Timeline.RefitStep();
        bool reveal = Timeline.RevealStep();
        bool glide = Timeline.GlideStep();
        bool autoScroll = Timeline.AutoScrollStep();
        // The loop ends only once all four steps report nothing left to do; each step runs every
        // frame, whichever else still moves.
        if (!refit && !reveal && !glide && !autoScroll)
        {
            CompositionTarget.Rendering -= OnRendering;
            _refitting = false;
        }
        Sync();
    }

    void StopRefitLoop()
    {
        if (!_refitting)
        {
            return;
        }
        CompositionTarget.Rendering -= OnRendering;
        _refitting = false;
    }

    /// <summary>Moves the playhead's control to whole device pixels around the line, and
    /// redraws it only when the line moved within it.</summary>
    void PlacePlayhead()
    {
        var frame = Timeline.PlayheadFrame;
        // The negated test also hides the playhead when the height is NaN, not just zero or below.
        if (Timeline.PlayheadHidden || !(frame.Height > 0))
        {
            _playhead.Visibility = Visibility.Collapsed;
            return;
        }
        _playhead.Visibility = Visibility.Visible;
        double scale = RasterScale;
        // The model's y runs up from the bottom and the control's runs down, so the line's top is
        // the height less its upper edge.
        double top = Timeline.Height - frame.MaxY;
        // Floored to whole device pixels at the raster scale, so the line stays sharp; at scale
        // 1.5 a line at 100.4 points with the 8-point pad lands at 92 points, 138 pixels, and is
        // drawn 8.4 points into its control.
        double left = Math.Floor((frame.X - PlayheadPad) * scale) / scale;
        double y = Math.Floor((top - PlayheadPad) * scale) / scale;
        _playheadAt.X = left;
        _playheadAt.Y = y;
        // Rounded to a thousandth so float noise in the floor-and-subtract doesn't count as a
        // move; otherwise the equality below would fail on nearly every step and redraw the
        // playhead each time.
        var drawn = (Math.Round((frame.X - left) * 1000) / 1000, Math.Round((top - y) * 1000) / 1000, frame.Height);
        _playhead.Width = 31;
        // The pad above and below, plus two more points so the rounding down of the top never cuts
        // off the foot.
        _playhead.Height = frame.Height + 2 * PlayheadPad + 2;
        // An unchanged place in the control needs only the move of the transform, with no redraw.
        if (drawn == _playheadDrawn)
        {
            return;
        }
        _playheadDrawn = drawn;
        _playhead.Invalidate();
    }

    void PlaceKnob()
    {
        if (Timeline.MarksKnobRect is not { } knob)
        {
            _knob.Opacity = 0;
            return;
        }
        Canvas.SetLeft(_knob, knob.X);
        Canvas.SetTop(_knob, Timeline.Height - knob.MaxY);
        _knob.Width = knob.Width;
        _knob.Height = knob.Height;
        _knob.CornerRadius = new CornerRadius(knob.Width / 2);
        _knob.Opacity = Timeline.MarksKnobShown != false ? 1 : 0;
    }

    /// <summary>The system accent colour, or a fallback blue when the query throws.</summary>
    static Rgba AccentColour()
    {
        try
        {
            return Rgba.From(new UISettings().GetColorValue(UIColorType.Accent));
        }
        catch
        {
            return new Rgba(0, 0.478, 1, 1);
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new TimelineAutomationPeer(this);

    /// <summary>Points a wheel scrolls per notch, a notch being 120 of its delta.</summary>
    public const double WheelPointsPerNotch = 40;

    // Whether a gesture is in hand, and which pointer made it.
    bool _pressed;
    uint _pointerId;
    CGPoint _last;
    EditorModifiers _lastMods;
    TimelineCursor? _shownCursor;
    /// <summary>The system cursors, made once each.</summary>
    static readonly Dictionary<TimelineCursor, InputSystemCursor> s_cursors = new();
    /// <summary>The system shape for each of the timeline's cursors.</summary>
    static readonly Dictionary<TimelineCursor, InputSystemCursorShape> Shapes = new()
    {
        [TimelineCursor.Arrow] = InputSystemCursorShape.Arrow,
        [TimelineCursor.ResizeLeftRight] = InputSystemCursorShape.SizeWestEast,
        [TimelineCursor.OpenHand] = InputSystemCursorShape.Hand,
        [TimelineCursor.ResizeUpDown] = InputSystemCursorShape.SizeNorthSouth,
        [TimelineCursor.ClosedHand] = InputSystemCursorShape.SizeAll,
    };
    static Style? s_menuStyle;

    protected override void OnPointerPressed(PointerRoutedEventArgs e)
    {
        base.OnPointerPressed(e);
        Press();

        var point = e.GetCurrentPoint(this);
        // A second touch pointer while one is down abandons the first, at where it last was.
        if (_pressed && e.Pointer.PointerId != _pointerId && e.Pointer.PointerDeviceType == PointerDeviceType.Touch)
        {
            EndPress(_last, _lastMods);
            ReleasePointerCaptures();
            return;
        }
        // Only the left button starts a gesture; one already in hand keeps its own pointer.
        if (IsFrozen || _pressed || !point.Properties.IsLeftButtonPressed)
        {
            return;
        }
        e.Handled = true;
        _pressed = true;
        _pointerId = e.Pointer.PointerId;
        // Captured so the drag keeps coming here after the pointer leaves the control, and the
        // release arrives too.
        CapturePointer(e.Pointer);
        _last = ToTimeline(point.Position);
        _lastMods = Modifiers(e.KeyModifiers);
        Timeline.MouseDown(_last, _lastMods);
        Sync();
    }

    protected override void OnPointerMoved(PointerRoutedEventArgs e)
    {
        base.OnPointerMoved(e);
        if (IsFrozen)
        {
            return;
        }
        var point = ToTimeline(e.GetCurrentPoint(this).Position);
        if (_pressed)
        {
            // Moves of any other pointer during a gesture are dropped, so a second pointer cannot
            // steer the drag.
            if (e.Pointer.PointerId != _pointerId)
            {
                return;
            }
            _last = point;
            _lastMods = Modifiers(e.KeyModifiers);
            Timeline.MouseDragged(point, _lastMods);
        }
        else
        {
            Timeline.MouseMoved(point);
        }
        Sync();
    }

    protected override void OnPointerReleased(PointerRoutedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!_pressed || e.Pointer.PointerId != _pointerId)
        {
            return;
        }
        e.Handled = true;
        // The gesture ends before the capture is released, so the capture-lost event that follows
        // finds nothing pressed and does not end it twice.
        EndPress(ToTimeline(e.GetCurrentPoint(this).Position), Modifiers(e.KeyModifiers));
        ReleasePointerCapture(e.Pointer);
    }

    /// <summary>Someone else got the pointer mid-gesture; whatever it had begun is over, at
    /// where it last was. The model is left pressed otherwise, deaf until a stray press comes.</summary>
    protected override void OnPointerCaptureLost(PointerRoutedEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        if (_pressed && e.Pointer.PointerId == _pointerId)
        {
            EndPress(_last, _lastMods);
        }
    }

    protected override void OnPointerCanceled(PointerRoutedEventArgs e)
    {
        base.OnPointerCanceled(e);
        if (_pressed && e.Pointer.PointerId == _pointerId)
        {
            EndPress(_last, _lastMods);
        }
    }

    /// <summary>Leaving clears the hover, unless a gesture holds the pointer.</summary>
    protected override void OnPointerExited(PointerRoutedEventArgs e)
    {
        base.OnPointerExited(e);
        if (_pressed)
        {
            return;   // The capture holds the pointer until the gesture ends.
        }
        Timeline.MouseExited();
        Sync();
    }

    void EndPress(CGPoint p, EditorModifiers modifiers)
    {
        _pressed = false;
        Timeline.MouseUp(p, modifiers);
        Sync();
    }

    /// <summary>A wheel scrolls the timeline, horizontally or vertically as it turned.</summary>
    protected override void OnPointerWheelChanged(PointerRoutedEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (IsFrozen)
        {
            return;
        }
        e.Handled = true;
        var point = e.GetCurrentPoint(this);
        // The wheel's delta counts 120 to a notch, so one notch is 40 points and a half notch of
        // 60 is 20.
        double numberOfPoints = point.Properties.MouseWheelDelta / 120.0 * WheelPointsPerNotch;
        var p = ToTimeline(point.Position);
        var modifiers = Modifiers(e.KeyModifiers);
        if (point.Properties.IsHorizontalMouseWheel)
        {
            // A horizontal wheel's sign runs the opposite way to what the model wants, so it is
            // flipped; a vertical one passes as it came.
            Timeline.ScrollWheel(-numberOfPoints, 0, modifiers, p.X, p.Y);
        }
        else
        {
            Timeline.ScrollWheel(0, numberOfPoints, modifiers, p.X, p.Y);
        }

        // The content moved under the pointer, so the hover follows it.
        if (!_pressed)
        {
            Timeline.MouseMoved(p);
        }
        Sync();
    }

    /// <summary>A touchpad pinch arrives as a manipulation's scale, which zooms the timeline
    /// about the pointer.</summary>
    protected override void OnManipulationDelta(ManipulationDeltaRoutedEventArgs e)
    {
        base.OnManipulationDelta(e);
        e.Handled = true;
        float scale = e.Delta.Scale;
        // A zero or negative scale is noise, and one within a ten-thousandth of 1 is no pinch at
        // all.
        if (IsFrozen || scale <= 0 || Math.Abs(scale - 1) < 0.0001)
        {
            return;
        }
        // Passes the change from 1, so 1.05 becomes 0.05, about the pointer's x.
        Timeline.Magnify(scale - 1, e.Position.X);
        Sync();
    }

    void ShowCursor()
    {
        // A frozen timeline shows the arrow.
        var cursor = IsFrozen ? TimelineCursor.Arrow : Timeline.Cursor;
        if (_shownCursor == cursor)
        {
            return;
        }
        _shownCursor = cursor;

        if (!s_cursors.TryGetValue(cursor, out var shown))
        {
            // Each cursor shape is made once and shared between every timeline view.
            s_cursors[cursor] = shown = InputSystemCursor.Create(Shapes[cursor]);
        }
        ProtectedCursor = shown;
    }

    /// <summary>A right click outside a gesture opens the model's menu for that point.</summary>
    void OnContextRequested(UIElement sender, ContextRequestedEventArgs e)
    {
        // A menu opened in mid-gesture would take the pointer from it; one with no position has no
        // point to ask about.
        if (IsFrozen || _pressed || !e.TryGetPosition(this, out var at))
        {
            return;
        }
        var items = Timeline.Menu(ToTimeline(at));
        // Asking for the menu may change what the model shows.
        Sync();
        // An empty menu leaves the event unhandled, so no blank flyout shows.
        if (items == null || items.Count == 0)
        {
            return;
        }
        e.Handled = true;
        // This control follows the system theme, and a flyout raised from a root it sits
        // under would too, so the presenter takes the dark theme this one was told to.
        s_menuStyle ??= new Style(typeof(MenuFlyoutPresenter))
        {
            Setters = { new Setter(FrameworkElement.RequestedThemeProperty, ElementTheme.Dark) },
        };
        var flyout = new MenuFlyout { MenuFlyoutPresenterStyle = s_menuStyle };
        Fill(flyout.Items, items);
        flyout.Closed += (_, _) => Sync();
        flyout.ShowAt(this, new FlyoutShowOptions { Position = at });
    }

    /// <summary>Builds the flyout's entries from the model's menu items.</summary>
    void Fill(IList<MenuFlyoutItemBase> into, IReadOnlyList<EditorMenuItem> items)
    {
        foreach (var item in items)
        {
            if (item.IsSeparator)
            {
                into.Add(new MenuFlyoutSeparator());
                continue;
            }
            if (item.Submenu is { } submenu)
            {
                var sub = new MenuFlyoutSubItem { Text = item.Title, IsEnabled = item.IsEnabled };
                Fill(sub.Items, submenu);
                into.Add(sub);
                continue;
            }
            // Only a checked item becomes a toggle; an unchecked one is a plain entry with no
            // check box.
            MenuFlyoutItem entry = item.State == EditorMenuItem.Mark.On
                ? new ToggleMenuFlyoutItem { IsChecked = true }
                : new MenuFlyoutItem();
            entry.Text = item.Title;
            entry.IsEnabled = item.IsEnabled;
            if (item.State == EditorMenuItem.Mark.Mixed)
            {
                // A mixed item has no toggle state of its own, so it is told by the icon instead,
                // as the test description reads it.
                entry.Icon = new FontIcon { Glyph = "\uE738" };
            }
            // Kept in a local so the click handler holds the action, not the item.
            var run = item.Run;
            entry.Click += (_, _) =>
            {
                run?.Invoke();
                // The action may have changed the model, so everything is brought up again after
                // it.
                Refresh();
            };
            into.Add(entry);
        }
    }

    /// <summary>Draws the timeline offscreen as the control would, and returns how long that
    /// took in milliseconds.</summary>
    public double DrawOffscreenForTests()
    {
        var device = _painterDevice ?? CanvasDevice.GetSharedDevice();
        // The control's own painter only when its device exists; otherwise a painter on the shared
        // device, made once and kept.
        var painter = _painterDevice != null && _painter != null ? _painter : _testPainter ??= new TimelinePainter(device);
        var strip = _painterDevice != null ? _filmstrip : new Filmstrip<CanvasBitmap>();
        var sw = Stopwatch.StartNew();
        double scale = RasterScale;
        float width = (float)Math.Max(1, Timeline.Width);
        float height = (float)Math.Max(1, Timeline.Height);
        // The target is reused until the device or size changes, so repeated timings do not count
        // creating it.
        if (_testTarget == null || _testTarget.Device != device || _testTarget.Size.Width != width || _testTarget.Size.Height != height)
        {
            _testTarget?.Dispose();
            _testTarget = new CanvasRenderTarget(device, width, height, (float)(96 * scale));
        }
        using (var session = _testTarget.CreateDrawingSession())
        {
            session.Clear(Colors.Transparent);
            painter.Draw(session, Timeline, _model, new TimelinePainter.Look(_accent, Aspect, strip, _pressed, scale));
        }
        return sw.Elapsed.TotalMilliseconds;
    }
    CanvasRenderTarget? _testTarget;
    TimelinePainter? _testPainter;

    /// <summary>Where the model puts the marks' knob, and whether the control shows it.</summary>
    public (CGRect? Knob, bool Shown) Knob => (Timeline.MarksKnobRect, _knob.Opacity > 0);

    void OnLoaded()
    {
        Timeline.IsVisible = true;
        Timeline.BackingScale = RasterScale;
        if (XamlRoot != null)
        {
            XamlRoot.Changed += OnXamlRootChanged;   // A move to another monitor renegotiates the scale.
        }
        _uiSettings = new UISettings();
        _uiSettings.ColorValuesChanged += OnColoursChanged;
        _accent = AccentColour();
        Timeline.Displayed();
        _canvas.Invalidate();
        _playhead.Invalidate();
        Sync();
        FilmstripChanged();
    }

    void OnUnloaded()
    {
        Timeline.IsVisible = false;
        if (XamlRoot != null)
        {
            XamlRoot.Changed -= OnXamlRootChanged;
        }
        if (_uiSettings != null)
        {
            _uiSettings.ColorValuesChanged -= OnColoursChanged;
        }
        _uiSettings = null;
        StopRefitLoop();
        _filmTimer.Stop();
        _loadCts?.Cancel();
        _loadCts = null;
    }

    void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)
    {
        if (Math.Abs(sender.RasterizationScale - Timeline.BackingScale) < 1e-6)
        {
            return;
        }
        Timeline.BackingScale = sender.RasterizationScale;
        Timeline.Displayed();
        _canvas.Invalidate();
        _playhead.Invalidate();
        Sync();
    }

    void OnColoursChanged(UISettings sender, object _) => DispatcherQueue.TryEnqueue(() =>
    {
        _accent = AccentColour();
        _canvas.Invalidate();
    });

    /// <summary>The filmstrip's row changed: redraw, and load now unless a load was recent,
    /// else after the timer.</summary>
    void FilmstripChanged()
    {
        _canvas.Invalidate();
        _filmTimer.Stop();
        // A zero stamp means never loaded, which is a long time ago, so the first change always
        // loads at once. Changes within a third of a second of a load wait for the timer, 0.12
        // seconds after the last of them.
        if (Stopwatch.GetElapsedTime(_lastLoad).TotalSeconds > 0.33)
        {
            LoadFilmstrip();
            return;
        }
        _filmTimer.Start();
    }

    void LoadFilmstrip()
    {
        // Stamped before the early returns, so a load that could not start still holds off the
        // next for the same spell.
        _lastLoad = Stopwatch.GetTimestamp();
        if (_thumbnail is not { } thumbnail || !IsLoaded || _painterDevice is not { } device)
        {
            return;
        }
        double aspect = Aspect;
        if (aspect <= 0)
        {
            return;
        }
        var slots = Filmstrip<CanvasBitmap>.Slots(Timeline.Scale, Timeline.FilmRow.Height, aspect, _model.Sequence);
        var missing = _filmstrip.Missing(slots);
        if (missing.Count == 0)
        {
            return;
        }
        // Only one load runs at a time; a newer set of missing slots drops the older load.
        _loadCts?.Cancel();
        var cts = new CancellationTokenSource();
        _loadCts = cts;
        // The sources of every slot in view, which the strip keeps when it stores, so pictures
        // still in view are not thrown out.
        var keep = slots.Select(w => w.Source).ToHashSet();
        // Rounded up, so a picture is never shorter in pixels than the row it fills.
        int heightPx = (int)Math.Ceiling(Timeline.FilmRow.Height * RasterScale);
        // Not awaited: the load finishes pictures one at a time on this thread's context and
        // redraws as each one arrives.
        _ = LoadAsync(thumbnail, missing, keep, heightPx, _filmstrip, cts.Token);
    }

    async Task LoadAsync(Func<double, int, CancellationToken, Task<BgraImage>> thumbnail, List<int> missing, HashSet<int> keep, int heightPx, Filmstrip<CanvasBitmap> strip, CancellationToken token)
    {
        foreach (int key in missing)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            BgraImage? image;
            try
            {
                // The key is the slot's time in whole milliseconds; the thumbnail takes seconds.
                image = await thumbnail(key / 1000.0, heightPx, token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Warn("timeline", $"filmstrip picture at {key} ms: {ex.Message}");
                // One picture that fails leaves its slot blank and the load goes on to the rest.
                continue;
            }
            // After the await the strip may have been replaced by a new device, or the device
            // lost; a bitmap made now would be on the wrong one.
            if (token.IsCancellationRequested || strip != _filmstrip || _painterDevice is not { } device)
            {
                return;
            }
            // An empty picture is skipped, and its slot stays missing for the next load.
            if (image is { Width: > 0, Height: > 0 })
            {
                strip.Store(Bitmap(device, image), key, keep);
                _canvas.Invalidate();
            }
        }
    }

    /// <summary>One picture, as a reusable bitmap, its rows packed tight first if they are not.</summary>
    internal static CanvasBitmap Bitmap(ICanvasResourceCreator device, BgraImage image)
    {
        int stride = image.Width * 4;
        var pixels = image.Pixels;
        // CreateFromBytes takes rows packed tight; a padded stride or a longer buffer is copied
        // row by row first. For 192 by 108, a stride of 768 and 82,944 bytes pass as they are.
        if (image.Stride != stride || pixels.Length != stride * image.Height)
        {
            pixels = new byte[stride * image.Height];
            for (int row = 0; row < image.Height; row++)
            {
                image.Row(row).CopyTo(pixels.AsSpan(row * stride, stride));
            }
        }
        // Alpha is ignored, so a picture with a zero alpha channel still shows opaque.
        return CanvasBitmap.CreateFromBytes(device, pixels, image.Width, image.Height, DirectXPixelFormat.B8G8R8A8UIntNormalized, 96, CanvasAlphaMode.Ignore);
    }

    /// <summary>Whether <see cref="RenderToPng"/> has the painter draw directly.</summary>
    public static bool RendersDirectly { get; set; }
    /// <summary>Renders the timeline into a PNG. <paramref name="thumbnail"/> fills the
    /// filmstrip; left unset the strip is blank.</summary>
    public static void RenderToPng(RecordingTimeline timeline, RecordingEditorModel model,
        string path, double width, double scale, Func<double, BgraImage>? thumbnail = null, double aspect = 0, bool pressed = false)
    {
        var device = CanvasDevice.GetSharedDevice();
        double height = timeline.WantedHeight;
        // The frame is set only when it changed, since setting it refits the model.
        if (timeline.Width != width || timeline.Height != height)
        {
            timeline.SetFrameSize(width, height);
        }
        timeline.BackingScale = scale;
        // Zero or below means the document's shape, as for the control; a height under 1 counts as
        // 1.
        aspect = aspect > 0 ? aspect : model.Document.Size.Width / Math.Max(model.Document.Size.Height, 1);
        Filmstrip<CanvasBitmap>? strip = null;
        if (thumbnail != null)
        {
            strip = new Filmstrip<CanvasBitmap>();
            var slots = Filmstrip<CanvasBitmap>.Slots(timeline.Scale, timeline.FilmRow.Height, aspect, model.Sequence);
            var keep = slots.Select(w => w.Source).ToHashSet();
            foreach (int key in strip.Missing(slots))
            {
                var picture = thumbnail(key / 1000.0);
                // A missing picture leaves its slot blank.
                if (picture != null)
                {
                    strip.Store(Bitmap(device, picture), key, keep);
                }
            }
        }
        using var painter = new TimelinePainter(device) { DrawsDirectly = RendersDirectly };
        using var target = new CanvasRenderTarget(device, (float)width, (float)height, (float)(96 * scale));
        using (var session = target.CreateDrawingSession())
        {
            // Cleared to the panel colour rather than transparent, since no view behind it gives
            // the file a background.
            session.Clear(TimelinePainter.PanelColor.Color);
            painter.Draw(session, timeline, model, new TimelinePainter.Look(AccentColour(), aspect, strip, pressed, scale));
            timeline.Displayed();
            if (!timeline.PlayheadHidden)
            {
                var playhead = timeline.PlayheadFrame;
                // The model's y runs up; the drawing session's runs down.
                painter.DrawPlayhead(session, playhead.X, height - playhead.MaxY, playhead.Height);
            }
        }
        // The pixels of the target, in device pixels, at the given scale.
        var image = new Clap.Core.Imaging.BgraImage((int)target.SizeInPixels.Width, (int)target.SizeInPixels.Height, target.GetPixelBytes());
        // The folder is made first, so a fresh path works; GetFullPath gives a bare file name a
        // folder too.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, Clap.Core.Imaging.Png.Encode(image));
    }

    /// <summary>
    /// The model's y runs up from the bottom; the control's runs down from the top.
    /// </summary>
    CGPoint ToTimeline(Windows.Foundation.Point p) => new(p.X, Timeline.Height - p.Y);

    /// <summary>
    /// Control maps to the model's Ctrl and the menu key to Alt.
    /// </summary>
    static EditorModifiers Modifiers(Windows.System.VirtualKeyModifiers keys) =>
        (keys.HasFlag(Windows.System.VirtualKeyModifiers.Control) ? EditorModifiers.Ctrl : 0)
        | (keys.HasFlag(Windows.System.VirtualKeyModifiers.Shift) ? EditorModifiers.Shift : 0)
        | (keys.HasFlag(Windows.System.VirtualKeyModifiers.Menu) ? EditorModifiers.Alt : 0);

    /// <summary>Registers the timeline's test commands: rendering scenes to PNG files, and a
    /// smoke run of the control, its automation tree and its menu.</summary>
    public static void RegisterTestCommands()
    {
        if (!TestControl.Enabled)
        {
            return;
        }
        TestControl.Register("timeline.render", args =>
        {
            string folder = args["folder"]?.GetValue<string>() ?? Path.Combine(Path.GetTempPath(), "clap-timeline");
            double width = args["width"]?.GetValue<double>() ?? 1000;
            double scale = args["scale"]?.GetValue<double>() ?? 2;
            string? only = args["scene"]?.GetValue<string>();
            var result = new JsonArray();
            // A static setting for every render; the finally block puts it back even if a scene
            // throws.
            RendersDirectly = args["direct"]?.GetValue<bool>() ?? false;
            try
            {
                foreach (var (name, run) in Scenes)
                {
                    // With a scene named only that one is drawn; without one every scene is.
                    if (only != null && only != name)
                    {
                        continue;
                    }
                    string path = Path.Combine(folder, "timeline-" + name + ".png");
                    run(path, width, scale);
                    result.Add(path);
                }
            }
            finally { RendersDirectly = false; }
            return result;
        });
        TestControl.Register("timeline.smoke", _ =>
        {
            var (model, _, clips, _) = TestEdit();
            var timeline = new RecordingTimeline(1000, model);
            timeline.Playhead = 6;
            var view = new TimelineView(timeline, model) { SourceAspect = 16.0 / 9 };
            view.Refresh();
            timeline.Playhead = 7;
            view.PlayheadMoved();
            view.IsFrozen = true;
            view.IsFrozen = false;
            var peer = FrameworkElementAutomationPeer.CreatePeerForElement(view)!;
            var tree = peer.GetChildren()!;
            var result = new JsonObject
            {
                ["name"] = peer.GetName(),
                ["id"] = peer.GetAutomationId(),
                ["type"] = peer.GetAutomationControlType().ToString(),
                ["children"] = new JsonArray(tree.Select(c => (JsonNode)new JsonObject
                {
                    ["name"] = c.GetName(),
                    ["id"] = c.GetAutomationId(),
                    ["type"] = c.GetAutomationControlType().ToString(),
                    ["invokable"] = c.GetPattern(PatternInterface.Invoke) is IInvokeProvider,
                }).ToArray()),
            };
            // The second child, found by its place in the automation tree, is the one the result
            // checks as the second clip.
            if (tree[1].GetPattern(PatternInterface.Invoke) is IInvokeProvider invoke)
            {
                invoke.Invoke();
            }
            result["invokeSelectedClip2"] = model.ClipSelection == clips[1];
            // The menu of a right click at the first clip.
            var items = timeline.Menu(new CGPoint(timeline.RectOfClip(0).MidX, timeline.FilmRow.MidY)) ?? Array.Empty<EditorMenuItem>();
            var flyout = new MenuFlyout();
            view.Fill(flyout.Items, items);
            result["menu"] = Describe(flyout.Items);
            return result;
        });
        Log.Info("timeline", "test commands registered");
    }

    static JsonArray Describe(IList<MenuFlyoutItemBase> items) => new(items.Select(item => (JsonNode)(item switch
    {
        MenuFlyoutSeparator => (JsonNode)"—",
        MenuFlyoutSubItem sub => new JsonObject
        {
            ["title"] = sub.Text, ["enabled"] = sub.IsEnabled, ["items"] = Describe(sub.Items),
        },
        ToggleMenuFlyoutItem toggle => new JsonObject
        {
            ["title"] = toggle.Text, ["enabled"] = toggle.IsEnabled, ["checked"] = toggle.IsChecked,
        },
        MenuFlyoutItem flat => new JsonObject
        {
            ["title"] = flat.Text, ["enabled"] = flat.IsEnabled,
            // A mixed item is the one given an icon.
            ["mixed"] = flat.Icon != null,
        },
        _ => (JsonNode)item.GetType().Name,
    })).ToArray());

    /// <summary>A recording of the given length, full HD, with five clicks.</summary>
    static RecordingDocument TestDocument(double duration = 30)
    {
        var geometry = new RecordingGeometry
        {
            Kind = RecordingGeometry.GeometryKind.Display,
            Area = new CGRect(0, 0, 1920, 1080),
            VideoWidth = 1920, VideoHeight = 1080, BackingScale = 1,
        };
        var clickArray = new[] { 3.0, 5.03, 9.0, 15.0, 22.0 }.Select(t => new PointerTrack.Click(t, 900, 500, 0, t + 0.1)).ToValueArray();
        var track = new PointerTrack(geometry, duration, clickArray, [new PointerTrack.Sample(0, 900, 500, 0)]);
        string master = Path.Combine(Path.GetTempPath(), "Recording.mp4");
        return new RecordingDocument(master, master, null, track, Path.Combine(Path.GetTempPath(), "master.mp4"),
            duration, new CGSize(1920, 1080), null, false);
    }

    /// <summary>An edit of the test recording: three clips, three zooms, one slow-motion span
    /// and three webcam placements.</summary>
    static (RecordingEditorModel Model, Guid[] Zooms, Guid[] Clips, Guid SlowMo) TestEdit()
    {
        var ids = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        var clips = new[] { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };
        var sm = Guid.NewGuid();
        var edit = new RecordingEdit(30, null, null, 0.5)
        {
            Clips = [new Clip(0, 8, 1, id: clips[0]), new Clip(8, 14, 2, muted: false, id: clips[1]), new Clip(16, 30, 1, id: clips[2])],
            Zooms =
            [
                new ZoomSegment(2, 5, 2, id: ids[0]),
                new ZoomSegment(6.5, 11, 1.5, id: ids[1]),
                new ZoomSegment(24, 27, 2.5, id: ids[2]),
            ],
            SlowMos = [new SlowMo(18, 21, 0.5, id: sm)],
        };
        edit.Webcam = new WebcamOverlay
        {
            Keyframes =
            [
                new WebcamKeyframe(4, WebcamCorner.BottomRight, new CGPoint(0.5, 0.5), 0.24),
                new WebcamKeyframe(12, null, new CGPoint(0.3, 0.4), 0.3),
                new WebcamKeyframe(24, WebcamCorner.TopLeft, new CGPoint(0.5, 0.5), 0.2),
            ],
        };
        return (new RecordingEditorModel(TestDocument(), edit), ids, clips, sm);
    }

    /// <summary>A stand-in frame for a time: a hue that turns with the time and darkens
    /// downward, with a light page in the middle.</summary>
    static BgraImage TestPicture(double seconds)
    {
        const int W = 192, H = 108;
        var image = new BgraImage(W, H);
        // Moving a few degrees a second, so two pictures of this test differ where it asks to.
        var (r, g, b) = Hsv(seconds * 12 % 360, 0.55, 0.75);
        for (int y = 0; y < H; y++)
        {
            var row = image.Row(y);
            for (int x = 0; x < W; x++)
            {
                // A light page in the middle, with a greyer band along its top.
                bool page = x > 24 && x < W - 24 && y > 18 && y < H - 16;
                bool bent = page && y < 28;
                // Darker by up to 35 percent toward the bottom row.
                double vignette = 1 - 0.35 * y / H;
                var (R, G, B) = bent ? (0.85, 0.85, 0.88) : page ? (0.97, 0.97, 0.98) : (r * vignette, g * vignette, b * vignette);
                // Written blue, green, red, alpha, the order a BGRA picture keeps.
                row[x * 4] = (byte)(B * 255);
                row[x * 4 + 1] = (byte)(G * 255);
                row[x * 4 + 2] = (byte)(R * 255);
                row[x * 4 + 3] = 255;
            }
        }
        return image;
    }

    static (double r, double g, double b) Hsv(double h, double s, double v)
    {
        // The hue's chroma, its second component and the lift added to all three, from the
        // standard HSV sum; h runs 0 to 360.
        double C = v * s, x = C * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - C;
        var (r, g, b) = h switch
        {
            < 60 => (C, x, 0.0), < 120 => (x, C, 0.0), < 180 => (0.0, C, x),
            < 240 => (0.0, x, C), < 300 => (x, 0.0, C), _ => (C, 0.0, x),
        };
        return (r + m, g + m, b + m);
    }

    /// <summary>The scenes the render command draws, one file each.</summary>
    static readonly (string Name, Action<string, double, double> Run)[] Scenes =
    [
        ("edit", (path, width, scale) =>
        {
            var (model, zooms, _, _) = TestEdit();
            var timeline = new RecordingTimeline(width, model);
            timeline.Playhead = 6.2;
            model.Selection = zooms[0];
            RenderToPng(timeline, model, path, width, scale, TestPicture);
        }),
        ("clip-selected", (path, width, scale) =>
        {
            var (model, _, clips, _) = TestEdit();
            var timeline = new RecordingTimeline(width, model) { Playhead = 2 };
            model.ClipSelection = clips[1];
            timeline.MouseMoved(new CGPoint(timeline.RectOfClip(2).MinX + 1, timeline.FilmRow.MidY + 10));
            RenderToPng(timeline, model, path, width, scale, TestPicture);
        }),
        // A selected slow-motion span, with the pointer over the last zoom.
        ("slowmo-selected", (path, width, scale) =>
        {
            var (model, zooms, _, sm) = TestEdit();
            var timeline = new RecordingTimeline(width, model) { Playhead = 20 };
            model.SlowMoSelection = sm;
            var band = timeline.Pieces(model.Edit.Zooms.First(z => z.Id == zooms[2]))[0].Rect;
            timeline.MouseMoved(new CGPoint(band.MidX, band.MidY));
            RenderToPng(timeline, model, path, width, scale, TestPicture);
        }),
        // An edit with nothing in it.
        ("empty", (path, width, scale) =>
        {
            var model = new RecordingEditorModel(TestDocument(20), new RecordingEdit(20, null, null, 0.5));
            RenderToPng(new RecordingTimeline(width, model), model, path, width, scale, TestPicture);
        }),
        // The hover ghost where the pointer rests.
        ("ghost", (path, width, scale) =>
        {
            var model = new RecordingEditorModel(TestDocument(20), new RecordingEdit(20, null, null, 0.5));
            var timeline = new RecordingTimeline(width, model) { Playhead = 4 };
            timeline.MouseMoved(new CGPoint(timeline.Scale.X(12), timeline.ZoomRow.MidY));
            RenderToPng(timeline, model, path, width, scale, TestPicture);
        }),
        ("moving", (path, width, scale) =>
        {
            var (model, _, _, _) = TestEdit();
            var timeline = new RecordingTimeline(width, model) { Playhead = 3 };
            var clip1 = timeline.RectOfClip(0);
            timeline.MouseDown(new CGPoint(clip1.MidX, clip1.MidY), EditorModifiers.None);
            timeline.MouseDragged(new CGPoint(clip1.MidX + 200, clip1.MidY), EditorModifiers.None);
            timeline.MouseDragged(new CGPoint(clip1.MidX + 420, clip1.MidY + 4), EditorModifiers.None);
            RenderToPng(timeline, model, path, width, scale, TestPicture, pressed: true);
        }),
        // A marquee dragged across the rows.
        ("marquee", (path, width, scale) =>
        {
            var (model, _, _, _) = TestEdit();
            var timeline = new RecordingTimeline(width, model) { Playhead = 12 };
            timeline.MouseDown(new CGPoint(timeline.Scale.X(1), timeline.ZoomRow.MinY + 2), EditorModifiers.Ctrl);
            timeline.MouseDragged(new CGPoint(timeline.Scale.X(10), timeline.FilmRow.MidY), EditorModifiers.Ctrl);
            RenderToPng(timeline, model, path, width, scale, TestPicture, pressed: true);
        }),
        ("snap", (path, width, scale) =>
        {
            var (model, zooms, _, _) = TestEdit();
            var timeline = new RecordingTimeline(width, model) { Playhead = 14 };
            var zoom3 = timeline.Pieces(model.Edit.Zooms.First(z => z.Id == zooms[2]))[0].Rect;
            timeline.MouseDown(new CGPoint(zoom3.MinX + 1, zoom3.MidY), EditorModifiers.None);
            // Dragged 4 points past the last click, to show the snap to it.
            timeline.MouseDragged(new CGPoint(timeline.Scale.X(timeline.ClickTimes.Last()) + 4, zoom3.MidY), EditorModifiers.None);
            RenderToPng(timeline, model, path, width, scale, TestPicture, pressed: true);
        }),
        ("zoomed", (path, width, scale) =>
        {
            var (model, zooms, _, _) = TestEdit();
            var timeline = new RecordingTimeline(width, model) { Playhead = 5.4 };
            model.Selection = zooms[1];
            // Zoomed five times about the playhead's x, so the playhead keeps its place on screen.
            timeline.SetZoom(5, timeline.Scale.X(5.4));
            RenderToPng(timeline, model, path, width, scale, TestPicture);
        }),
        // A marks row mid-scroll, with one mark picked and the pointer over another.
        ("marks", (path, width, scale) =>
        {
            var (model, _, _, _) = TestEdit();
            var marks = RecordingEditorFeature.MarksSpread(12, 30);
            marks.Add(new VideoMark(new ScratchItem(ScratchKind.Rectangle, default, new CGRect(10, 10, 20, 20), 0, null, "1"), 20, 20.4));
            model.Change((ref RecordingEdit e) => e.Marks = [.. marks], false);
            // The marks row is three marks high, and the frame is refit to the height it wants.
            var timeline = new RecordingTimeline(width, model, 132, RecordingTimeline.MarksRowHeight(3)) { Playhead = 9 };
            timeline.SetFrameSize(width, timeline.WantedHeight);
            timeline.PickedMarks = new HashSet<Guid> { marks[3].Id };
            timeline.ScrollMarks(9.5);
            var beside = timeline.VisibleMarkBars().First(b => b.Mark.Id == marks[5].Id).Rect;
            timeline.MouseMoved(new CGPoint(beside.MidX, beside.MidY));
            RenderToPng(timeline, model, path, width, scale, TestPicture);
        }),
    ];
}
