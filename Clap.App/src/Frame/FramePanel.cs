using Clap.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using Microsoft.Windows.Storage.Pickers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Clap.App.Editor;
using static Clap.App.Editor.PanelLook;

namespace Clap.App.Frame;

/// <summary>The Frame controls: the showcase, the background, the layout and the shadow, with the saved looks above them</summary>
public sealed class FramePanel : UserControl
{
    /// <summary>
    /// Sentinel values for Settings.Background. Preset gradients use 0 to Presets.Count - 1 and
    /// bundled images use 100 + i, so these negative values never collide with either.
    /// </summary>
    const int CustomBackground = -1;
    const int CustomImageBackground = -2;

    /// <summary>Offered for image backgrounds: the bundled ones and the user's own. Supplied by the caller, or the shared library</summary>
    readonly BackgroundLibrary _backgrounds;

    /// <summary>Saved looks. Disposed of on Release only when this panel built them itself</summary>
    readonly PresetPicker _presets;
    /// <summary>
    /// True only when the constructor built the preset picker itself. Release disposes of it only
    /// then, since a shared picker belongs to the caller.
    /// </summary>
    readonly bool _ownsPresets;

    /// <summary>The video's own half of a media preset: its pointer, motion blur and shape. Null for a still</summary>
    readonly Func<VideoLook> _videoLook;

    /// <summary>Clap Studio's mockups are paid for. The caller may pass its own gate, otherwise the shared one is asked</summary>
    readonly Gate _gate;
    readonly Windows.UI.Color _accent;
    readonly ToggleSwitch _toggle;
    readonly DropDownButton _presetButton = new();
    readonly TextBlock _presetTitle = new() { TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 12 };
    readonly StackPanel _body = new() { Spacing = 0 };
    ScrollViewer _scroll;
    readonly DropDownButton _showcaseButton = new();
    readonly TextBlock _showcaseTitle = new() { FontSize = 12 };
    readonly ToggleSwitch _dark = Switch("frame.showcaseDark", "Dark showcase"), _camera = Switch("frame.showcaseCamera", "Phone camera over the screen");
    readonly TextBox _address = new() { PlaceholderText = "example.com", FontSize = 12, MinHeight = 0, Padding = new Thickness(8, 4, 8, 4) };
    readonly FrameworkElement _darkRow, _cameraRow, _addressRow;
    readonly List<Button> _swatches = new();
    readonly Button _customSwatch;
    readonly List<Button> _imageSwatches = new();
    readonly Button _uploadSwatch;
    readonly List<(FrameSlider Spec, Slider Control, TextBlock Value)> _sliders = new();
    /// <summary>
    /// Set while Refresh writes settings into the controls. Their Toggled and ValueChanged handlers
    /// check it, so writing a control does not feed back into Update and raise Changed.
    /// </summary>
    bool _applying;

    // What the user is dragging right now, so the first change of a drag is told apart from the ones that continue it
    Slider _dragging;
    /// <summary>
    /// False until the first ValueChanged after a press. That first change reports continuing =
    /// false, so the editor can start a new step; later changes in the same drag report true.
    /// </summary>
    bool _draggedYet;

    /// <summary>The open colour picker, held so Release can close it</summary>
    Microsoft.UI.Xaml.Controls.Flyout _picker;

    /// <summary>Each change: the settings, and whether it continues a drag</summary>
    public event Action<FrameSettings, bool> Changed;

    /// <summary>A preset was chosen, when this panel owns its preset picker</summary>
    public event Action<LookPreset> PresetChosen;

    /// <summary>The preset picker this panel reads and saves to</summary>
    public PresetPicker Presets => _presets;

    /// <summary>Asks for an image to use as the background and says where it is, or null when none is chosen. The file picker unless
    /// the caller supplies another</summary>
    public Func<Task<string>> PickImageFile { get; set; }

    public FrameSettings Settings { get; private set; }

