/*
 * Shows every link the cloud holds as a grid of cards in one shared window, and the window can be
 * reopened. ShowWindow creates or reuses the single instance, places it only on its first show,
 * then reloads it. Reload reads the cloud's files, quota and sign-in state, fills the header or
 * the empty-state message, and rebuilds the cards only when the list differs. LayoutCards then
 * fits the cards to the scroll width, and LoadThumbnails fetches pictures off the UI thread. Card
 * buttons and menus route to Perform, which calls the cloud and reports each outcome as a notice.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics;
using Windows.UI;
using Clap.App.Editor;
using Clap.App.SettingsUI;
using Clap.Platform;
using Clap.Core;
using static Clap.Core.Cloud;

namespace Clap.App;

/// <summary>
/// A single, reusable window for everything you've shared, one thumbnail card per link with
/// copy and a menu of link options on the card. It works from the list the cloud already holds,
/// and reloads whenever it is activated.
/// </summary>
public sealed class SharedLinksWindow : Window
{
    /// <summary>
    /// The one live instance. ShowWindow creates it lazily, and Closed clears it so the next show
    /// builds a fresh window.
    /// </summary>
    private static SharedLinksWindow? _shared;

    /// <summary>Set before a show to place the window there instead of the default place.</summary>
    public static RectInt32? PlaceAt { get; set; }

    /// <summary>The window that's up right now, if any.</summary>
    public static SharedLinksWindow? Shown => _shared;

    /// <summary>The links now on screen.</summary>
    public IReadOnlyList<SharedFile> Files { get; private set; } = Array.Empty<SharedFile>();

    private readonly TextBlock _summary;
    private readonly ProgressBar _meterBar;
    private readonly TextBlock _meterText;
    private readonly StackPanel _meter;

    private readonly Grid _grid;
    private readonly ScrollViewer _scroll;
    /// <summary>
    /// Covers both rows and holds at most one message; its Tag keeps that message's title so State
    /// can report it.
    /// </summary>
    private readonly Grid _emptyHost;
    /// <summary>
    /// Cards in the same order as Files; the grid's children are always placed from this list.
    /// </summary>
    private readonly List<LinkCard> _cards = new();

    /// <summary>
    /// Set once ShowWindow has sized and placed the window and cleared on Closed, so a repeat show
    /// leaves the window where the user moved it.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Column count of the last layout; Reload resets it to zero so the next layout rebuilds the
    /// grid.
    /// </summary>
    private int _columns;
    /// <summary>
    /// Source for the thumbnail load now running; a newer load or closing the window cancels it.
    /// </summary>
    private CancellationTokenSource? _loading;

    /// <summary>A snapshot of what is on screen, for a replay to check itself against.</summary>
    public (string Summary, string Meter, string? Empty, IReadOnlyList<(string Key, string Title, string Meta, bool Picture)> Cards, int Columns) State =>
        (_summary.Text, _meterText.Text, _emptyHost.Children.Count > 0 ? _emptyHost.Tag as string : null,
         _cards.Select(c => (c.File.Id, c.TitleText, c.MetaText, c.HasPicture)).ToList(), _columns);

    /// <summary>
    /// Private, so instances only come from ShowWindow through the shared field.
    /// </summary>
    private SharedLinksWindow()
    {
        _summary = new TextBlock
        {
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
        _meterBar = new ProgressBar
        {
            Width = 120,
            Minimum = 0,
            Maximum = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        _meterText = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center
        };
        _meter = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        _grid = new Grid { ColumnSpacing = 16, RowSpacing = 16 };
        _scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        _emptyHost = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        Title = "Shared Links";
        SystemBackdrop = new MicaBackdrop();

        AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Clap.ico"));
        var titleBar = AppWindow.TitleBar;
        // A fixed dark grey for the title bar, matching the dark theme the root grid requests
        // below.
        var background = Color.FromArgb(255, 32, 32, 32);
        SettingsWindow.StyleCaptionButtons(titleBar);
        titleBar.ButtonInactiveBackgroundColor = background;
        titleBar.BackgroundColor = titleBar.InactiveBackgroundColor = titleBar.ButtonBackgroundColor = background;
        titleBar.ForegroundColor = Microsoft.UI.Colors.White;
        titleBar.InactiveForegroundColor = Color.FromArgb(128, 255, 255, 255);

        // Minimum size is set only when the presenter is the overlapped kind.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = 560;
            presenter.PreferredMinimumHeight = 420;
        }

        _meter.Children.Add(_meterBar);
        _meter.Children.Add(_meterText);

        // The headline on the left, the storage meter on the right.
        var header = new Grid { Margin = new Thickness(24, 20, 24, 20), Height = 28 };
        header.Children.Add(_summary);
        header.Children.Add(_meter);

        _grid.Margin = new Thickness(24, 0, 24, 24);
        _scroll.Content = _grid;

        var root = new Grid { RequestedTheme = ElementTheme.Dark };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(header);
        Grid.SetRow(_scroll, 1);
        root.Children.Add(_scroll);
        // Spans both rows and is added last, so a message draws over the header and the empty
        // scroll area.
        Grid.SetRowSpan(_emptyHost, 2);
        root.Children.Add(_emptyHost);
        AutomationProperties.SetAutomationId(root, "sharedLinks");
        Content = root;

        // Every resize relays the cards; LayoutCards returns early when the columns and card
        // widths still fit.
        _scroll.SizeChanged += (_, _) => LayoutCards();
        // Any activation except deactivation reloads, so returning to the window picks up changes
        // made elsewhere.
        Activated += (_, e) => { if (e.WindowActivationState != WindowActivationState.Deactivated) Reload(); };
        Closed += (_, _) =>
        {
            _open = false;
            _loading?.Cancel();
            // Clears the shared field only when it still points at this window, so a newer
            // instance is never dropped.
            if (ReferenceEquals(_shared, this)) _shared = null;
        };
    }

    /// <summary>Brings the window up and reloads it, from anything (the menu bar, the tray, Setup).</summary>
    public static void ShowWindow()
    {
        // Builds the window only on the first call or after the previous one closed.
        _shared ??= new SharedLinksWindow();
        var window = _shared;
        if (!window._open)
        {
            // Scale of the monitor under the pointer turns the 820 by 640 default into pixels; at
            // 1.5 that is 1230 by 960.
            var scale = Monitors.UnderPointer().Scale;
            if (PlaceAt is { } at)
            {
                // A preset rectangle is applied as given, with no scaling.
                window.AppWindow.MoveAndResize(at);
            }
            else
            {
                window.AppWindow.Resize(new SizeInt32((int)(820 * scale), (int)(640 * scale)));
                var work = Monitors.UnderPointer().WorkArea;
                // Centres the window in the work area: at scale 1.5 the left edge lands at MidX
                // minus 615.
                window.AppWindow.Move(new PointInt32(
                    (int)(work.MidX - 410 * scale),
                    (int)(work.MidY - 320 * scale)));
            }
            // Later calls skip placement until the window closes.
            window._open = true;
        }
        window.Reload();
        window.Activate();
        // Not awaited; the window shows the list the cloud already holds while the refresh runs.
        CloudFeature.Cloud?.RefreshAsync();
    }

    /// <summary>Reloads the window if it is up, called when a share changes from any plane.</summary>
    public static void Refresh()
    {
        var window = _shared;
        // Does nothing when no window exists or it has closed.
        if (window != null && window._open) window.Reload();
    }

    /// <summary>What the window shows: a message when there's nothing to show, or a card per
    /// link, thumbnails in after.</summary>
    private void Reload()
    {
        var cloud = CloudFeature.Cloud;
        var signedIn = AccountFeature.Account?.IsSignedIn == true;
        var files = cloud?.Files ?? Array.Empty<SharedFile>();
        // Order-sensitive comparison using SharedFile's own equality, so a reordered list counts
        // as changed and rebuilds the cards.
        var changed = !files.SequenceEqual(Files);
        Files = files;

        _summary.Text = SharedLinksLayout.Count(files.Count);

        var used = cloud?.Used ?? 0;
        var quota = cloud?.Quota ?? 0;
        // Dividing by at least one avoids a zero quota; used 250 of 1000 gives 0.25, and used 3 of
        // quota 0 gives 3, clamped to 1.
        _meterBar.Value = Math.Min(1, used / (double)Math.Max(quota, 1));
        _meterText.Text = Cloud.Usage(used, quota);

        // The count and meter show only to a signed-in user.
        _summary.Visibility = _meter.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;

        // The message is rebuilt on every reload; clearing the Tag makes State report no message
        // when none is shown.
        _emptyHost.Children.Clear();
        _emptyHost.Tag = null;
        if (SharedLinksLayout.Empty(signedIn, files.Count) is { } empty)
        {
            var (title, detail, button) = empty;
            // One glyph is used for a signed-in user and another for a signed-out one; the button
            // text is present only when the layout supplies one.
            _emptyHost.Children.Add(Message(signedIn ? "\uE71B" : "\uE77B", title, detail, button));
            _emptyHost.Tag = title;
        }

        // An unchanged list keeps its cards; only the summary and the meter refresh.
        if (!changed) return;

        // Old cards are dropped rather than updated. Resetting the column count keeps LayoutCards
        // from keeping the old grid.
        _cards.Clear();
        foreach (var file in files) _cards.Add(new LinkCard(file, this));
        _columns = 0;
        LayoutCards();
        // Runs after layout so the new cards exist when their thumbnails arrive.
        LoadThumbnails();
    }

    /// <summary>A centred glyph, headline and explanation, with a sign-in button when one
    /// is given.</summary>
    private static StackPanel Message(string glyph, string title, string detail, string? button)
    {
        var panel = new StackPanel { Width = 360, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 };
        panel.Children.Add(new FontIcon { Glyph = glyph, FontSize = 30, Foreground = Tertiary, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        panel.Children.Add(new TextBlock
        {
            Text = detail,
            FontSize = 12,
            Foreground = Secondary,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center
        });
        if (button != null)
        {
            var signIn = new Button { Content = button, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
            AutomationProperties.SetAutomationId(signIn, "sharedLinks.signIn");
            // The button starts the browser sign-in; the window refreshes only when it next
            // reloads.
            signIn.Click += (_, _) => AccountFeature.SignInInBrowser();
            panel.Children.Add(signIn);
        }
        return panel;
    }

    /// <summary>
    /// Looked up in the application resources on every access, so cards pick up the current theme
    /// brush.
    /// </summary>
    internal static Brush Secondary => (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
    internal static Brush Tertiary => (Brush)Application.Current.Resources["TextFillColorTertiaryBrush"];

    /// <summary>Re-lays the cards out for the current width: the grid is rebuilt only when
    /// the column count changes or a card's width needs resetting.</summary>
    private void LayoutCards()
    {
        var width = _scroll.ActualWidth;
        // The width is zero before the first layout pass; the SizeChanged handler calls back once
        // a width exists.
        if (width <= 0) return;
        var columns = SharedLinksLayout.Columns(width);
        var cardWidth = SharedLinksLayout.CardWidth(width);
        // Skips the rebuild only when the columns match, the grid holds every card, and each card
        // is within half a pixel of the target width.
        if (columns == _columns && _grid.Children.Count == _cards.Count
            && _cards.All(c => Math.Abs(c.Width - cardWidth) < 0.5)) return;
        _columns = columns;
        _grid.Children.Clear();
        _grid.ColumnDefinitions.Clear();
        _grid.RowDefinitions.Clear();
        for (var c = 0; c < columns; c++) _grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cardWidth) });
        // Ceiling division for the row count: 7 cards in 3 columns give (7 + 2) / 3 = 3 rows.
        for (var r = 0; r < (_cards.Count + columns - 1) / columns; r++) _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Cards fill the grid row by row; with 3 columns the card at index 4 goes to column 1, row
        // 1.
        for (var i = 0; i < _cards.Count; i++)
        {
            var card = _cards[i];
            card.Layout(cardWidth);
            Grid.SetColumn(card, i % columns);
            Grid.SetRow(card, i / columns);
            _grid.Children.Add(card);
        }
    }

    /// <summary>Fetches each card's thumbnail in turn, in the background; a newer load
    /// cancels an older one.</summary>
    private void LoadThumbnails()
    {
        // Stops the previous load before it can fetch more pictures for cards that are gone.
        _loading?.Cancel();
        var cancel = new CancellationTokenSource();
        _loading = cancel;
        // A snapshot, so a later Reload that clears the list cannot change what this loop walks.
        var cards = _cards.ToList();
        _ = Task.Run(async () =>
        {
            foreach (var card in cards)
            {
                // Checked before each fetch only, so a fetch already running finishes. The cloud
                // is read again each time and may have gone.
                if (cancel.IsCancellationRequested || CloudFeature.Cloud is not { } cloud) return;
                var jpeg = await cloud.ThumbnailAsync(card.File);
                // No thumbnail leaves the placeholder icon showing.
                if (jpeg == null) continue;
                // Image work must run on the UI thread. The card may already be off screen if a
                // newer reload ran during the fetch.
                DispatcherQueue.TryEnqueue(() => card.SetThumbnail(jpeg));
            }
        });
    }

    /// <summary>
    /// One link's card: a picture that opens the link, its title and details, a copy button and a
    /// menu.
    /// </summary>
    private sealed class LinkCard : UserControl
    {
        /// <summary>
        /// The padding and border width are used both to build the card and to work out the
        /// picture's width in Layout.
        /// </summary>
        private const double Pad = 10;
        private const double Line = 1;
        private const double Control = 28;
        private const double PictureRadius = 7;

        public SharedFile File { get; }
        private readonly Border _picture;
        private readonly Image _image = new() { Stretch = Stretch.UniformToFill, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock _title;
        private readonly TextBlock _meta;
        private readonly SharedLinksWindow _window;
        public string TitleText => _title.Text;
        public string MetaText => _meta.Text;
        /// <summary>
        /// Turns true once a thumbnail has decoded into the image.
        /// </summary>
        public bool HasPicture => _image.Source != null;

        public LinkCard(SharedFile file, SharedLinksWindow window)
        {
            File = file;
            _window = window;

            var card = new Border
            {
                CornerRadius = new CornerRadius(18),
                BorderThickness = new Thickness(Line),
                Padding = new Thickness(Pad),
                BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
                Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255))
            };
            Content = card;

            // Automation ids are keyed by the link's id so each card and its buttons can be found.
            AutomationProperties.SetAutomationId(this, "link." + file.Id);
            AutomationProperties.SetName(this, SharedLinksLayout.Title(file));

            // A touch lighter on hover.
            PointerEntered += (_, _) => card.Background = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255));
            PointerExited += (_, _) => card.Background = new SolidColorBrush(Color.FromArgb(10, 255, 255, 255));

            // The placeholder sits under the image, which is added after it and covers it once a
            // thumbnail loads.
            var placeholder = new FontIcon { Glyph = "\uEB9F", FontSize = 22, Foreground = SharedLinksWindow.Tertiary, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var content = new Grid();
            content.Children.Add(placeholder);
            content.Children.Add(_image);
            // Only videos get the round badge in the picture's bottom-left corner.
            if (file.IsVideo)
            {
                var badge = new Border
                {
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(14),
                    Margin = new Thickness(7, 0, 0, 7),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Background = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0)),
                    Child = new FontIcon { Glyph = "\uF5B0", FontSize = 11, Foreground = new SolidColorBrush(Microsoft.UI.Colors.White) }
                };
                content.Children.Add(badge);
            }
            _picture = new Border
            {
                CornerRadius = new CornerRadius(PictureRadius),
                Background = new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)),
                Child = content
            };
            // Tapping the picture opens the link directly, without going through Perform.
            _picture.Tapped += (_, _) => BrowserLinks.Open(file.Url);
            // Falls back to "the link" when the file has no name.
            AutomationProperties.SetName(_picture, "Open " + (file.Name ?? "the link") + " in the browser");

            _title = new TextBlock { Text = SharedLinksLayout.Title(file), FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, Pad, 0, 0) };
            _meta = new TextBlock { Text = SharedLinksLayout.CardSummary(file), FontSize = 11, Foreground = SharedLinksWindow.Secondary, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) };

            var copy = new Button { Content = "Copy Link", HorizontalAlignment = HorizontalAlignment.Stretch, Height = Control, Padding = new Thickness(8, 0, 8, 0) };
            AutomationProperties.SetAutomationId(copy, "link." + file.Id + ".copy");
            // Builds a Copy item on the spot and hands it to Perform; the returned task is not
            // awaited.
            copy.Click += (_, _) => window.Perform(file, new LinkActions.Item(LinkActions.Kind.Copy, "Copy Link", false));

            var more = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 14 }, Width = 44, Height = Control, Padding = new Thickness(0) };
            AutomationProperties.SetAutomationId(more, "link." + file.Id + ".more");
            AutomationProperties.SetName(more, "More");
            // The flyout is created once; its items are refilled on each opening.
            more.Flyout = Menu();

            var row = new Grid { ColumnSpacing = 8, Margin = new Thickness(0, Pad, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(copy);
            Grid.SetColumn(more, 1);
            row.Children.Add(more);

            var stack = new StackPanel();
            stack.Children.Add(_picture);
            stack.Children.Add(_title);
            stack.Children.Add(_meta);
            stack.Children.Add(row);
            card.Child = stack;
        }

        /// <summary>Rebuilt each time it opens, so the toggles show the link's current state;
        /// a choice goes to the window's actions.</summary>
        private MenuFlyout Menu()
        {
            var menu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
            menu.Opening += (_, _) =>
            {
                menu.Items.Clear();
                // Whether the Studio licence is allowed is passed in, and LinkActions decides from
                // it which items to offer.
                foreach (var item in LinkActions.Menu(File, Services.Gate.Allows(LicenceFeature.Studio)))
                {
                    if (item.Kind == LinkActions.Kind.Separator)
                    {
                        menu.Items.Add(new MenuFlyoutSeparator());
                        continue;
                    }
                    // Download and expiry entries are toggles whose check mark comes from the
                    // item; everything else is a plain entry.
                    var entry = item.Kind switch
                    {
                        LinkActions.Kind.ToggleDownload or LinkActions.Kind.Expiry =>
                            new ToggleMenuFlyoutItem { Text = item.Title, IsChecked = item.Checked },
                        _ => new MenuFlyoutItem { Text = item.Title }
                    };
                    // Destructive entries are drawn in red.
                    if (item.Destructive) entry.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 107, 107));
                    // Expiry entries append their day count in invariant culture, giving ids such
                    // as link.abc.Expiry7, so each expiry choice keeps its own id.
                    AutomationProperties.SetAutomationId(entry, $"link.{File.Id}.{item.Kind}{(item.Kind == LinkActions.Kind.Expiry ? item.Days.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")}");
                    var chosen = item;
                    entry.Click += (_, _) => _window.Perform(File, chosen);
                    menu.Items.Add(entry);
                }
            };
            return menu;
        }

        /// <summary>Sizes the card for its column, the picture's height following from the
        /// width inside the card's padding and border.</summary>
        public void Layout(double width)
        {
            Width = width;
            // The picture's width is the card's width minus padding and border on both sides: 2 ×
            // (10 + 1) = 22, so a 300-wide card gives 278.
            var inner = width - 2 * (Pad + Line);
            _picture.Height = SharedLinksLayout.PictureHeight(inner);
        }

        /// <summary>
        /// Decodes the bytes through an in-memory stream and shows the resulting image.
        /// </summary>
        public async Task SetThumbnail(byte[] jpeg)
        {
            var bitmap = new BitmapImage();
            using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
            await stream.WriteAsync(jpeg.AsBuffer());
            // Writing leaves the stream at its end; rewinding lets the decoder read from the first
            // byte.
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
            _image.Source = bitmap;
        }
    }

    /// <summary>Asks for a link's password, null when the user cancels.</summary>
    private async Task<string?> AskPassword(SharedFile f)
    {
        // The dialog's title, message and button texts come from LinkActions for this file.
        var (title, message, set, cancel) = LinkActions.PasswordDialog(f);
        var box = new PasswordBox { Width = 280 };
        AutomationProperties.SetAutomationId(box, "sharedLinks.password");
        var stack = new StackPanel { Spacing = 12 };
        stack.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 320 });
        stack.Children.Add(box);
        // A ContentDialog in a desktop window needs the XamlRoot of the window's content to show
        // at all.
        var dialog = new ContentDialog { Title = title, Content = stack, PrimaryButtonText = set, CloseButtonText = cancel, DefaultButton = ContentDialogButton.Primary, XamlRoot = Content.XamlRoot, RequestedTheme = ElementTheme.Dark };
        MacControls.AccentButtons(dialog);
        // Any text, even an empty one, comes back on the primary button; the length check in
        // Perform decides whether it is accepted.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? box.Password : null;
    }

    /// <summary>Asks before a destructive action, with Cancel as the default; true when the
    /// user confirms.</summary>
    private async Task<bool> Confirm((string Title, string Message, string Delete, string Cancel) words)
    {
        // Cancel is the default button, so pressing Enter backs out of the deletion.
        var dialog = new ContentDialog
        {
            Title = words.Title,
            Content = words.Message,
            PrimaryButtonText = words.Delete,
            CloseButtonText = words.Cancel,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = ElementTheme.Dark
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>Carries out a card's menu choice on its link.</summary>
    public async Task Perform(SharedFile f, LinkActions.Item item, string? password = null, bool ask = true)
    {
        // Without a cloud, every choice is ignored.
        if (CloudFeature.Cloud is not { } cloud) return;
        switch (item.Kind)
        {
            case LinkActions.Kind.Copy:
                // Copy hands the link to CloudFeature.Show as a shared outcome rather than
                // touching the clipboard here.
                CloudFeature.Show(new Cloud.Outcome.Shared(f.Url));
                break;
            case LinkActions.Kind.Open:
                BrowserLinks.Open(f.Url);
                break;
            case LinkActions.Kind.SetPassword:
                // Password, expiry and download options need the Studio licence; when the gate's
                // check fails, the action stops.
                if (!Services.Gate.Check(LicenceFeature.Studio)) break;
                // A caller can pass the password in; otherwise the dialog asks, and a cancel ends
                // the action.
                password ??= await AskPassword(f);
                if (password is null) break;
                // Counts text elements rather than UTF-16 chars, so "cafe" followed by a combining
                // accent counts as 4 and passes.
                if (StringInfo.ParseCombiningCharacters(password).Length < 4)
                {
                    Tell(LinkActions.PasswordTooShort);
                    break;
                }
                // The update's result picks which notice PasswordSet returns.
                Tell(LinkActions.PasswordSet(await cloud.UpdateAsync(f, new Some<string>(password), null)));
                break;
            case LinkActions.Kind.RemovePassword:
                if (!Services.Gate.Check(LicenceFeature.Studio)) break;
                // The null password is wrapped in Some, while the expiry argument is passed as a
                // bare null.
                Tell(LinkActions.PasswordRemoved(await cloud.UpdateAsync(f, new Some<string?>(null), null)));
                break;
            case LinkActions.Kind.Expiry:
                if (!Services.Gate.Check(LicenceFeature.Studio)) break;
                // The expiry date comes from the item's day count, measured from the current UTC
                // time.
                var when = LinkActions.ExpiryDate(item.Days, DateTime.UtcNow);
                Tell(LinkActions.ExpirySet(await cloud.UpdateAsync(f, null, new Some<DateTime?>(when)), when));
                break;
            case LinkActions.Kind.ToggleDownload:
                if (!Services.Gate.Check(LicenceFeature.Studio)) break;
                // Asks for the opposite of the link's current download setting; a notice appears
                // only when the update fails.
                if (!await cloud.UpdateAsync(f, null, null, !f.AllowDownload)) Tell(LinkActions.DownloadFailed);
                break;
            case LinkActions.Kind.Delete:
                // Passing ask as false deletes without the confirmation dialog.
                if (ask && !await Confirm(LinkActions.DeleteDialog)) break;
                Tell(LinkActions.Deleted(await cloud.DeleteAsync(f)));
                break;
        }
    }

    /// <summary>Shows the outcome of a card menu choice as a notice.</summary>
    private static void Tell((string Title, string Message, double Seconds) n) => Say.Notice(n.Title, n.Message, n.Seconds);
}
