/*
 * Builds a fixed-size colour picker on a canvas and keeps it in step with a ColorPickerModel that
 * holds the colour and its hue, saturation and brightness. Drags on the field and hue bar, text in
 * the hex box, palette dots and the eyedropper each feed the model. Each model change is forwarded
 * through Changed and then redrawn by Refresh. The _settingField flag stops text the view writes
 * into the hex box from being read back as typing. Show wraps a new view in a Flyout, tracks it as
 * Current, keeps the Flyout open while the eyedropper samples, and commits the hex text when it
 * closes.
 */
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Clap.Core;
using Clap.App.Editor;

namespace Clap.App.Frame;

/// One colour picker on one plate: a saturation/brightness field, a hue bar, a swatch with its
/// hex value, an eyedropper, and a palette of preset dots.
public sealed class ColorPickerView : UserControl
{
    /// <summary>
    /// Layout units in pixels; every position below is derived from them, so changing one shifts
    /// the rows beneath it.
    /// </summary>
    const double Pad = 12, Inner = 216, FieldHeight = 150, BarHeight = 14, RowHeight = 28, Dot = 20;
    readonly ColorPickerModel _model;
    readonly Rectangle _hueFill;
    readonly Ellipse _fieldHandle, _hueHandle;
    readonly Border _swatch;
    readonly TextBox _hex;
    bool _settingField;
    /// <summary>
    /// Each palette entry paired with its element, kept so Refresh can redraw which dot carries the
    /// selection ring.
    /// </summary>
    readonly List<(uint hex, Grid el)> _dots = new();
    readonly Canvas _root = new();
    Button? _dropper;

    /// Fires with the settled colour (continuing) and again when the drag releases (!continuing).
    public event Action<SrgbColor, bool>? Changed;

