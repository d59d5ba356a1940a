using Clap.Core;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Clap.App.RecordingEditorUI;

/// <summary>
/// The side panel's inspector: a tab row from <see cref="RecordingInspector.ShownTabs"/> and the current
/// tab's controls. Each control is made from the inspector's own (a <see cref="RecordingInspector.SliderRow"/>,
/// an <see cref="RecordingInspector.Item"/> as a switch, button or note, a <see cref="RecordingInspector.Segments"/>)
/// and calls its action; <see cref="Show"/> writes the inspector's values, hidden and enabled states back into
/// them. The Frame tab is the window's frame panel.
/// </summary>
internal sealed class InspectorView
{
    public Grid View { get; } = new();

    readonly RecordingInspector _inspector;
    readonly PanelKit.Segments _tabs;
    readonly Dictionary<RecordingInspector.Tab, FrameworkElement> _pages = [];
    readonly List<Action> _shows = [];
    readonly StackPanel _keyframes = new() { Padding = new Thickness(0, WebcamKeyframeList.Inset, 0, WebcamKeyframeList.Inset) };
    IReadOnlyList<WebcamKeyframeList.Row> _keyframesShown = [];
    /// <summary>Set while <see cref="Show"/> writes into the controls, so their change events don't act.</summary>
    bool _showing;
    /// <summary>The slider being dragged, and whether it has moved yet: its first change starts an
    /// undo step, the later ones continue it.</summary>
    Slider? _dragging;
    bool _draggedYet;

    public InspectorView(RecordingInspector inspector, FrameworkElement framePanel)
    {
        _inspector = inspector;
        var i = inspector;
        var tabs = i.ShownTabs;
        _tabs = new PanelKit.Segments(tabs.Select(RecordingInspector.Title).ToList(), "recordingEditor.tab");
        _tabs.View.Margin = new Thickness(PanelKit.Margin, PanelKit.Margin, PanelKit.Margin, 0);
        _tabs.Chosen += k => { i.TabChosen(tabs[k]); Show(); };

        Page(RecordingInspector.Tab.Timeline,
            Note(i.AddNote),
            Slider(i.Depth, "depth", i.SetDepth),
            Switch(i.Follow, "follow", _ => i.ToggleFollow()),
            Note(i.AreaNote),
            Button(i.DeleteButton, "deleteZoom", i.PressDeleteZoom),
            Choice(i.SlowSpeed, "slowSpeed", i.ChooseSlowSpeed),
            Note(i.SlowNote),
            Note(i.SlowLimitNote),
            Button(i.SlowDelete, "deleteSlowMo", i.PressDeleteSlowMo),
            Button(i.ResetButton, "resetZooms", i.PressResetZooms),
            PanelKit.Header("Motion blur"),
            Slider(i.Blur, "blur", i.SetBlur),
            i.VoiceLevel is null ? null : PanelKit.Header("Sound"),
            Slider(i.VoiceLevel, "voice", i.SetVoiceLevel),
            Slider(i.SystemLevel, "system", i.SetSystemLevel));
        Page(RecordingInspector.Tab.Pointer,
            Switch(i.Hide, "hide", i.SetHidden),
            Slider(i.Size, "pointerSize", i.SetPointerSize),
            Slider(i.Smoothing, "smoothing", i.SetSmoothing),
            Switch(i.Idle, "idle", i.SetHidesWhenIdle),
            Switch(i.Effect, "clickEffect", i.SetClickEffect),
            Switch(i.Ripple, "clickRipple", i.SetClickRipple),
            Switch(i.Arrow, "arrow", i.SetAlwaysArrow),
            Note(i.PointerNote));
        if (i.WebcamShown is not null)
        {
            // Pop out looks for the person first: the switch shows it waiting, then how it went.
            async void PopOut(bool on) { var finding = i.SetPopOut(on); Show(); await finding; Show(); }
            var placeNote = PanelKit.Note(RecordingInspector.WebcamPlaceNote);
            _shows.Add(() => placeNote.Text = i.WebcamAnimate!.IsOn ? RecordingInspector.WebcamMotionNote : RecordingInspector.WebcamPlaceNote);
            Page(RecordingInspector.Tab.Camera,
                Switch(i.WebcamShown, "webcamShown", i.SetWebcamShown),
                Choice(i.WebcamShape, "webcamShape", i.ChooseWebcamShape),
                Slider(i.WebcamSize, "webcamSize", i.SetWebcamSize),
                Switch(i.WebcamRing, "webcamRing", i.SetWebcamRing),
                Switch(i.WebcamShadow, "webcamShadow", i.SetWebcamShadow),
                Switch(i.WebcamMirror, "webcamMirror", i.SetWebcamMirror),
                Switch(i.WebcamPopOut, "popOut", PopOut),
                Slider(i.WebcamRise, "webcamRise", i.SetWebcamRise),
                Slider(i.WebcamZoom, "webcamZoom", i.SetWebcamZoom),
                Switch(i.WebcamAnimate, "animate", i.SetAnimate),
                Slider(i.WebcamGlide, "glide", i.SetGlide),
                _keyframes,
                placeNote);
        }
        _pages[RecordingInspector.Tab.Frame] = framePanel;

        var host = new Grid();
        foreach (var page in _pages.Values) host.Children.Add(page);
        View.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        View.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        View.Children.Add(_tabs.View);
        Grid.SetRow(host, 1);
        View.Children.Add(host);
        Show();
    }

