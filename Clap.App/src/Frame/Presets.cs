using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Clap.App.Editor;
using Clap.App.SettingsUI;
using Clap.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Clap.Platform;

namespace Clap.App.Frame;

/// <summary>
/// The running app's preset library: the one <see cref="PresetsModel"/> over the app's own
/// background library, kept in step with whichever editor is open.
/// </summary>
public static class FrameServices
{
    private static BackgroundLibrary? _backgrounds;
    private static PresetsModel? _presets;
    private static bool _started;

    /// <summary>The app's background library, made on first use.</summary>
    public static BackgroundLibrary Backgrounds => _backgrounds ??= new(new(AppPaths.Backgrounds));

    /// <summary>The app's preset library.</summary>
    public static PresetsModel Presets => _presets
        ??= new(AppPaths.Presets, Services.Settings, Services.Gate, Backgrounds.Images);

    /// <summary>
    /// Wire the editing windows to it, once: a preset another editor saved is read in, and the
    /// Settings sheet's patterns grid redraws.
    /// </summary>
    public static void Start()
    {
        // Start may be called more than once; without this guard the handlers would be added again
        // and every change would reload and redraw twice.
        if (_started) return;
        _started = true;
        // Forces the lazy library into being here, so the closures below all share this one
        // instance.
        var presets = Presets;
        var before = SettingsLive.PresetsChanged;
        // Chains onto any handler already set instead of replacing it, so earlier listeners still
        // run before the reload.
        SettingsLive.PresetsChanged = () => { before?.Invoke(); presets.Reload(); };
        presets.Changed += () => SettingsWindow.Refresh(SettingsPane.Presets);
        presets.Failed = (title, detail) =>
        {
            Log.Warn("presets", title + ": " + detail);
            CaptureService.Notice?.Invoke(title, detail);
        };
    }
}

/// <summary>
/// The naming and deleting dialogs, in the house SettingsUI style (dark themed, Cancel at
/// rest, the panel's button colour as the accent). One at a time: each holds a
/// <see cref="ContentDialog"/> over its root, and a dialog opened again while one is up does
/// nothing.
/// </summary>
public static class PresetDialogs
{
    private static bool _open;

    /// <summary>
    /// Ask for a name and hand back what was typed, or null on Cancel. The box opens with the
    /// given name selected, so typing replaces it.
    /// </summary>
    public static async Task<string?> AskNameAsync(XamlRoot? root, string title, string? detail, string name, string button)
    {
        // With no root to show over, or a dialog already open, this acts as if the user cancelled.
        if (root == null || _open) return null;
        var field = new TextBox { Text = name, PlaceholderText = "Name", MaxLength = 40, Width = 260 };
        AutomationProperties.SetAutomationId(field, "presets.name");
        AutomationProperties.SetName(field, "Preset name");
        var content = new StackPanel { Spacing = 10 };
        if (detail is not null) content.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 });
        content.Children.Add(field);
        var dialog = Dialog(root, title, content, button);
        // Focus and select wait for Loaded, because the box can't take focus until the dialog has
        // drawn it.
        field.Loaded += (_, _) => { field.Focus(FocusState.Programmatic); field.SelectAll(); };
        if (await ShowAsync(dialog) != ContentDialogResult.Primary) return null;
        // Cleaned only decides whether the name is usable; the text as typed is what comes back,
        // and a name that cleans to null counts as Cancel.
        return PresetStore.Cleaned(field.Text) is not null ? field.Text : null;
    }

    /// <summary>Rename <paramref name="preset"/>, if the wearer goes through with it.</summary>
    public static async Task RenameAsync(XamlRoot? root, PresetsModel presets, LookPreset preset)
    {
        var name = await AskNameAsync(root, "Rename “" + preset.Name + "”", null, preset.Name, "Rename");
        // Rename runs only when a usable name came back; a cancelled or blank name leaves the
        // preset unchanged.
        if (name is not null) presets.Rename(preset.Id, name);
    }

    /// <summary>Ask before removing <paramref name="preset"/>, and remove it if they're sure.</summary>
    public static async Task DeleteAsync(XamlRoot? root, PresetsModel presets, LookPreset preset)
    {
        if (root == null || _open) return;
        var content = new TextBlock
        {
            Text = "It’s gone from both editors. What you’ve made with it stays as it is.",
            TextWrapping = TextWrapping.Wrap,
        };
        // Only the Delete button removes the preset; Cancel, Escape or closing the dialog leaves
        // it alone.
        if (await ShowAsync(Dialog(root, "Delete “" + preset.Name + "”?", content, "Delete")) == ContentDialogResult.Primary)
            presets.Delete(preset.Id);
    }

    private static ContentDialog Dialog(XamlRoot root, string title, UIElement content, string primary)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            RequestedTheme = ElementTheme.Dark,
        };
        AutomationProperties.SetAutomationId(dialog, "presets.dialog");
        MacControls.AccentButtons(dialog);
        return dialog;
    }

    // The flag is cleared however the dialog's task ends.
    private static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        // The flag is set only around the real show, so every dialog checks it first and quietly
        // returns null or nothing while another is up.
        _open = true;
        try { return await dialog.ShowAsync(); }
        finally { _open = false; }
    }
}