    /// <param name="backgrounds">Offered for image backgrounds; the shared library when none is supplied</param>
    /// <param name="presets">The look presets the Presets menu offers, shared with another panel. When none is supplied this panel
    /// builds and owns its own</param>
    /// <param name="gate">Checks the paid mockups; the shared gate when none is supplied</param>
    public FramePanel(FrameSettings settings, PresetPicker presets = null, bool surface = true, bool showcase = false,
        Func<VideoLook> videoLook = null, BackgroundLibrary backgrounds = null, Gate gate = null, Windows.UI.Color? accent = null)
    {
        _toggle = Switch("frame.enabled", "Frame");
        Settings = settings;
        _videoLook = videoLook;
        _backgrounds = backgrounds ?? FrameServices.Backgrounds;
        _ownsPresets = presets == null;
        // The picker built here reads Settings through the lambda each time it asks. A saved
        // preset therefore holds the settings current at save time, not at construction.
        _presets = presets ?? new PresetPicker(FrameServices.Presets,
            () => (Settings, _videoLook?.Invoke()));
        if (_ownsPresets)
        {
            // Only an owned picker has its OnPreset set here. A shared one keeps whatever handler
            // its caller gave it.
            _presets.OnPreset = p => PresetChosen?.Invoke(p);
        }
        // ??= leaves any dialog handlers the caller already set on a shared picker in place.
        _presets.AskToSave ??= name => AskToSaveAsync(name);
        _presets.AskToRename ??= p => PresetDialogs.RenameAsync(XamlRoot, _presets.Model, p);
        _presets.AskToDelete ??= p => PresetDialogs.DeleteAsync(XamlRoot, _presets.Model, p);
        _gate = gate ?? Services.Gate;
        _accent = accent ?? PanelLook.Accent;
        PickImageFile = PickImageAsync;
        RequestedTheme = ElementTheme.Dark;

        const double pad = 16;
        var stack = new StackPanel { Padding = new Thickness(pad, pad, pad, pad) };
        var header = new Grid { Height = 28 };
        header.Children.Add(new TextBlock
        {
            Text = "Frame",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(White(0.92)),
        });
        _toggle.HorizontalAlignment = HorizontalAlignment.Right;
        // Without the _applying check, Refresh setting IsOn would call Update and raise Changed
        // for a value that did not come from the user.
        _toggle.Toggled += (_, _) => { if (!_applying) Update(s => s with { Enabled = _toggle.IsOn }); };
        header.Children.Add(_toggle);
        stack.Children.Add(header);
        stack.Children.Add(Gap(24));

        // The presets, above the sections they fill. The menu is rebuilt each time it opens
        stack.Children.Add(Header("Presets", "M5,2.5 H13 V15.5 L9,12.5 L5,15.5 Z"));
        _presetButton.Content = _presetTitle;
        _presetButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        _presetButton.HorizontalContentAlignment = HorizontalAlignment.Left;
        _presetButton.Height = 32;
        AutomationProperties.SetAutomationId(_presetButton, "frame.presets");
        AutomationProperties.SetName(_presetButton, "Presets");
        ToolTipService.SetToolTip(_presetButton, "Saved looks, for screenshots and videos (saved from a video: its pointer, motion blur and shape too)");
        var presetMenu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
        // The menu is rebuilt on every opening, so saved, renamed or deleted looks appear without
        // keeping the items in sync.
        presetMenu.Opening += (_, _) => FillPresetMenu(presetMenu);
        _presetButton.Flyout = presetMenu;
        stack.Children.Add(_presetButton);
        stack.Children.Add(Gap(24));
        _presets.TitleChanged += () => { _presetTitle.Text = _presets.DisplayTitle; };
        _presetTitle.Text = _presets.DisplayTitle;

        if (showcase)
        {
            _body.Children.Add(Header("Showcase", "M3.5,4 H14.5 V12 H3.5 Z M1.5,14 H16.5"));
            _showcaseButton.Content = _showcaseTitle;
            _showcaseButton.HorizontalAlignment = HorizontalAlignment.Stretch;
            _showcaseButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            _showcaseButton.Height = 32;
            AutomationProperties.SetAutomationId(_showcaseButton, "frame.showcase");
            AutomationProperties.SetName(_showcaseButton, "Showcase");
            ToolTipService.SetToolTip(_showcaseButton, "Clap Studio: in a window, a browser, a MacBook, an iPad or a phone");
            var showcaseMenu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft };
            showcaseMenu.Opening += (_, _) => FillShowcaseMenu(showcaseMenu);
            _showcaseButton.Flyout = showcaseMenu;
            _body.Children.Add(_showcaseButton);
            _body.Children.Add(Gap(12));
            _darkRow = Row("Dark", _dark);
            _dark.Toggled += (_, _) => { if (!_applying) Update(s => s with { ShowcaseDark = _dark.IsOn }); };
            _cameraRow = Row("Camera", _camera);
            ToolTipService.SetToolTip(_camera, "The iPhone's Dynamic Island, an Android phone's punch hole");
            _camera.Toggled += (_, _) => { if (!_applying) Update(s => s with { ShowcaseCamera = _camera.IsOn }); };
            AutomationProperties.SetAutomationId(_address, "frame.address");
            AutomationProperties.SetName(_address, "Address bar");
            _address.KeyDown += (_, e) => { if (e.Key == VirtualKey.Enter) AddressChanged(); };
            // Enter and losing focus both commit. AddressChanged ignores an unchanged address, so
            // pressing Enter and then leaving the box commits only once.
            _address.LostFocus += (_, _) => AddressChanged();
            _addressRow = Row("Address", _address, 60);
            _body.Children.Add(_darkRow);
            _body.Children.Add(_cameraRow);
            _body.Children.Add(_addressRow);
            _body.Children.Add(Gap(12));
        }
        else _darkRow = _cameraRow = _addressRow = new Border();

