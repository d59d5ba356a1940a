using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace Clap.App.SettingsUI;

/// <summary>
/// Wires <see cref="Clap.Core.SettingsView"/> to the live app: what Settings shows, and what
/// its controls do.
/// </summary>
static class SettingsLive
{
    /// <summary>
    /// A new store over the presets folder on every use, so each read and each change sees what is
    /// on disk now rather than a copy held from earlier.
    /// </summary>
    static PresetStore Presets => new(AppPaths.Presets);

    /// <summary>
    /// Builds Settings' view of Clap. Recomputed every time a pane opens or a control needs its
    /// state, so nothing here is remembered between calls. It only ever reads what’s already
    /// loaded, so a pane won’t wait on the network, and a box whose facts haven’t arrived yet
    /// shows an honest blank instead.
    /// </summary>
    public static SettingsContext Context()
    {
        var store = Services.Settings;
        var presets = Presets.Presets.ToList();
        // With no cloud hook set, usage, quota and link count all read zero rather than failing
        // the pane.
        var cloud = SettingsHooks.Cloud?.Invoke() ?? (0, 0, 0);
        // With no updates hook the tuple is default, so every update box reads false or empty
        // until the hook is set.
        var updates = SettingsHooks.Updates?.Invoke() ?? default;
        var cams = CaptureDevices.Cameras;
        var mics = CaptureDevices.Microphones;
        return new SettingsContext
        {
            Can120 = SettingsValueExtensions.CanRecord120(Monitors.All().Select(m => m.RefreshHz)),
            Account = SettingsHooks.Account?.Invoke(),
            Cameras = cams,
            Microphones = mics,
            ChosenCamera = cams.FirstOrDefault()?.Id,
            CloudUsed = cloud.Item1,
            CloudQuota = cloud.Item2,
            Links = cloud.Item3,
            CapturesFolder = AppPaths.Captures,
            ChromeShortcuts = store.ChromeShortcuts,
            ChromeInstalled = ChromeExtension.IsInstalled,
            Updates = updates.Item1,
            UpdatesAutomatically = updates.Item2,
            UpdateAvailable = updates.Item3,
            UpdatesInstallAutomatically = updates.Item4,
            UpdateDownloaded = updates.Item5,
            DefaultPreset = store.DefaultPreset is { } id && presets.Any(p => p.Id == id) ? id : null,
            Presets = presets,
            TakenHotKeys = AppController.Shared.TakenHotKeys.ToHashSet(),
            LoginItem = LoginItemSwitch.State,
            Version = $"Version {ClapInfo.ShortVersion} ({ClapInfo.Build})"
        };
    }

    /// <summary>
    /// The actions behind each pane's controls, each one the thing the rest of the app already
    /// has to do the job.
    /// </summary>
    public static SettingsActions Actions(SettingsWindow window) => new()
    {
        Open = url => ShellOps.Open(url),
        Notice = (title, detail, duration) => CaptureService.Notice?.Invoke(title, detail),
        ResetAutoShare = CloudFeature.AutoShare.Reset,
        SetOpenAtLogin = LoginItemSwitch.Set,
        PlaySound = () => (SettingsHooks.PlaySound ?? CaptureService.PlayShutter)?.Invoke(),
        Flash = () =>
        {
            // The window's screen rectangle is turned into origin plus size, so the flash covers
            // exactly the settings window.
            PInvoke.GetWindowRect(new HWND(window.Hwnd), out var rect);
            Feedback.Feedback.Flash(new CGRect(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top), true);
        },
        SetUpCommands = SetUpCommands,
        ShowCapturesFolder = () => AppController.OpenFolderInExplorer(AppPaths.Captures),
        OptedOut = () => SettingsHooks.OptedOut?.Invoke(),
        SetRecordsCamera = (on, done) => (SettingsHooks.SetRecordsCamera ?? CameraSwitch.Set)(on, done),
        BuyStudio = billing =>
        {
            // A hook, when one is set, takes over buying entirely; otherwise the checkout page for
            // the chosen billing opens in the browser.
            if (SettingsHooks.BuyStudio is { } buy) buy(billing);
            else ShellOps.Open(Gate.CheckoutPage(billing));
        },
        StartTrial = () => (SettingsHooks.StartTrial ?? AccountFeature.StartTrial)("settings"),
        SignIn = () => (SettingsHooks.SignIn ?? AccountFeature.SignInInBrowser)(),
        SignOut = () => SettingsHooks.SignOut?.Invoke() ?? Task.CompletedTask,
        CheckPlan = () => SettingsHooks.CheckPlan?.Invoke()
            ?? Task.FromResult<Account.Refresh>(new Account.Refresh.Unavailable()),
        ManageSubscription = () => SettingsHooks.ManageSubscription?.Invoke(),
        ConnectUI8 = () => SettingsHooks.ConnectUI8?.Invoke(),
        ShowSharedLinks = SettingsHooks.ShowSharedLinks,
        EditBranding = SettingsHooks.EditBranding,
        RenamePreset = p => RenamePresetAsync(window, p),
        DeletePreset = p => DeletePresetAsync(window, p),
        CheckForUpdates = () =>
        {
            // Without a hook the request goes only to the log, so the button does nothing visible.
            if (SettingsHooks.CheckForUpdates is { } check) check();
            else Log.Info("settings", "updates: not wired yet");
        },
        SetChecksAutomatically = on => SettingsHooks.SetChecksAutomatically?.Invoke(on),
        SetInstallsAutomatically = on => SettingsHooks.SetInstallsAutomatically?.Invoke(on),
        ShowWelcome = () => WelcomeUI.WelcomeWindow.Show(WelcomeReason.Settings)
    };

