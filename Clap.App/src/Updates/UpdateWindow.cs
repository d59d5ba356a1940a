/*
 * Shows one code-built update prompt at a time: a static field tracks the open window, so each
 * Show closes the previous one, and the Closed handler clears the field. Install disables both
 * buttons, reveals the progress bar and awaits the caller's install delegate, handing it a
 * progress callback. If the delegate throws, the controls are restored so the user can retry or
 * dismiss. Size and position scale with the monitor under the pointer.
 */
using Clap.App.Editor;
using Clap.App.SettingsUI;
using Clap.Platform;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Graphics;

namespace Clap.App.Updates;

// The small native window offering an update: version, a progress bar while it installs,
// then the app restarts.
public sealed class UpdateWindow : Window
{
    static UpdateWindow? _open;

    public static void Show(string version, string current, Func<Action<int>, Task> install)
    {
        // The identity check in the Closed handler keeps a closing older window from clearing the
        // newer instance assigned here.
        _open?.Close();
        _open = new UpdateWindow(version, current, install);
        if (SettingsWindow.OffScreen) SettingsWindow.PresentWindow(_open, _open.AppWindow);
        else _open.Activate();
    }

    readonly ProgressBar _progress;
    readonly Button _install;
    readonly Button _later;

    UpdateWindow(string version, string current, Func<Action<int>, Task> install)
    {
        Title = "Clap Update";
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Clap.ico"));
        SystemBackdrop = new MicaBackdrop();
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, Visibility = Visibility.Collapsed };
        _install = MacControls.AccentButton(new Button { Content = "Install and Restart" });
        _later = new Button { Content = "Later" };
        AutomationProperties.SetAutomationId(_install, "update.install");
        AutomationProperties.SetAutomationId(_later, "update.later");
        _later.Click += delegate { Close(); };
        _install.Click += async delegate
        {
            _install.IsEnabled = false; _later.IsEnabled = false;
            _progress.Visibility = Visibility.Visible;
            // The callback posts each value through the window's DispatcherQueue, so the installer
            // can report from any thread; the TryEnqueue result is ignored.
            try { await install(p => DispatcherQueue.TryEnqueue(() => _progress.Value = p)); }
            catch (Exception) { _install.IsEnabled = true; _later.IsEnabled = true; _progress.Visibility = Visibility.Collapsed; }
        };

        var panel = new StackPanel { Spacing = 12, Padding = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = "Clap " + version + " is available",
            Style = (Style)Application.Current.Resources["SubtitleTextBlockStyle"],
        });
        panel.Children.Add(new TextBlock
        {
            Text = "You have Clap " + current + ". Clap restarts to finish installing it; your captures and settings stay as they are.",
            TextWrapping = TextWrapping.Wrap,
        });
        panel.Children.Add(_progress);
        var buttons = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(_later);
        buttons.Children.Add(_install);
        panel.Children.Add(buttons);
        Content = panel;

        var monitor = Monitors.UnderPointer();
        // Base size is 440×220 logical units, so at scale 1.5 this is 660×330 physical pixels.
        AppWindow.Resize(new SizeInt32((int)(440 * monitor.Scale), (int)(220 * monitor.Scale)));
        if (AppWindow.Presenter is OverlappedPresenter o) { o.IsMaximizable = false; o.IsMinimizable = false; o.IsResizable = false; }
        var work = monitor.WorkArea;
        // The offsets are half the base size, which centres the window in the work area; at scale
        // 1.5 the top-left sits 330 left of and 165 above the centre.
        AppWindow.Move(SettingsWindow.OffScreen ? new PointInt32(-12000, 300)
            : new PointInt32((int)(work.MidX - 220 * monitor.Scale), (int)(work.MidY - 110 * monitor.Scale)));
        Closed += delegate { if (_open == this) _open = null; };
    }
}
