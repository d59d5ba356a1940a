using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Clap.Core;
using Clap.Overlay.Drawer;
using Clap.Platform;
using WinColor = Windows.UI.Color;

namespace Clap.App.Flyout;

/// <summary>The gallery's contents: a "Recent captures" header over
/// the newest captures as a grid of thumbnails. Hovering a tile veils
/// it with copy and reveal; a click opens it. An empty folder shows a
/// single prompt in the header.</summary>
public sealed class GalleryView : UserControl
{
    public const int Columns = 4, Rows = 2;
    private const double Gap = 8, Left = 16, Right = 16;
    /// <summary>Tile height as a share of its width.</summary>
    private const double Aspect = 0.6875;

    private DispatcherTimer? _headerReset;

    /// <summary>Where a recent file's click goes. Clap edits only the
    /// captures its own editors accept; everything else opens in its
    /// own app.</summary>
    public enum Destination { RecordingEditor, ScreenshotEditor, DefaultApp }

    /// <summary>The editor a recent file opens in. A recording reaches
    /// the recording editor only where the licence allows it, and goes
    /// to its own app otherwise.</summary>
    public static Destination DestinationFor(string path, bool videoEditor)
    {
        // Recordings are checked first, so a file both editors accept is treated as a recording
        // and never reaches the screenshot editor.
        if (RecordingEditor.CanOpen(path))
            return videoEditor ? Destination.RecordingEditor : Destination.DefaultApp;
        return ImageFiles.CanOpen(path)
            ? Destination.ScreenshotEditor : Destination.DefaultApp;
    }

    /// <summary>
    /// Reads the licence at each call, so a change in what the licence allows takes effect at the
    /// next click.
    /// </summary>
    public static Destination DestinationFor(string path) =>
        DestinationFor(path, Services.Gate.Allows(LicenceFeature.VideoEditor));

    /// <summary>Clicking a recent file edits it, or opens it where it
    /// cannot be edited.</summary>
    public static void Edit(string path, Action<string> edit)
    {
        // Anything that cannot be edited bypasses the supplied action and goes straight to its
        // default app.
        if (DestinationFor(path) == Destination.DefaultApp)
            OpenInItsApp(path);
        else edit(path);
    }
    private readonly TextBlock _header = new()
    {
        Text = "Recent captures", FontSize = 12,
        FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
    };
    private readonly Grid _tiles = new() { ColumnSpacing = Gap, RowSpacing = Gap };

    /// <summary>Pressing a tile dismisses the flyout. Opening the file
    /// hides it anyway, but copying does not.</summary>
    public Action? RequestClose { get; set; }
    /// <summary>What a tile's click does for an editable file. The
    /// default is <c>ShellOps.Open</c>, the same file association
    /// Explorer's double-click uses.</summary>
    public Action<string> Open { get; set; } =
        path => ShellOps.Open(path);
    public Action<string> Copy { get; set; } = _ => { };

    /// <summary>What a click does for a file that goes to its default
    /// app.</summary>
    public static Action<string> OpenInItsApp { get; set; } =
        path => ShellOps.Open(path);

    public GalleryView()
    {
        _header.Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];

        Button openFolder = new()
        {
            Content = new FontIcon { Glyph = "\uE838", FontSize = 14 },
            Style = (Style)Application.Current.Resources["MenuRowButtonStyle"],
            Padding = new Thickness(6, 0, 6, 0), MinHeight = 26,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        ToolTipService.SetToolTip(openFolder, "Open Captures Folder");
        AutomationProperties.SetName(openFolder, "Open Captures Folder");
        AutomationProperties.SetAutomationId(openFolder, "gallery.folder");
        openFolder.Click += (_, _) =>
        {
            // Closes before opening Explorer so the flyout does not stay on top of the new window.
            RequestClose?.Invoke();
            AppController.OpenFolderInExplorer(AppPaths.Captures);
        };
        Grid header = new() { Margin = new Thickness(16, 6, 10, 6) };
        AutomationProperties.SetAutomationId(_header, "gallery.header");
        header.Children.Add(_header);
        header.Children.Add(openFolder);

        // Equal columns across the full inner width; tile height follows
        // Aspect at each reload.
        for (int i = 0; i < Columns; i++)
            _tiles.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _tiles.Margin = new Thickness(Left, 0, Right, 10);

        Content = new StackPanel { Children = { header, _tiles } };
    }

    /// <summary>The newest screenshots-or-recordings under the captures
    /// folder.</summary>
    public static List<string> RecentFiles(int limit) =>
        DrawerHost.RecentFilesIn(AppPaths.Captures, limit);