    /// <summary>
    /// Puts the capture commands in a folder of the Start menu, where Raycast and anything that
    /// searches the Start menu will find them, and shows that folder.
    /// </summary>
    public static void SetUpCommands()
    {
        // Only file-system and permission failures are caught; anything else still escapes this
        // method.
        try
        {
            // Where the folder goes is decided in Core; only the environment read about
            // the install location lives here.
            var test = TestControl.Enabled
                ? Environment.GetEnvironmentVariable("CLAP_TEST_PROGRAMS_DIR")
                : null;
            // The folder is built under the test directory when one is set, else under the user's
            // Start menu Programs folder, and the commands point at the running exe either way.
            var folder = RaycastScripts.Install(
                RaycastScripts.Folder(test ?? Environment.GetFolderPath(Environment.SpecialFolder.Programs)),
                LoginItemSwitch.Exe);
            // Testing only ever redirects where the folder goes, never whether: what it
            // points at is what a user gets.
            if (test == null) ShellOps.OpenFolder(folder);
            else Log.Info("settings", $"start menu commands in {folder}");
            // Where it went and what to do about it, worded once in Core.
            var (notice, detail, hold) = RaycastScripts.ReadyNotice;
            // The notice goes out whether or not the folder was opened; only its title and detail
            // are shown, and the third value isn't used here.
            CaptureService.Notice?.Invoke(notice, detail);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("settings", "start menu commands", e);
            // The exception's own message becomes the notice detail, so the person sees which path
            // or permission failed.
            CaptureService.Notice?.Invoke("Couldn’t make the Start menu commands", e.Message);
        }
    }

    /// <summary>
    /// Rename a preset, asking for the new name in a dialog. A name that cleans to nothing
    /// leaves the preset as it was.
    /// </summary>
    static async Task RenamePresetAsync(SettingsWindow window, LookPreset preset)
    {
        // MaxLength caps what can be typed at 40 characters.
        var field = new TextBox
        {
            Text = preset.Name,
            PlaceholderText = "Name",
            MaxLength = 40,
            Width = 280
        };
        AutomationProperties.SetAutomationId(field, "settings.presets.renameField");
        AutomationProperties.SetName(field, "Preset name");
        // Focus and selection wait for Loaded, since the box can't take focus before it is in the
        // dialog's tree.
        field.Loaded += (_, _) => { field.Focus(FocusState.Programmatic); field.SelectAll(); };
        // Cancel, Escape or closing the dialog all count as anything but Primary and leave the
        // preset untouched.
        if (await Dialog(window, $"Rename “{preset.Name}”", field, "Rename").ShowAsync()
                != ContentDialogResult.Primary) return;
        // Only the cleaned result decides whether to go ahead; the raw text is what goes to
        // Rename, so an all-blank name returns here and leaves the preset as it was.
        if (Clap.Core.PresetStore.Cleaned(field.Text) is null) return;
        Change(window, "Couldn’t rename the preset", store => store.Rename(preset.Id, field.Text));
    }

    /// <summary>
    /// Remove a preset, after saying exactly what removing it isn’t going to do: a preset is a
    /// look handed to the two editors, not a property of anything saved, so nothing already
    /// captured changes or goes with it.
    /// </summary>
    static async Task DeletePresetAsync(SettingsWindow window, LookPreset preset)
    {
        var check = new TextBlock
        {
            Text = "It’s gone from both editors. What you’ve made with it stays as it is.",
            TextWrapping = TextWrapping.Wrap
        };
        if (await Dialog(window, $"Delete “{preset.Name}”?", check, "Delete").ShowAsync()
                != ContentDialogResult.Primary) return;
        // Deleting the picked one drops the pick too.
        if (Services.Settings.DefaultPreset == preset.Id)
            Services.Settings.DefaultPreset = null;
        // The default pick is cleared before the store delete, so it stays cleared even when the
        // delete fails to save.
        Change(window, "Couldn’t delete the preset", store => store.Delete(preset.Id));
    }

    /// <summary>
    /// One dialog shape for rename and delete: the action as the primary button, Cancel to close,
    /// and Enter taking the primary.
    /// </summary>
    static Microsoft.UI.Xaml.Controls.ContentDialog Dialog(
        SettingsWindow window, string title, UIElement content, string primary)
    {
        var dialog = new Microsoft.UI.Xaml.Controls.ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primary,
            CloseButtonText = "Cancel",
            DefaultButton = Microsoft.UI.Xaml.Controls.ContentDialogButton.Primary,
            XamlRoot = window.Content.XamlRoot,
            // The window renders in dark mode while following the system’s setting, and a
            // dialog’s own theme keeps following that second one.
            RequestedTheme = ElementTheme.Dark
        };
        // Both dialogs share one automation id, so tests tell them apart by title or content.
        AutomationProperties.SetAutomationId(dialog, "settings.presets.dialog");
        Editor.MacControls.AccentButtons(dialog);
        return dialog;
    }

    /// <summary>
    /// A preset change, written through and seen right away. A failure doesn’t fail the edit
    /// the person made, only its saving, and that goes to the log and to a notice.
    /// </summary>
    static void Change(SettingsWindow window, string failure, Action<PresetStore> change)
    {
        // Presets is read here, so the change runs on a fresh store.
        try { change(Presets); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Error("settings", "presets", e);
            CaptureService.Notice?.Invoke(failure, e.Message);
        }

        // Navigate follows too, whether or not it has been opened this time round.
        PresetsChanged?.Invoke();
        SettingsWindow.Refresh(SettingsPane.Presets);
    }

    /// <summary>
    /// Raised when the set of presets changes from here, so Navigate’s view of them follows
    /// without waiting for the next time it’s opened.
    /// </summary>
    public static Action? PresetsChanged { get; set; }
}