    public ColorPickerView(SrgbColor color)
    {
        _model = new ColorPickerModel(color);
        _hueFill = new Rectangle();
        _fieldHandle = new Ellipse { Width = 16, Height = 16, StrokeThickness = 2.5, Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 255, 255)) };
        _hueHandle = new Ellipse { Width = 18, Height = 18, StrokeThickness = 2.5, Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 255, 255)) };
        _swatch = new Border { Width = RowHeight, Height = RowHeight, CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1) };
        _hex = new TextBox();
        // Subscribed before Refresh is hooked up at the end of the constructor, so outside
        // listeners hear of a change before the view redraws.
        _model.Changed += (c, continuing) => Changed?.Invoke(c, continuing);

        // With the constants above the plate is 240 wide and 300 tall; the last band leaves room
        // for two rows of dots with an 8-pixel gap between them.
        double width = Pad + Inner + Pad, height = Pad + FieldHeight + Pad + BarHeight + Pad + RowHeight + Pad + 2 * Dot + 8 + Pad;
        Width = width; Height = height;
        _root.Width = width; _root.Height = height;

        var field = new Grid { Width = Inner, Height = FieldHeight, CornerRadius = new CornerRadius(6) };
        field.Children.Add(_hueFill);
        // Layers over the pure hue: white fading to clear from left to right gives saturation,
        // then clear fading to black from top to bottom gives brightness.
        field.Children.Add(new Rectangle { Fill = Gradient(new Point(0, 0), new Point(1, 0), ColorHelper.FromArgb(255, 255, 255, 255), ColorHelper.FromArgb(0, 255, 255, 255)) });
        field.Children.Add(new Rectangle { Fill = Gradient(new Point(0, 0), new Point(0, 1), ColorHelper.FromArgb(0, 0, 0, 0), ColorHelper.FromArgb(255, 0, 0, 0)) });
        AutomationProperties.SetAutomationId(field, "colorPicker.field");
        Place(field, Pad, Pad);
        // Maps the pointer to saturation and brightness, e.g. a point at (108, 75) gives 0.5 and
        // 0.5; the Y axis is flipped so the top is full brightness.
        Drag(field, (p, continuing) => _model.DragField(p.X / Inner, 1 - p.Y / FieldHeight, continuing));
        // Added after the field so the handle draws on top of it.
        _root.Children.Add(_fieldHandle);

        var bar = new Rectangle { Width = Inner, Height = BarHeight, RadiusX = 7, RadiusY = 7 };
        var stops = new GradientStopCollection();
        // Seven stops, one at each sixth of the bar, running from hue 0 to hue 1.
        for (int i = 0; i <= 6; i++) stops.Add(new GradientStop { Color = Ink.C(ColorPickerModel.FromHsb(i / 6.0, 1, 1)), Offset = i / 6.0 });
        bar.Fill = new LinearGradientBrush(stops, 0);
        AutomationProperties.SetAutomationId(bar, "colorPicker.hue");
        const double hueY = Pad + FieldHeight + Pad;
        Place(bar, Pad, hueY);
        // The 7-pixel rounded ends are left out, so hue 0 sits at x = 7 and hue 1 at x = 209,
        // across a 202-pixel span.
        Drag(bar, (p, continuing) => _model.DragHue((p.X - 7) / (Inner - 14), continuing));
        _root.Children.Add(_hueHandle);

        // hexY works out to 200; dotsY below works out to 240.
        const double hexY = hueY + BarHeight + Pad;
        _swatch.BorderBrush = new SolidColorBrush(PanelLook.White(0.15));
        Place(_swatch, Pad, hexY);

        var hexWell = new Border { Width = 144, Height = RowHeight, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(PanelLook.White(0.07)) };
        _hex.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        _hex.FontSize = 12.5;
        _hex.TextAlignment = TextAlignment.Center;
        _hex.BorderThickness = new Thickness(0);
        _hex.Background = new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));
        _hex.MinHeight = 0;
        _hex.Padding = new Thickness(4);
        _hex.VerticalAlignment = VerticalAlignment.Center;
        // WinUI puts its own chrome behind a textbox in its focused and pointer-over states — a
        // tinted plate, then an accent border on top of that. Overriding those resources on the
        // textbox is enough: every state finds the same transparent background we chose.
        foreach (var state in new[] { "TextControlBackgroundFocused", "TextControlBackgroundPointerOver" })
            _hex.Resources[state] = new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));
        _hex.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        // The textbox's "DeleteButton" (the clear-X it grows while it has text) sits inside the
        // box; giving it no width keeps it out of sight.
        _hex.Loaded += (_, _) => { if (FindNamed(_hex, "DeleteButton") is FrameworkElement del) del.MaxWidth = 0; };
        AutomationProperties.SetAutomationId(_hex, "colorPicker.hex");
        AutomationProperties.SetName(_hex, "Hex");
        // Text the view writes itself is skipped by _settingField. Refresh(false) then redraws
        // everything but leaves the box's text alone, so a half-typed value is not overwritten.
        _hex.TextChanged += (_, _) => { if (!_settingField) _model.Typed(_hex.Text); Refresh(false); };
        // Enter commits and raises Done, which Show wires to hiding the Flyout; its Closed handler
        // then commits once more.
        _hex.KeyDown += (_, e) => { if (e.Key != Windows.System.VirtualKey.Enter) return; e.Handled = true; Commit(); Done?.Invoke(); };
        _hex.LostFocus += (_, _) => Commit();
        hexWell.Child = _hex;
        Place(hexWell, Pad + RowHeight + 8, hexY);

        // A standard button — static icon, pressed sheet, hit area where the row was asked for.
        var dropper = PanelLook.PlainButton("colorPicker.eyedropper", "Pick a colour on the screen");
        dropper.Width = dropper.Height = RowHeight;
        dropper.CornerRadius = new CornerRadius(6);
        dropper.Background = new SolidColorBrush(PanelLook.White(0.07));
        dropper.Content = new FontIcon { Glyph = "\uEF3C", FontSize = 13 };
        ToolTipService.SetToolTip(dropper, "Pick a colour on the screen: press here and let go over it");
        Eyedropper(dropper);
        // Uses the control Width set above: 240 - 12 - 28 puts the button at x = 200, just past
        // the hex well (x 48 to 192) and its 8-pixel gap.
        Place(dropper, Width - Pad - RowHeight, hexY);

        const double dotsY = hexY + RowHeight + Pad;
        for (int i = 0; i < ColorPickerModel.Palette.Count; i++)
        {
            uint hex = ColorPickerModel.Palette[i];
            var dot = new Grid { Width = Dot, Height = Dot, Background = new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0)) };
            AutomationProperties.SetAutomationId(dot, "colorPicker.palette." + ColorPickerModel.HexOf(SrgbColor.FromHex(hex)).TrimStart('#'));
            AutomationProperties.SetName(dot, ColorPickerModel.HexOf(SrgbColor.FromHex(hex)));
            dot.PointerReleased += (_, _) => _model.Set(SrgbColor.FromHex(hex), true);
            _dots.Add((hex, dot));
            // Eight dots per row, 28 pixels apart; e.g. index 9 lands at x = 40, y = 268.
            Place(dot, Pad + (i % 8) * (Dot + 8), dotsY + (i / 8) * (Dot + 8));
        }

        // One plate: a fixed dark backing with a faint border and rounded corners.
        var backing = new Border
        {
            Background = new SolidColorBrush(ColorHelper.FromArgb(255, 38, 38, 38)),
            BorderBrush = new SolidColorBrush(PanelLook.White(0.12)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18),
            Child = _root,
        };
        Content = backing;
        // The picker's own id; its parts carry ids beneath it.
        AutomationProperties.SetAutomationId(this, "colorPicker");
        // Draws the starting state and fills the hex box with the model's text.
        Refresh(true);
        // Every later model change redraws all parts, rewriting the hex box when its text differs
        // from the model's.
        _model.Changed += (_, _) => Refresh(true);
    }

    /// Fires when the selection is committed — Enter in the hex field.
    public event Action? Done;

    public SrgbColor Color_ => _model.Color;
    /// <summary>
    /// Lets the model settle the hex text, then redraws with the box rewritten to the model's field
    /// text.
    /// </summary>
    public void Commit() { _model.CommitHex(); Refresh(true); }
    /// <summary>
    /// Depth-first search of the visual tree that checks each child's Name before descending into
    /// it, returning the first match or null.
    /// </summary>
    static DependencyObject? FindNamed(DependencyObject root, string name)
    {
        for (int i = 0; i < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe && fe.Name == name) return child;
            if (FindNamed(child, name) is { } deeper) return deeper;
        }
        return null;
    }
    /// <summary>
    /// Children stack in the order they are placed, so later elements draw above earlier ones.
    /// </summary>
    void Place(FrameworkElement e, double x, double y) { Canvas.SetLeft(e, x); Canvas.SetTop(e, y); _root.Children.Add(e); }

    static LinearGradientBrush Gradient(Point start, Point end, Color a, Color b)
    {
        var g = new LinearGradientBrush { StartPoint = start, EndPoint = end };
        g.GradientStops.Add(new GradientStop { Color = a, Offset = 0 });
        g.GradientStops.Add(new GradientStop { Color = b, Offset = 1 });
        return g;
    }

    /// Press captures the pointer so a drag may wander off the plate; release hands continuing=false.
    void Drag(FrameworkElement e, Action<Point, bool> drag)
    {
        bool pressed = false;
        // Moves and the release only count while the capture taken here holds; Handled keeps the
        // press from bubbling to parents.
        e.PointerPressed += (_, args) => { pressed = e.CapturePointer(args.Pointer); drag(args.GetCurrentPoint(e).Position, true); args.Handled = true; };
        e.PointerMoved += (_, args) => { if (pressed) drag(args.GetCurrentPoint(e).Position, true); };
        // The release sends the last position once more with continuing false, after the capture
        // is let go.
        e.PointerReleased += (_, args) => { if (!pressed) return; pressed = false; e.ReleasePointerCapture(args.Pointer); drag(args.GetCurrentPoint(e).Position, false); };
    }

    /// Remembers the dropper's button and starts sampling when it is clicked.
    void Eyedropper(Button dropper)
    {
        _dropper = dropper;
        // The returned task is not awaited; SampleAsync guards and restores its own state.
        dropper.Click += (_, _) => SampleAsync();
    }

    /// True while the eyedropper is out.
    public bool Sampling { get; private set; }

    public async Task SampleAsync()
    {
        // A second click while a pick is in progress is ignored.
        if (Sampling) return;
        Sampling = true;
        if (_dropper is not null) _dropper.Background = new SolidColorBrush(PanelLook.White(0.20));
        try
        {
            // A null result from the pick leaves the colour as it was.
            if (await Clap.App.Frame.Eyedropper.PickAsync() is { } picked) _model.Set(picked, true);
        }
        finally
        {
            // Runs even if the pick throws, so the Flyout can close again and the button loses its
            // highlight.
            Sampling = false;
            if (_dropper is not null) _dropper.Background = new SolidColorBrush(PanelLook.White(0.07));
        }
    }

    /// The picker most recently opened by Show, until its Flyout closes.
    public static ColorPickerView? Current { get; private set; }
    /// <summary>
    /// Same value as Color_.
    /// </summary>
    public SrgbColor Shown => _model.Color;

    void Refresh(bool updateField)
    {
        var c = _model.Color;
        _hueFill.Fill = new SolidColorBrush(Ink.C(ColorPickerModel.FromHsb(_model.Hue, 1, 1)));
        _fieldHandle.Fill = new SolidColorBrush(Ink.C(ColorPickerModel.FromHsb(_model.Hue, _model.Saturation, _model.Brightness)));
        // The 16-pixel handle is centred on the point by subtracting 8; e.g. saturation 1 puts its
        // left edge at 12 + 216 - 8 = 220.
        Canvas.SetLeft(_fieldHandle, Pad + _model.Saturation * Inner - 8);
        Canvas.SetTop(_fieldHandle, Pad + (1 - _model.Brightness) * FieldHeight - 8);
        _hueHandle.Fill = new SolidColorBrush(Ink.C(ColorPickerModel.FromHsb(_model.Hue, 1, 1)));
        // 19 is Pad plus the 7-pixel bar end, and 9 is half the 18-pixel handle, so hue 0 centres
        // it at x = 19. The top of 172 is the bar's y of 174, plus half its 14-pixel height, minus
        // 9.
        Canvas.SetLeft(_hueHandle, 19 + _model.Hue * (Inner - 14) - 9);
        Canvas.SetTop(_hueHandle, 172);

        _swatch.Background = new SolidColorBrush(Ink.C(c));
        if (updateField && _hex.Text != _model.FieldText)
        {
            // Raised around the write so TextChanged does not pass this text back to the model as
            // typing.
            _settingField = true;
            _hex.Text = _model.FieldText;
            _settingField = false;
        }
        foreach (var (hex, el) in _dots)
        {
            // Each dot is rebuilt on every refresh; the chosen one gets a fill inset 3.5 inside a
            // white ring, the others a fill inset 1.5.
            el.Children.Clear();
            bool chosen = _model.IsChosen(hex);
            var fill = new Ellipse { Margin = new Thickness(chosen ? 3.5 : 1.5), Fill = new SolidColorBrush(Ink.C(SrgbColor.FromHex(hex))), Stroke = new SolidColorBrush(PanelLook.White(0.15)), StrokeThickness = 1 };
            el.Children.Add(fill);
            if (chosen) el.Children.Add(new Ellipse { Margin = new Thickness(0.75), Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 255, 255)), StrokeThickness = 1.5 });
        }
    }

    /// Shows a picker in a Flyout at the anchor. The Flyout's own chrome is made transparent and
    /// unpadded, so the plate alone gives it its look.
    public static Microsoft.UI.Xaml.Controls.Flyout Show(FrameworkElement anchor, SrgbColor color, Action<SrgbColor, bool> changed, Action? closed = null)
    {
        var view = new ColorPickerView(color);
        view.Changed += changed;
        var present = new Style(typeof(FlyoutPresenter));
        present.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        present.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0))));
        present.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        // Width limits are lifted so the presenter takes the 240-pixel plate as it is; the corner
        // radius of 18 matches the backing.
        present.Setters.Add(new Setter(FrameworkElement.MinWidthProperty, 0d));
        present.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, 1000d));
        present.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(18)));
        var flyout = new Microsoft.UI.Xaml.Controls.Flyout { Content = view, Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft, FlyoutPresenterStyle = present };
        view.Done += flyout.Hide;
        // Clicking on the screen to sample would otherwise dismiss the Flyout, so closing is
        // refused while the eyedropper is out.
        flyout.Closing += (_, e) => { if (view.Sampling) e.Cancel = true; };
        flyout.Closed += (_, _) =>
        {
            // Commits whatever is in the hex box when the Flyout closes, however it was closed.
            view.Commit();
            // Cleared only if no newer picker has replaced this one as Current.
            if (Current == view) Current = null;
            closed?.Invoke();
        };
        // Set before ShowAt, so Current already names this view while the Flyout opens.
        Current = view;
        flyout.ShowAt(anchor);
        return flyout;
    }
}
