using Clap.App.Editor;
using Clap.App.RecordingEditorUI;
using Clap.App.SettingsUI;
using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics;

namespace Clap.App;

/// <summary>
/// Branded links: the name, website, colour and logo the shared pages carry, edited through
/// <see cref="BrandingForm"/> (which holds the rules) and kept in the account's cloud. One window,
/// loaded from the cloud each time it opens.
/// </summary>
public sealed class BrandingWindow : Window
{
    static BrandingWindow? s_shown;

    /// <summary>Set before a show to place the window there instead of the default place.</summary>
    public static PointInt32? PlaceAt { get; set; }

    /// <summary>The window that's up right now, if any.</summary>
    public static BrandingWindow? Shown => s_shown;

    /// <summary>The fields and their rules.</summary>
    public BrandingForm Form { get; }

    /// <summary>Whether the saved brand has arrived from the cloud.</summary>
    public bool IsLoaded { get; private set; }

    readonly TextBox _name = new() { PlaceholderText = "Your name", MaxLength = 60 };
    readonly TextBox _site = new() { PlaceholderText = "yourstudio.com" };
    /// <summary>
    /// 7 is "#" plus six hex digits.
    /// </summary>
    readonly TextBox _color = new() { Width = 96, MaxLength = 7 };
    readonly Border _swatch = new() { Width = 28, Height = 28, CornerRadius = new CornerRadius(14) };
    readonly Image _logo = new() { Width = 48, Height = 48 };
    readonly TextBlock _initial = new() { FontSize = 22, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    readonly Button _removeLogo = new() { Content = "Remove Logo" };
    readonly TextBlock _problem = new() { TextWrapping = TextWrapping.Wrap, FontSize = 12, Visibility = Visibility.Collapsed };
    readonly Button _save = MacControls.AccentButton(new Button { Content = "Save" });
    /// <summary>
    /// Set while ShowForm writes the boxes, so those writes aren't fed back as edits. Form.Edited
    /// raises Changed, which runs ShowForm again.
    /// </summary>
    bool _showing;

    public static void ShowWindow()
    {
        // There is only one branding window, so a second show brings the open one forward.
        if (s_shown is { } open) { SettingsWindow.PresentWindow(open, open.AppWindow); return; }
        var window = s_shown = new BrandingWindow();
        var scale = Monitors.UnderPointer().Scale;
        // 420 × 440 DIPs at the scale of the monitor under the pointer: at 1.5, that is 630 × 660
        // pixels.
        int width = (int)(420 * scale), height = (int)(440 * scale);
        if (SettingsWindow.OffScreen) SettingsWindow.PlaceClient(window.AppWindow, -12000, 300, width, height);
        else if (PlaceAt is { } at) SettingsWindow.PlaceClient(window.AppWindow, at.X, at.Y, width, height);
        else
        {
            var screen = SettingsWindow.PlacementArea(true);
            // Centred across, a third of the way down: a 1080-pixel-high area with a 660-pixel
            // window gives y = 140 from the area's top.
            SettingsWindow.PlaceClient(window.AppWindow, screen.X + (screen.Width - width) / 2, screen.Y + (screen.Height - height) / 3, width, height);
        }
        SettingsWindow.PresentWindow(window, window.AppWindow);
        // Not awaited: the window shows the empty form until the cloud answers, and IsLoaded then
        // turns true.
        _ = window.LoadAsync();
    }

    BrandingWindow()
    {
        Title = "Branded Links";
        SystemBackdrop = new MicaBackdrop();
        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Clap.ico"));
        SettingsWindow.StyleCaptionButtons(AppWindow.TitleBar);
        if (AppWindow.Presenter is OverlappedPresenter presenter) { presenter.IsResizable = false; presenter.IsMaximizable = false; presenter.IsMinimizable = false; }

        Form = new BrandingForm(new Cloud.Brand(), Perform) { Changed = ShowForm };

        _name.TextChanged += (_, _) => { if (!_showing) { Form.Name = _name.Text; Form.Edited(); } };
        _site.TextChanged += (_, _) => { if (!_showing) { Form.Site = _site.Text; Form.Edited(); } };
        _color.TextChanged += (_, _) =>
        {
            // A colour is taken once it is whole: "#" and six hex digits.
            if (_showing || BrandingForm.ColorFrom(_color.Text.Trim()) is null) return;
            Form.Color = _color.Text.Trim();
            Form.Edited();
        };
        _problem.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
        AutomationProperties.SetAutomationId(_name, "branding.name");
        AutomationProperties.SetAutomationId(_site, "branding.site");
        AutomationProperties.SetAutomationId(_color, "branding.color");
        AutomationProperties.SetAutomationId(_save, "branding.save");

        var chooseLogo = new Button { Content = "Choose Logo…" };
        chooseLogo.Click += (_, _) => Form.ChooseLogo();
        _removeLogo.Click += (_, _) => Form.RemoveLogo();
        var removeAll = new Button { Content = "Remove Branding" };
        removeAll.Click += (_, _) => Form.RemoveBranding();
        var cancel = new Button { Content = "Cancel" };
        cancel.Click += (_, _) => Form.Cancel();
        _save.Click += (_, _) => Form.Save();

        var badge = new Grid { Width = 48, Height = 48 };
        badge.Children.Add(_initial);
        // The logo comes after the initial, so it covers it; the initial shows while there is no
        // logo.
        badge.Children.Add(_logo);
        var logoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        logoRow.Children.Add(badge);
        logoRow.Children.Add(chooseLogo);
        logoRow.Children.Add(_removeLogo);
        var colorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        colorRow.Children.Add(_swatch);
        colorRow.Children.Add(_color);

        var buttons = new Grid();
        buttons.Children.Add(removeAll);
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(cancel);
        right.Children.Add(_save);
        buttons.Children.Add(right);

        var panel = new StackPanel { Spacing = 10, Padding = new Thickness(24), RequestedTheme = ElementTheme.Dark };
        panel.Children.Add(new TextBlock { Text = "Your shared links show your name, website, colour and logo.", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(Labelled("Name", _name));
        panel.Children.Add(Labelled("Website", _site));
        panel.Children.Add(Labelled("Colour", colorRow));
        panel.Children.Add(Labelled("Logo", logoRow));
        panel.Children.Add(_problem);
        panel.Children.Add(buttons);
        AutomationProperties.SetAutomationId(panel, "branding");
        Content = panel;

        ShowForm();
        // Cleared only if this is still the window on record.
        Closed += (_, _) => { if (s_shown == this) s_shown = null; };
    }

    static StackPanel Labelled(string label, UIElement field)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(new TextBlock { Text = label, FontSize = 12, Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] });
        stack.Children.Add(field);
        return stack;
    }

    /// <summary>The saved brand, then its logo, from the cloud.</summary>
    async Task LoadAsync()
    {
        // With no cloud there is nothing to fetch, and the empty form counts as loaded.
        if (CloudFeature.Cloud is not { } cloud) { IsLoaded = true; return; }
        if (await cloud.BrandAsync() is { } brand)
        {
            Form.Load(brand);
            // The logo is fetched only when the saved brand says it has one.
            if (brand.Logo && await cloud.BrandLogoAsync() is { } logo) Form.ShowSavedLogo(logo);
        }
        IsLoaded = true;
    }

    /// <summary>A logo file, as the chooser's answer would give it.</summary>
    public void ChooseLogo(string file) => Form.SetLogo(file);

    /// <summary>The form's state on the fields.</summary>
    void ShowForm()
    {
        _showing = true;
        try
        {
            // A box is written only when its text differs, so a box being typed in isn't rewritten
            // under the user.
            if (_name.Text != Form.Name) _name.Text = Form.Name;
            if (_site.Text != Form.Site) _site.Text = Form.Site;
            // Case is ignored, so "#ABCDEF" typed into the box stays as it is when the form holds
            // "#abcdef".
            if (!_color.Text.Equals(Form.Color, StringComparison.OrdinalIgnoreCase)) _color.Text = Form.Color;
            // A colour that doesn't parse leaves the swatch at the last whole colour.
            if (BrandingForm.ColorFrom(Form.Color) is { } c)
                _swatch.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, c.R, c.G, c.B));
            _initial.Text = Form.PreviewInitial;
            _removeLogo.IsEnabled = Form.HasLogo;
            _problem.Text = Form.Problem;
            _problem.Visibility = Form.Problem.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            _ = ShowLogoAsync();
        }
        finally { _showing = false; }
    }

    async Task ShowLogoAsync()
    {
        // A newly chosen file wins over the saved logo. The path is made full because the Uri must
        // be absolute.
        if (Form.ChosenLogo is { } file) { _logo.Source = new BitmapImage(new Uri(Path.GetFullPath(file))); return; }
        if (Form.SavedLogo is not { } bytes) { _logo.Source = null; return; }
        var image = new BitmapImage();
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(bytes);
            // The bytes are stored before the writer is disposed and before the image reads the
            // stream.
            await writer.StoreAsync();
        }
        await image.SetSourceAsync(stream);
        _logo.Source = image;
    }

    /// <summary>What the form asks for: the cloud's work, the file dialogue, or closing.</summary>
    void Perform(BrandingForm.Action action)
    {
        switch (action)
        {
            case BrandingForm.Action.Save save: _ = SaveAsync(save); break;
            case BrandingForm.Action.Remove: _ = RemoveAsync(); break;
            case BrandingForm.Action.ChooseLogo:
                var files = VideoPicker.Open("Choose a logo for your shared links", "Images", ["png", "jpg", "jpeg", "webp"],
                    WinRT.Interop.WindowNative.GetWindowHandle(this), ok: "Choose");
                // An empty list means the chooser was dismissed, and the logo is left as it is.
                if (files.Count > 0) Form.SetLogo(files[0]);
                break;
            case BrandingForm.Action.Cancel: Close(); break;
        }
    }

    async Task SaveAsync(BrandingForm.Action.Save save)
    {
        if (CloudFeature.Cloud is not { } cloud) { Failed("Sign in to brand your links"); return; }
        // Off during the save so a second click sends no second save. Finally turns it back on,
        // whether the save fails or the window closed.
        _save.IsEnabled = false;
        try
        {
            var brand = save.Brand;
            // Empty fields are sent as empty text, and a missing colour as the default.
            var ok = await cloud.SaveBrandAsync(brand.Name ?? "", brand.Url ?? "", brand.Color ?? BrandingForm.DefaultColor);
            // The logo is uploaded or removed only after the brand itself saved. A new logo takes
            // precedence over removing the old one.
            if (ok && save.Logo is { } logo) ok = await cloud.UploadLogoAsync(logo);
            else if (ok && save.RemoveLogo) ok = await cloud.RemoveLogoAsync();
            // On failure the window stays open with the edits in it.
            if (!ok) { Failed("Couldn’t save your branding"); return; }
            Log.Info("branding", "saved");
            Close();
        }
        finally { _save.IsEnabled = true; }
    }

    async Task RemoveAsync()
    {
        if (CloudFeature.Cloud is not { } cloud || !await cloud.ClearBrandAsync()) { Failed("Couldn’t remove your branding"); return; }
        Log.Info("branding", "removed");
        Close();
    }

    static void Failed(string title)
    {
        Log.Warn("branding", title);
        CaptureService.Notice?.Invoke(title, "Check your connection and try again");
    }
}
