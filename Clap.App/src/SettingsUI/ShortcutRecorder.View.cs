using Clap.App.Editor;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Clap.App.SettingsUI;

sealed partial class ShortcutRecorder
{
    /// <summary>The keycap shows <see cref="Text"/>: outlined in the accent while it listens, and
    /// faint for a shortcut the row marks as dim.</summary>
    void Update()
    {
        _frame.Child = new TextBlock { Text = Text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        _frame.BorderBrush = IsListening ? MacControls.AccentBrush : FormView.Res("ControlStrokeColorDefaultBrush");
        _frame.Background = FormView.Res(IsListening ? "ControlFillColorInputActiveBrush" : "ControlFillColorDefaultBrush");
        Opacity = _shortcut.Dim && !IsListening ? 0.45 : 1;
        AutomationProperties.SetName(this, _name + ": " + Text);
    }
}