    /// <summary>Re-reads the captures folder and rebuilds the grid at
    /// the given width.</summary>
    public void Reload(double width)
    {
        // Stops any pending "Copied" reset so its tick cannot rewrite the header or touch a copy
        // button from tiles about to be discarded.
        _headerReset?.Stop();
        _tiles.Children.Clear();
        _tiles.RowDefinitions.Clear();
        List<string> files = RecentFiles(Columns * Rows);
        // The header doubles as the empty-folder prompt, since an empty grid shows nothing else.
        _header.Text = files.Count == 0 ? "No captures yet" : "Recent captures";
        // Rounds up so a partial last row still gets a row: 5 files give 2 rows, 0 files give
        // none.
        int rows = (files.Count + Columns - 1) / Columns;
        for (int r = 0; r < rows; r++) _tiles.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Inner width split across the columns after margins and gaps; at width 360 this is (360 -
        // 32 - 24) / 4 = 76, so tiles are 76 wide and 52 high.
        double tileW = (width - Left - Right - Gap * (Columns - 1)) / Columns;
        double tileH = Math.Round(tileW * Aspect);
        for (int i = 0; i < files.Count; i++)
        {
            FrameworkElement tile = Tile(files[i], tileW, tileH);
            Grid.SetColumn(tile, i % Columns);
            Grid.SetRow(tile, i / Columns);
            _tiles.Children.Add(tile);
        }
    }

    /// <summary>A thumbnail tile. A video carries a play mark in its
    /// corner. Hovering reveals two buttons, copy and reveal; a tap
    /// anywhere else on the tile opens the file.</summary>
    private FrameworkElement Tile(string path, double w, double h)
    {
        Image image = new()
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The continuation runs on the UI thread's context because only that thread may set an
        // Image's Source. A null result leaves the tile showing its plain background.
        Thumbnails.LoadAsync(path, 192).ContinueWith(t =>
        {
            if (t.Result is { } source) image.Source = source;
        }, TaskScheduler.FromCurrentSynchronizationContext());
        // The press closes the flyout before opening, so the file's window is not left under it;
        // the same action serves taps and UI Automation Invoke.
        GalleryTile grid = new(() => { RequestClose?.Invoke(); Edit(path, Open); })
        {
            Width = w, Height = h, CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(WinColor.FromArgb(51, 0, 0, 0)),
            BorderBrush = new SolidColorBrush(WinColor.FromArgb(31, 255, 255, 255)),
            BorderThickness = new Thickness(1),
        };
        grid.Children.Add(image);

        // Only the extension decides the play mark; other video types show none.
        if (path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
        {
            FontIcon playMark = new()
            {
                Glyph = "\uF5B0", FontSize = 13,
                Foreground = new SolidColorBrush(Colors.White),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4),
            };
            AutomationProperties.SetName(playMark, "Video");
            AutomationProperties.SetAutomationId(playMark, "gallery.playMark");
            grid.Children.Add(playMark);
        }

        // Kept in the tree at zero opacity rather than collapsed, so the buttons stay reachable by
        // automation.
        Grid veil = new()
        {
            Background = new SolidColorBrush(WinColor.FromArgb(128, 0, 0, 0)),
            Opacity = 0,
        };
        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Button copy = CircleButton("\uE8C8", "Copy", "gallery.copy");
        Button reveal = CircleButton("\uE838", "Show in Explorer", "gallery.reveal");
        buttons.Children.Add(copy);
        buttons.Children.Add(reveal);
        veil.Children.Add(buttons);
        grid.Children.Add(veil);

        copy.Click += (_, _) =>
        {
            Copy(path);
            ((FontIcon)copy.Content).Glyph = "\uE73E";
            _header.Text = "Copied to clipboard";
            // Each copy restarts the countdown, so repeated copies keep the message up 1.2 seconds
            // after the last one rather than the first.
            _headerReset?.Stop();
            _headerReset = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
            _headerReset.Tick += (_, _) =>
            {
                _header.Text = "Recent captures";
                ((FontIcon)copy.Content).Glyph = "\uE8C8";
                // One-shot: the timer would otherwise keep firing every 1.2 seconds.
                _headerReset?.Stop();
            };
            _headerReset.Start();
        };
        reveal.Click += (_, _) =>
        {
            // Unlike copy, revealing leaves the app, so the flyout is dismissed first.
            RequestClose?.Invoke();
            AppController.RevealInExplorer(path);
        };
        // Hover only changes opacity; the buttons remain clickable while the veil is invisible.
        grid.PointerEntered += (_, _) => veil.Opacity = 1;
        grid.PointerExited += (_, _) => veil.Opacity = 0;
        grid.Tapped += (_, e) =>
        {
            // Taps that land on the copy or reveal button bubble up to the tile too; without this
            // check they would also open the file.
            if (e.OriginalSource is DependencyObject source && IsInside(source, buttons)) return;
            grid.Press();
        };
        AutomationProperties.SetName(grid, Path.GetFileName(path));
        AutomationProperties.SetAutomationId(grid, "gallery.tile");
        return grid;
    }

    private sealed class GalleryTile : Grid
    {
        private Action _onPress;
        public GalleryTile(Action press) { _onPress = press; }
        public void Press() => _onPress();
        protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
            => new Peer(this);
        /// <summary>
        /// Exposes the tile as an invokable button so automation and screen readers can open the
        /// file without a tap.
        /// </summary>
        private sealed class Peer(GalleryTile o)
            : Microsoft.UI.Xaml.Automation.Peers.FrameworkElementAutomationPeer(o),
              Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider
        {
            protected override object? GetPatternCore(
                Microsoft.UI.Xaml.Automation.Peers.PatternInterface patternInterface)
                => patternInterface == Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke ? this
                    : base.GetPatternCore(patternInterface);
            protected override Microsoft.UI.Xaml.Automation.Peers.AutomationControlType
                GetAutomationControlTypeCore() => Microsoft.UI.Xaml.Automation.Peers.AutomationControlType.Button;
            protected override string GetClassNameCore() => "GalleryTile";
            public void Invoke() => o.Press();
        }
    }

    private static bool IsInside(DependencyObject d, DependencyObject container)
    {
        // Walks up the visual tree from the tapped element; true as soon as the container is an
        // ancestor or the element itself.
        for (DependencyObject? cur = d; cur is not null;
             cur = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(cur))
            if (cur == container) return true;
        return false;
    }

    /// <summary>The hover tile's two round buttons.</summary>
    private static Button CircleButton(string glyph, string label, string id)
    {
        Button b = new()
        {
            Content = new FontIcon { Glyph = glyph, FontSize = 12 },
            Width = 28, Height = 28, Padding = new Thickness(0),
            CornerRadius = new CornerRadius(14),
        };
        ToolTipService.SetToolTip(b, label);
        AutomationProperties.SetName(b, label);
        AutomationProperties.SetAutomationId(b, id);
        return b;
    }

}
