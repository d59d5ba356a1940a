using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Clap.App.Editor;

/// <summary>
/// The few controls the panels and dialogs dress alike: the default action in the accent colour,
/// and switches and sliders in it, the switches without WinUI's "On"/"Off" words beside them
/// (the rows carry their own labels). Each takes the control, dresses it, and hands it back.
/// </summary>
public static class MacControls
{
    /// <summary>The system accent, or Clap's blue where the OS publishes none.</summary>
    public static Brush AccentBrush => new SolidColorBrush(PanelLook.Accent);

    static Style? Resource(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var style) == true ? style as Style : null;

    /// <summary>The default action: WinUI's accent button style.</summary>
    public static Button AccentButton(Button button)
    {
        if (Resource("AccentButtonStyle") is { } style) button.Style = style;
        return button;
    }

    /// <summary>A dialog's primary button as the accent one.</summary>
    public static ContentDialog AccentButtons(ContentDialog dialog)
    {
        if (Resource("AccentButtonStyle") is { } style) dialog.PrimaryButtonStyle = style;
        return dialog;
    }

    /// <summary>The editors' question about unsaved edits: Save (the accent, and Enter), Don't
    /// Save, or Cancel, or the three <paramref name="buttons"/> given in that order.</summary>
    public static Task<ContentDialogResult> AskToSave(XamlRoot root, string title, string detail, IReadOnlyList<string>? buttons = null)
    {
        buttons ??= ["Save", "Don’t Save", "Cancel"];
        var dialog = new ContentDialog
        {
            Title = title,
            Content = detail,
            PrimaryButtonText = buttons[0],
            SecondaryButtonText = buttons[1],
            CloseButtonText = buttons[2],
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root,
            RequestedTheme = ElementTheme.Dark,
        };
        return AccentButtons(dialog).ShowAsync().AsTask();
    }

    /// <summary>A switch in the editors' floating panels: no words, the accent when on.</summary>
    public static ToggleSwitch PanelSwitch(ToggleSwitch toggle)
    {
        Bare(toggle);
        var accent = AccentBrush;
        foreach (var key in new[] { "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver", "ToggleSwitchFillOnPressed" })
            toggle.Resources[key] = accent;
        return toggle;
    }

    /// <summary>A switch in a settings row, beside its own On/Off label.</summary>
    public static ToggleSwitch SettingsSwitch(ToggleSwitch toggle) => Bare(toggle);

    static ToggleSwitch Bare(ToggleSwitch toggle)
    {
        toggle.OnContent = null;
        toggle.OffContent = null;
        toggle.Header = null;
        toggle.MinWidth = 0;
        return toggle;
    }

    /// <summary>A slider in the editors' floating panels: the accent on the filled part and the thumb.</summary>
    public static Slider PanelSlider(Slider slider)
    {
        var accent = AccentBrush;
        foreach (var key in new[] { "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed",
                     "SliderThumbBackground", "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed" })
            slider.Resources[key] = accent;
        return slider;
    }
}