        _body.Children.Add(Header("Background",
            "M9,2 A7,7 0 1 0 9,16 C10.5,16 10.5,14.5 9.5,13.5 C8.5,12.5 9.5,11 11,11 H13 A3,3 0 0 0 16,8 C16,4.5 13,2 9,2 Z",
            "M5.5,8.25 A1,1 0 1 1 5.49,8.25 Z M7.75,5.25 A1,1 0 1 1 7.74,5.25 Z M11,5 A1,1 0 1 1 10.99,5 Z"));
        var gradient = SwatchGrid();
        for (int i = 0; i < FrameBackground.Presets.Count; i++)
        {
            // The lambda captures this copy. Capturing i itself would give every swatch the final
            // value of the loop.
            int index = i;
            var swatch = SwatchButton($"frame.bg.{i}", FrameBackground.PresetNames[i]);
            swatch.Click += (_, _) => Update(s => s with { Background = index });
            _swatches.Add(swatch);
            AddCell(gradient, swatch, i);
        }
        _customSwatch = SwatchButton("frame.bg.custom", "Custom colour");
        _customSwatch.Click += (_, _) => OpenColorPicker();
        AddCell(gradient, _customSwatch, FrameBackground.Presets.Count);
        _body.Children.Add(gradient);

        _body.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(0, 12, 0, 12),
            Background = new SolidColorBrush(White(0.08)),
        });
        var images = SwatchGrid();
        for (int i = 0; i < 5; i++)
        {
            int index = i;
            var swatch = SwatchButton($"frame.bg.image{i + 1}", $"Image {i + 1}");
            // Bundled image i is stored as Background 100 + i; Refresh tests the same encoding
            // when it marks the chosen tile.
            swatch.Click += (_, _) => Update(s => s with { Background = 100 + index });
            _imageSwatches.Add(swatch);
            AddCell(images, swatch, i);
        }
        _uploadSwatch = SwatchButton("frame.bg.upload", "Your own image");
        _uploadSwatch.Click += async (_, _) => await PickCustomImage();
        // The upload tile takes cell 5, after the five bundled images, which fills the six-wide
        // row.
        AddCell(images, _uploadSwatch, 5);
        _body.Children.Add(images);
        _body.Children.Add(Gap(24));

        _body.Children.Add(Header("Layout",
            "M3,3 H15 V15 H3 Z",
            null,
            dashed: true));
        // The first two sliders belong to Layout and the rest to Shadow, so the order of
        // FramePanelLayout.Sliders decides which section each slider appears in.
        foreach (var spec in FramePanelLayout.Sliders.Take(2)) _body.Children.Add(SliderRow(spec));

        _body.Children.Add(Gap(12));
        _body.Children.Add(Header("Shadow",
            "M9,2.5 A6.5,6.5 0 1 1 8.99,2.5 Z",
            "M9,2.5 A6.5,6.5 0 0 0 9,15.5 Z"));
        foreach (var spec in FramePanelLayout.Sliders.Skip(2)) _body.Children.Add(SliderRow(spec));

        stack.Children.Add(_body);
        // Scrolls without a visible bar
        var scroller = new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        _scroll = scroller;
        // On a card of its own, or flat in the host's content
        if (surface)
        {
            var card = PanelLook.Card(14);
            card.Child = scroller;
            Content = card;
        }
        else
        {
            Content = scroller;
        }
        Width = 248;
        AutomationProperties.SetAutomationId(this, "frame.panel");
        AutomationProperties.SetName(this, "Frame");
        Refresh();
    }

    protected override AutomationPeer OnCreateAutomationPeer()
        => new FrameworkElementAutomationPeer(this);

    static ToggleSwitch Switch(string id, string name)
    {
        var toggle = MacControls.PanelSwitch(new ToggleSwitch());
        AutomationProperties.SetAutomationId(toggle, id);
        AutomationProperties.SetName(toggle, name);
        return toggle;
    }

    static FrameworkElement Gap(double h) => new Border { Height = h };

    static TextBlock Label(string text) => new()
    {
        Text = text,
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = new SolidColorBrush(White(0.62)),
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// <summary>A section's header: a small glyph and an uppercase caption. A dashed header draws its glyph's last path dashed</summary>
    static FrameworkElement Header(string text, string glyph, string fill = null, bool dashed = false)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, Height = 14, Margin = new Thickness(0, 0, 0, 10) };
        var art = PanelLook.Glyph(glyph, fill, 18, 1.6);
        // Applies only when the glyph is a Panel whose last child is a Path; any other shape of
        // glyph is left solid.
        if (dashed && art is Panel dashes && dashes.Children[dashes.Children.Count - 1] is Path stroke) stroke.StrokeDashArray = new() { 2, 1.5 };
        PanelLook.Tint(art, White(0.36));
        row.Children.Add(new Viewbox { Width = 12, Height = 12, Child = art });
        row.Children.Add(new TextBlock
        {
            Text = text.ToUpperInvariant(),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            CharacterSpacing = 40,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(White(0.36)),
        });
        return row;
    }

    /// <summary>A label and its control. Without a label width, the control sits at the right at its natural width</summary>
    static FrameworkElement Row(string label, FrameworkElement control, double? labelWidth = null)
    {
        var grid = new Grid { Height = 28, Margin = new Thickness(0, 0, 0, 12) };
        // With a label width, the label column is fixed and the control takes the rest. Without
        // one, the label takes the star width and the control column is Auto.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = labelWidth is { } width ? new GridLength(width) : new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = labelWidth is null ? GridLength.Auto : new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(Label(label));
        Grid.SetColumn(control, 1);
        if (labelWidth is null) control.HorizontalAlignment = HorizontalAlignment.Right;
        grid.Children.Add(control);
        return grid;
    }

    // Swatches sit six to a row on a canvas
    static double Cell => FramePanelLayout.SwatchSide + 6;
    static double Pitch => FramePanelLayout.SwatchSide + 6;

    static Canvas SwatchGrid() => new() { Margin = new Thickness(-3, -3, 0, 0) };

    static void AddCell(Canvas grid, Button b, int i)
    {
        // Index i goes to column i % 6 and row i / 6. For example, i = 7 lands at column 1, row 1,
        // that is one Pitch across and one Pitch down.
        Canvas.SetLeft(b, (i % 6) * Pitch);
        Canvas.SetTop(b, (i / 6) * Pitch);
        grid.Children.Add(b);
        // Rows rounded up from the child count. With 7 children there are 2 rows, so the height is
        // Pitch + Cell - 3; the -3 matches the canvas's negative top margin.
        int rows = (grid.Children.Count + 6 - 1) / 6;
        grid.Height = (rows - 1) * Pitch + Cell - 3;
    }

    /// <summary>A square button with no chrome, its name as its tooltip.</summary>
    static Button SwatchButton(string id, string name)
    {
        var button = PlainButton(id, name);
        button.Width = button.Height = Cell;
        ToolTipService.SetToolTip(button, name);
        return button;
    }

    FrameworkElement SliderRow(FrameSlider spec)
    {
        // Two rows: the name and its reading above, the slider below
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(16) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(Label(spec.Name));
        var value = new TextBlock
        {
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(White(0.42)),
            FontFamily = new("Segoe UI Variable Text"),
        };
        grid.Children.Add(value);
        var slider = MacControls.PanelSlider(new Slider
        {
            Minimum = spec.Min,
            Maximum = spec.Max,
            StepFrequency = spec.Whole ? 1 : (spec.Max - spec.Min) / 1000,
            IsThumbToolTipEnabled = false,
            // Tighter above and below than the control's own spacing
            Margin = new Thickness(0, -2, 0, -6),
        });
        AutomationProperties.SetAutomationId(slider, "frame." + spec.Id);
        AutomationProperties.SetName(slider, spec.Name);
        Grid.SetRow(slider, 1);
        grid.Children.Add(slider);
        // Where a drag of this slider begins and ends
        slider.AddHandler(UIElement.PointerPressedEvent,
            new PointerEventHandler((_, _) => { _dragging = slider; _draggedYet = false; }), true);
        slider.AddHandler(UIElement.PointerReleasedEvent,
            new PointerEventHandler((_, _) => EndGesture(slider)), true);
        slider.AddHandler(UIElement.PointerCaptureLostEvent,
            new PointerEventHandler((_, _) => EndGesture(slider)), true);
        slider.ValueChanged += (_, e) =>
        {
            // The reading updates before the _applying check, so it also follows values that
            // Refresh writes.
            value.Text = spec.Format(e.NewValue);
            if (_applying) return;
            // A change with no press in progress, such as from the keyboard, always reports
            // continuing = false.
            bool continuing = _dragging == slider && _draggedYet;
            if (_dragging == slider) _draggedYet = true;
            // The slider's value is converted by the layout before it is set
            Update(s => spec.Set(s, FramePanelLayout.Value(spec, e.NewValue)), continuing);
        };
        _sliders.Add((spec, slider, value));
        return grid;
    }

    /// <summary>Ends the drag this slider began</summary>
    void EndGesture(Slider slider)
    {
        if (_dragging == slider) _dragging = null;
    }

    void Update(Func<FrameSettings, FrameSettings> change, bool continuing = false)
    {
        // Settings is replaced and the controls refreshed before Changed fires, so listeners that
        // read the panel see it consistent with the settings they are given.
        Settings = change(Settings);
        Refresh();
        Changed?.Invoke(Settings, continuing);
    }

    /// <summary>Replaces the settings the controls show, without raising Changed</summary>
    public void Apply(FrameSettings s)
    {
        Settings = s;
        Refresh();
    }

    /// <summary>Commits the address when Enter or focus-loss arrives, unless it is unchanged</summary>
    void AddressChanged()
    {
        var site = FramePanelLayout.Address(_address.Text);
        // The address is normalised before the comparison, so text that normalises to the current
        // address raises no change.
        if (site == Settings.Address || _applying) return;
        Update(s => s with { Address = site });
    }

    void Refresh()
    {
        _applying = true;
        try
        {
            _toggle.IsOn = Settings.Enabled;
            _showcaseTitle.Text = PresetsModel.ShowcaseLabel(Settings.Showcase);
            _dark.IsOn = Settings.ShowcaseDark;
            _camera.IsOn = Settings.ShowcaseCamera;
            // The box is not overwritten while it has focus, so a Refresh caused by another change
            // does not wipe what the user is typing.
            if ((XamlRoot == null ? null : FocusManager.GetFocusedElement(XamlRoot)) != _address) _address.Text = Settings.Address;
            (bool dark, bool phone, bool real) = FramePanelLayout.ShowcaseOptions(Settings);
            _darkRow.Visibility = dark ? Visibility.Visible : Visibility.Collapsed;
            _cameraRow.Visibility = phone ? Visibility.Visible : Visibility.Collapsed;
            _addressRow.Visibility = real ? Visibility.Visible : Visibility.Collapsed;
            // A disabled frame only dims the controls. They stay usable and still edit the
            // settings.
            _body.Opacity = Settings.Enabled ? 1 : 0.4;
            for (int i = 0; i < _swatches.Count; i++)
            {
                _swatches[i].Content = SwatchFace(GradientFill(FrameBackground.Presets[i]), Settings.Background == i);
            }
            _customSwatch.Content = CustomFace(Settings.Background == CustomBackground);
            for (int i = 0; i < _imageSwatches.Count; i++)
            {
                _imageSwatches[i].Content = SwatchFace(ImageFill(_backgrounds.PresetFile(i)), Settings.Background == 100 + i);
            }
            _uploadSwatch.Content = UploadFace(Settings.Background == CustomImageBackground);

            foreach (var (spec, slider, value) in _sliders)
            {
                slider.Value = spec.Get(Settings);
                value.Text = spec.Format(slider.Value);
            }

            // Screen readers hear which swatch is chosen
            SetStatus(_swatches, i => Settings.Background == i);
            SetStatus(_imageSwatches, i => Settings.Background == 100 + i);
            AutomationProperties.SetItemStatus(_customSwatch, Settings.Background == CustomBackground ? "on" : "off");
            AutomationProperties.SetItemStatus(_uploadSwatch, Settings.Background == CustomImageBackground ? "on" : "off");
        }
        finally
        {
            // Cleared in finally, so an exception while writing a control cannot leave every
            // handler muted.
            _applying = false;
        }
        // Lets the preset picker follow the new settings
        _presets.Refresh();
    }

    static void SetStatus(List<Button> buttons, Func<int, bool> on)
    {
        for (int i = 0; i < buttons.Count; i++) AutomationProperties.SetItemStatus(buttons[i], on(i) ? "on" : "off");
    }

    static Brush GradientFill(IReadOnlyList<SrgbColor> colors)
    {
        // A single colour is drawn as a solid fill.
        if (colors.Count <= 1) return new SolidColorBrush(Ink.C(colors[0]));
        var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        brush.GradientStops.Add(new GradientStop { Color = Ink.C(colors[0]), Offset = 0 });
        // Only the first and last colours are drawn, as a diagonal from the top left to the bottom
        // right.
        brush.GradientStops.Add(new GradientStop { Color = Ink.C(colors[^1]), Offset = 1 });
        return brush;
    }

    /// <summary>An image file as a swatch's fill, decoded small; null when there is none</summary>
    static Brush ImageFill(string file)
        => file == null ? null : new ImageBrush
        {
            ImageSource = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(file)) { DecodePixelWidth = 96 },
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        };

    FrameworkElement SwatchFace(Brush fill, bool selected)
    {
        var grid = new Grid();
        grid.Children.Add(new Border
        {
            Margin = new Thickness(3),
            CornerRadius = new CornerRadius(7),
            Background = fill ?? new SolidColorBrush(White(0.06)),
            // A faint edge on every tile, under the ring
            BorderBrush = new SolidColorBrush(White(0.15)),
            BorderThickness = new Thickness(0.5),
        });
        if (selected) grid.Children.Add(Ring());
        grid.Width = grid.Height = Cell;
        return grid;
    }

    /// <summary>The selection's ring, in the accent colour.</summary>
    Border Ring() => new()
    {
        Margin = new Thickness(1),
        CornerRadius = new CornerRadius(9),
        BorderBrush = new SolidColorBrush(_accent),
        BorderThickness = new Thickness(2),
    };

    /// <summary>The current custom colour, with a small colour wheel over it.</summary>
    UIElement CustomFace(bool selected)
    {
        var grid = (Grid)SwatchFace(new SolidColorBrush(Ink.C(FrameBackground.CustomColor(Settings))), selected);
        var wheel = new Canvas { Width = 14, Height = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < 24; i++)
        {
            // Each sector spans 15 degrees plus 0.03 radians, so neighbouring sectors overlap
            // slightly and no seam shows between them.
            double a0 = i * 2 * Math.PI / 24, a1 = (i + 1) * 2 * Math.PI / 24 + 0.03;
            var sector = new PathFigure { StartPoint = new Point(7, 7), IsClosed = true };
            sector.Segments.Add(new LineSegment { Point = new Point(7 + 7 * Math.Cos(a0), 7 - 7 * Math.Sin(a0)) });
            sector.Segments.Add(new ArcSegment { Point = new Point(7 + 7 * Math.Cos(a1), 7 - 7 * Math.Sin(a1)), Size = new Size(7, 7) });
            wheel.Children.Add(new Path
            {
                Data = new PathGeometry { Figures = [sector] },
                Fill = new SolidColorBrush(Ink.C(ColorPickerModel.FromHsb((double)i / 24, 0.75, 1))),
            });
        }
        grid.Children.Add(wheel);
        grid.Children.Add(new Ellipse
        {
            Width = 15.5,
            Height = 15.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Stroke = new SolidColorBrush(Color.FromArgb(0x59, 0, 0, 0)),
            StrokeThickness = 1.5,
        });
        return grid;
    }

    /// <summary>The last tile: the chosen photo added to the row, or the tile that adds one.</summary>
    UIElement UploadFace(bool selected)
    {
        string file = _backgrounds.Images.FileFor(Settings);
        if (file != null)
        {
            return SwatchFace(ImageFill(file), selected);
        }
        // No photo yet: a tile with a plus that adds one
        var grid = new Grid { Width = Cell, Height = Cell };
        grid.Children.Add(new Border
        {
            Margin = new Thickness(3),
            CornerRadius = new CornerRadius(7),
            Background = new SolidColorBrush(White(0.06)),
            BorderBrush = new SolidColorBrush(White(0.16)),
            BorderThickness = new Thickness(1),
        });
        grid.Children.Add(new FontIcon
        {
            Glyph = "\uE710",
            FontSize = 11,
            Foreground = new SolidColorBrush(White(0.6)),
        });
        if (selected) grid.Children.Add(Ring());
        return grid;
    }

    /// <summary>The Showcase menu, rebuilt each time it opens, with the current showcase checked.</summary>
    void FillShowcaseMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        foreach (var kind in FrameSettings.OfferedShowcases)
        {
            var picked = kind;
            var item = new RadioMenuFlyoutItem
            {
                Text = PresetsModel.ShowcaseLabel(kind),
                GroupName = "showcase",
                IsChecked = Settings.Showcase == kind,
            };
            AutomationProperties.SetAutomationId(item, "frame.showcase." + FrameSettings.RawValue(kind));
            item.Click += (_, _) =>
            {
                // The mockups are paid for; when the gate says no, the controls are put back to the settings
                if (picked != FrameSettings.ShowcaseKind.None && !_gate.Check(LicenceFeature.Studio))
                {
                    Refresh();
                    return;
                }
                // Choosing any mockup turns the frame on. Choosing None keeps whatever Enabled
                // was.
                Update(s => s with { Showcase = picked, Enabled = picked != FrameSettings.ShowcaseKind.None || s.Enabled });
            };
            menu.Items.Add(item);
        }
    }

    /// <summary>The Presets dropdown, rebuilt each time it opens: the saved looks first, the current one checked, then the commands.
    /// Destructive entries are drawn in colour.</summary>
    void FillPresetMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        var (items, well, choose) = _presets.Menu();
        // Saved looks are the items before the first separator or the Save as entry. Only these
        // are checkable, and well marks the current one.
        int savedCount = items.TakeWhile(i => !i.IsSeparator && i.Title != "Save as Preset…").Count();
        for (int i = 0; i < items.Count; i++)
        {
            // The copy of the loop variable is what the Click lambda captures, so each entry
            // passes its own index to choose.
            int index = i;
            var item = items[i];
            if (item.IsSeparator) { menu.Items.Add(new MenuFlyoutSeparator()); continue; }
            // The looks before Save as are checkable; the commands from there on are plain items
            MenuFlyoutItem entry = i < savedCount
                ? new ToggleMenuFlyoutItem { Text = item.Title, IsChecked = i == well }
                : new MenuFlyoutItem { Text = item.Title };
            if (item.Destructive) entry.Foreground = new SolidColorBrush(Ink.C(EditorPalette.Colors[0]));
            AutomationProperties.SetAutomationId(entry, $"frame.presets.{index}");
            entry.Click += (_, _) => choose(index);
            menu.Items.Add(entry);
        }
    }

    /// <summary>The colour picker, opened at the custom swatch. Opening it selects the custom colour, so each change the picker sends
    /// is already the backdrop's.</summary>
    void OpenColorPicker()
    {
        // The custom colour is selected before the picker opens, so its swatch shows the ring at
        // once. Every change the picker sends sets the custom colour again as well.
        Update(s => s with { Background = CustomBackground });
        _picker = ColorPickerView.Show(
            _customSwatch,
            FrameBackground.CustomColor(Settings),
            (c, continuing) => Update(
                s => s with { Background = CustomBackground, Custom = [c.R, c.G, c.B, 1] },
                continuing),
            () => _picker = null);
    }

    /// <summary>Closes the colour picker, and disposes of the preset picker when this panel built it.</summary>
    public void Release()
    {
        _picker?.Hide();
        _picker = null;
        // A shared picker is left for its owner to dispose of.
        if (_ownsPresets) _presets.Dispose();
    }

    async Task AskToSaveAsync(string suggested)
    {
        string detail = _videoLook != null
            ? "This video’s frame, pointer, motion blur and shape. On a screenshot, only its frame."
            : "Its background, padding, corners, shadow and showcase, for screenshots and videos.";
        string name = await PresetDialogs.AskNameAsync(XamlRoot, "Save as Preset", detail, suggested, "Save");
        if (name != null) _presets.SavePreset(name);
    }

    /// <summary>Asks Windows for an image file with the window's own picker; null when the panel has no window or nothing is
    /// picked</summary>
    async Task<string> PickImageAsync()
    {
        // Without a window id the picker cannot open, so the result is treated as nothing picked.
        if (XamlRoot?.ContentIslandEnvironment?.AppWindowId is not { } windowId) return null;
        var picker = new FileOpenPicker(windowId)
        {
            SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            CommitButtonText = "Use as Background",
        };
        // File types are added with a leading dot, the form the picker's filter expects.
        foreach (var extension in Clap.Core.ImageFiles.Extensions) picker.FileTypeFilter.Add("." + extension);
        return (await picker.PickSingleFileAsync())?.Path;
    }

    /// <summary>The upload tile. When a photo of the user's own is there but not selected, it selects it; otherwise it asks for a new
    /// one and adds it to the library</summary>
    async Task PickCustomImage()
    {
        // When the user already has a photo and it is not selected, the first click selects it. A
        // click on it once it is selected asks for a new one.
        if (_backgrounds.Images.FileFor(Settings) != null && Settings.Background != CustomImageBackground)
        {
            Update(s => s with { Background = CustomImageBackground });
            return;
        }
        // A null PickImageFile, or a picker that returns null, counts as a cancel and leaves the
        // settings unchanged.
        if (await (PickImageFile?.Invoke() ?? Task.FromResult<string>(null)) is not { } path) return;

        // Added to the library off the UI thread
        string name = await Task.Run(() => _backgrounds.Add(path));
        if (name == null)
        {
            CaptureService.Notice?.Invoke("Couldn’t use that image", "Clap couldn’t read it as an image");
            return;
        }
        // The await resumes on the UI thread, so Update can touch the controls here.
        Update(s => s with { Background = CustomImageBackground, CustomImage = name });
    }

    // For the tests
    public void OpenColorPickerForTests() => OpenColorPicker();
    public void ScrollForTests(double offset) => _scroll.ChangeView(null, offset, null, true);
    public void ChangeForTests(FrameSettings s, bool continuing = false) => Update(_ => s, continuing);

    /// <summary>Chooses a photo by path, as the file picker's answer would supply; false when Clap could not read it as one</summary>
    public bool UseImageForTests(string path)
    {
        // Runs on the calling thread, unlike the picker path, so tests get their result
        // synchronously.
        string name = _backgrounds.Add(path);
        if (name == null) return false;
        Update(s => s with { Background = CustomImageBackground, CustomImage = name });
        return true;
    }
}