    /// <summary>The inspector as it stands: the current tab, and every control's value and state.</summary>
    public void Show()
    {
        _showing = true;
        var current = _inspector.CurrentTab;
        _tabs.Select(_inspector.ShownTabs.ToList().IndexOf(current));
        foreach (var (tab, page) in _pages) page.Visibility = tab == current ? Visibility.Visible : Visibility.Collapsed;
        foreach (var show in _shows) show();
        ShowKeyframes();
        _showing = false;
    }

    /// <summary>Write-only: every tab's page usable, or frozen (the Frame panel among them) while saving.</summary>
    public bool IsEnabled { set { foreach (var page in _pages.Values) if (page is Control control) control.IsEnabled = value; } }

    void Page(RecordingInspector.Tab tab, params FrameworkElement?[] rows)
    {
        var stack = new StackPanel { Spacing = PanelKit.RowGap, Padding = new Thickness(PanelKit.Padding) };
        foreach (var row in rows) if (row is not null) stack.Children.Add(row);
        _pages[tab] = new ScrollViewer { Content = stack, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>Keeps <paramref name="view"/> hidden and <paramref name="enabled"/> usable as
    /// <paramref name="control"/> says, and its value shown.</summary>
    void Follows(RecordingInspector.Control control, FrameworkElement view, Control? enabled, Action value) => _shows.Add(() =>
    {
        view.Visibility = control.IsHidden ? Visibility.Collapsed : Visibility.Visible;
        if (enabled is not null) enabled.IsEnabled = control.IsEnabled;
        value();
    });

    static string Id(string name) => "recordingEditor.inspector." + name;

    /// <summary>A slider over the row's range: the panel's slider runs 0–1, mapped onto Min–Max.</summary>
    FrameworkElement? Slider(RecordingInspector.SliderRow? row, string name, Action<double, bool> set)
    {
        if (row is null) return null;
        var ui = new PanelKit.SliderRow(row.Name, Id(name));
        var slider = ui.Slider;
        double Span() => Math.Max(row.Max - row.Min, 1e-9);
        slider.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => { _dragging = slider; _draggedYet = false; }), true);
        var ended = new PointerEventHandler((_, _) => { if (_dragging == slider) _dragging = null; });
        slider.AddHandler(UIElement.PointerReleasedEvent, ended, true);
        slider.AddHandler(UIElement.PointerCaptureLostEvent, ended, true);
        slider.ValueChanged += (_, e) =>
        {
            if (_showing) return;
            var continuing = _dragging == slider && _draggedYet;
            if (_dragging == slider) _draggedYet = true;
            set(row.Min + e.NewValue * Span(), continuing);
            Show();
        };
        Follows(row, ui.View, slider, () => { slider.Value = (row.Value - row.Min) / Span(); ui.ValueLabel.Text = row.Text; });
        return ui.View;
    }

    FrameworkElement? Switch(RecordingInspector.Item? item, string name, Action<bool> set)
    {
        if (item is null) return null;
        var ui = new PanelKit.SwitchRow(item.Title, Id(name));
        ui.Switch.Toggled += (_, _) => { if (_showing) return; set(ui.Switch.IsOn); Show(); };
        Follows(item, ui.View, ui.Switch, () => ui.Switch.IsOn = item.IsOn);
        return ui.View;
    }

    FrameworkElement? Button(RecordingInspector.Item? item, string name, Action press)
    {
        if (item is null) return null;
        var button = PanelKit.TextButton(item.Title, Id(name));
        button.Click += (_, _) => { press(); Show(); };
        Follows(item, button, button, () => button.Content = item.Title);
        return button;
    }

    FrameworkElement? Note(RecordingInspector.Item? item)
    {
        if (item is null) return null;
        var note = PanelKit.Note(item.Title);
        Follows(item, note, null, () => note.Text = item.Title);
        return note;
    }

    FrameworkElement? Choice(RecordingInspector.Segments? segments, string name, Action<int> choose)
    {
        if (segments is null) return null;
        var ui = new PanelKit.Segments(segments.Labels, Id(name));
        ui.Chosen += k => { choose(k); Show(); };
        Follows(segments, ui.View, null, () => { ui.Select(segments.SelectedSegment); ui.IsEnabled = segments.IsEnabled; });
        return ui.View;
    }

    /// <summary>The moving camera's keyframes, one row each: pressing it goes to its moment, its
    /// button takes it out. Rebuilt only when the rows change.</summary>
    void ShowKeyframes()
    {
        var rows = _inspector.WebcamKeyframes;
        _keyframes.Height = WebcamKeyframeList.Height(rows.Count);
        if (rows.SequenceEqual(_keyframesShown)) return;
        _keyframesShown = rows;
        _keyframes.Children.Clear();
        for (var k = 0; k < rows.Count; k++)
        {
            var index = k;
            var row = rows[k];
            var go = PanelKit.TextButton(row.TimeText + " · " + row.Place, Id($"keyframe.{k}"));
            go.FontWeight = row.Current ? FontWeights.SemiBold : FontWeights.Normal;
            AutomationProperties.SetName(go, row.AccessibilityLabel);
            go.Click += (_, _) => { _inspector.SelectKeyframe(index); Show(); };
            var remove = PanelKit.IconButton("\uE711", row.RemoveLabel, Id($"keyframe.{k}.remove"));
            remove.Click += (_, _) => { _inspector.RemoveKeyframe(index); Show(); };
            var line = new Grid { Height = WebcamKeyframeList.RowHeight, ColumnSpacing = 4 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.Children.Add(go);
            Grid.SetColumn(remove, 1);
            line.Children.Add(remove);
            _keyframes.Children.Add(line);
        }
    }
}
