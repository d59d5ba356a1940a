using Clap.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

namespace Clap.App.RecordingEditorUI;

/// <summary>The clip bar in the play row: split and slow-mo at the playhead, the speed of the selected
/// clips or slow-mo, their sound, their delete, and the video's shape. Each shows the editor's
/// <see cref="RecordingEditor.ClipBar"/> (its enabled flags and tips) and calls its action.</summary>
internal sealed class ClipBar
{
    public StackPanel View { get; } = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };

    readonly RecordingEditor _editor;
    readonly Button _split = PanelKit.IconButton("\uE8C6", "Split at the Playhead (S)", "recordingEditor.split");
    readonly Button _slowMo = PanelKit.IconButton("\uE916", "Slow-mo at the Playhead (M)", "recordingEditor.slowMo");
    readonly DropDownButton _speed = new() { Height = PanelKit.ControlHeight, FontSize = 12, Padding = new Thickness(8, 0, 8, 0) };
    readonly ToggleButton _mute = PanelKit.IconToggle("\uE74F", "Mute", "recordingEditor.mute");
    readonly Button _delete = PanelKit.IconButton("\uE74D", "Delete", "recordingEditor.deleteClip");
    readonly DropDownButton _shape = new() { Height = PanelKit.ControlHeight, FontSize = 12, Padding = new Thickness(8, 0, 8, 0) };

    public ClipBar(RecordingEditor editor)
    {
        _editor = editor;
        _split.Click += (_, _) => editor.SplitTapped();
        _slowMo.Click += (_, _) => editor.SlowMoTapped();
        // A toggle flips itself: it is set back to what the edit says.
        _mute.Click += (_, _) => { editor.MuteTapped(); Show(); };
        _delete.Click += (_, _) => editor.DeleteClipTapped();
        // The menus are filled as they open, from the state then.
        _speed.Flyout = Menu(() => editor.ClipBar.SpeedItems, () => editor.ClipBar.SelectedSpeed, editor.SpeedChosen);
        _shape.Flyout = Menu(() => VideoShapes.AllCases.Select(VideoShapes.Label).ToList(), () => editor.ShapeIndex, editor.ShapeChosen);
        AutomationProperties.SetAutomationId(_speed, "recordingEditor.speed");
        AutomationProperties.SetAutomationId(_shape, "recordingEditor.shape");
        ToolTipService.SetToolTip(_shape, "The video’s shape");
        foreach (var control in new FrameworkElement[] { _split, _slowMo, _speed, _mute, _delete, _shape }) View.Children.Add(control);
        Show();
    }

    static MenuFlyout Menu(Func<IReadOnlyList<string>> items, Func<int> selected, Action<int> chosen)
    {
        var menu = new MenuFlyout();
        menu.Opening += (_, _) =>
        {
            menu.Items.Clear();
            var titles = items();
            for (var k = 0; k < titles.Count; k++)
            {
                var index = k;
                var item = new ToggleMenuFlyoutItem { Text = titles[k], IsChecked = k == selected() };
                item.Click += (_, _) => chosen(index);
                menu.Items.Add(item);
            }
        };
        return menu;
    }

    static void Tip(FrameworkElement control, string tip)
    {
        ToolTipService.SetToolTip(control, tip);
        AutomationProperties.SetName(control, tip);
    }

    /// <summary>The bar as the editor's state has it now.</summary>
    public void Show()
    {
        var state = _editor.ClipBar;
        _split.IsEnabled = state.SplitEnabled;
        _slowMo.IsEnabled = state.SlowMoEnabled;
        _speed.Content = state.SelectedSpeedTitle;
        _speed.IsEnabled = state.SpeedEnabled;
        Tip(_speed, state.SpeedToolTip);
        _mute.IsChecked = state.Muted;
        _mute.IsEnabled = state.MuteEnabled;
        Tip(_mute, state.MuteToolTip);
        _delete.IsEnabled = state.DeleteEnabled;
        Tip(_delete, state.DeleteToolTip);
        _shape.Content = _editor.ShapeTitle;
        _shape.IsEnabled = !_editor.IsSaving;
    }
}
