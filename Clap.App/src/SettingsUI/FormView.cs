/*
 * Turns a SettingsForm model into a stack of native WinUI elements. Build walks the form's items
 * in order and hands each item kind to its own builder. It sets each element's top spacing from
 * Gap, using the item before it. Grouped rows become cards through Group and Card, and each card's
 * trailing widget comes from Control, which calls itself for Several. No handler here changes the
 * model directly: each user action is wrapped in a closure and passed to the caller's run
 * delegate. Theme brushes are looked up in Application.Current.Resources on every access.
 */
using System;
using System.Collections.Generic;
using Clap.App.Editor;
using Clap.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.UI;
using Control = Microsoft.UI.Xaml.Controls.Control;

namespace Clap.App.SettingsUI;

/// <summary>
/// Draws a <see cref="SettingsForm"/> with the Settings pane's own chrome:
/// grouped rows, system switches, and left-aligned field labels.
/// </summary>
internal static class FormView
{
    /// <summary>The card keyline's fixed measures, in pixels.</summary>
    public const double Inset = 24, CardPadding = 16;
    /// <summary>
    /// Space between the cards of one group, small enough that a group's rows read as a single
    /// block.
    /// </summary>
    public const double CardGap = 2;
    /// <summary>
    /// A card's minimum height. A wrapping title or note can still make a card taller.
    /// </summary>
    public const double RowHeight = 52;
    /// <summary>Choice fields share one measure so consecutive rows line up.</summary>
    public const double ChoiceWidth = 160;

    /// <summary>
    /// The lookup is repeated on every call and nothing is cached. The cast means the resource
    /// under the key must be a Brush.
    /// </summary>
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Like Res, this is evaluated on each read, so every element gets the brush current at build
    /// time.
    /// </summary>
    static Brush Secondary => Res("TextFillColorSecondaryBrush");

    static Brush Tertiary => Res("TextFillColorTertiaryBrush");

    /// <summary>The form as native WinUI: its items stacked top to bottom.</summary>
    public static StackPanel Build(SettingsForm form, Action<Action> run, double width)
    {
        // The width is the caller's and fixed. The top padding is 20, while the other three sides
        // use Inset (24).
        var panel = new StackPanel
        {
            Width = width,
            Padding = new Thickness(Inset, 20, Inset, Inset),
        };
        // Null only before the first item, which is how Gap gives the first element no space above
        // it.
        SettingsItem? previous = null;
        foreach (var item in form.Items)
        {
            // Unknown item kinds become an empty Border, so they still get a gap and a slot in the
            // stack.
            FrameworkElement element = item switch
            {
                SettingsItem.Header header => Header(header),
                SettingsItem.Group group => Group(group, run),
                SettingsItem.Note note => new TextBlock
                {
                    Text = KeepUnits(note.Text),
                    FontSize = 12,
                    Foreground = Secondary,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(2, 0, 2, 0),
                },
                SettingsItem.Aside aside => Aside(aside, run),
                SettingsItem.Hero hero => Hero(hero),
                SettingsItem.Title title => Title(title),
                SettingsItem.KeyLine key => KeyLine(key),
                SettingsItem.Primary primary => Primary(primary, run),
                SettingsItem.TryIt tryIt => TryIt(tryIt, run),
                _ => new Border(),
            };
            // The gap is added to the element's own margin rather than replacing it, so a
            // builder's margin survives: a Padded header keeps its left 2 and gains the gap on
            // top. Worked gaps: first item 0; Header then Group 8; Group then Header 26; Group
            // then Note 8; Hero then Group 24; Group then Group 20. A Header is checked as the
            // previous item first, so anything after a Header gets 8.
            element.Margin = Add(element.Margin, new Thickness(0, Gap(previous, item), 0, 0));
            panel.Children.Add(element);
            // Only the item itself is remembered, because Gap needs just its kind.
            previous = item;
        }
        return panel;
    }

    /// <summary>
    /// Sums each side separately, e.g. (2,0,0,0) plus (0,26,0,0) gives (2,26,0,0).
    /// </summary>
    static Thickness Add(Thickness a, Thickness b)
        => new(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);

    /// <summary>
    /// No text sits a unit of measure from its number over a wrap: the space after
    /// a number and a unit becomes a non-breaking space, and the group never
    /// splits whatever the width.
    /// </summary>
    public static string KeepUnits(string text)
        => System.Text.RegularExpressions.Regex.Replace(
            text, @"(\d) (TB|GB|MB|KB|fps|min|hours|Days|Hz)\b", "$1\u00A0$2");

    /// <summary>
    /// The spacing above an item by what precedes it, so a heading opens its
    /// group with room while a group's own rows stay one stack.
    /// </summary>
    static double Gap(SettingsItem? previous, SettingsItem item) => previous switch
    {
        null => 0,
        SettingsItem.Header => 8,
        _ when item is SettingsItem.Header => 26,
        _ when item is SettingsItem.Note => 8,
        _ when item is SettingsItem.Aside => 10,
        _ when item is SettingsItem.KeyLine => 26,
        _ when item is SettingsItem.Primary => 26,
        _ when previous is SettingsItem.Hero or SettingsItem.Title => 24,
        _ => 20,
    };

    /// <summary>
    /// A section heading: left-aligned, a touch larger than a card label. A locked
    /// heading also carries a lock glyph and the word "Studio" in a quieter measure,
    /// so the gate is explained where the feature lives.
    /// </summary>
    static FrameworkElement Header(SettingsItem.Header h)
    {
        // Same 14 px size as a card title but semibold. It is centred vertically so it lines up
        // with the lock and "Studio" beside it.
        var title = new TextBlock
        {
            Text = h.Text,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // An unlocked heading is just the text block, with no extra panel around it.
        if (!h.Locked) return Padded(title);

        // Horizontal so the title, the icon and the word "Studio" sit on one line, 6 px apart.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(title);
        // The icon uses the tertiary brush and a small offset (4 left, 1 down) to sit beside the
        // title's baseline.
        panel.Children.Add(new FontIcon
        {
            Glyph = "\uE72E",
            FontSize = 12,
            Foreground = Tertiary,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 1, 0, 0),
        });
        // The suffix shares the icon's quieter size and brush, so it reads as a note and not as
        // part of the title.
        panel.Children.Add(new TextBlock
        {
            Text = "Studio",
            FontSize = 12,
            Foreground = Tertiary,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The name goes on the whole panel, so assistive tech reads the heading and its gate
        // together, e.g. "Capture" becomes "Capture (Studio)".
        AutomationProperties.SetName(panel, h.Text + " (Studio)");
        return Padded(panel);
    }

    /// <summary>
    /// This replaces any margin the element had with a 2 px left indent. Notes and asides use the
    /// same 2 px, so their text lines up. Build later adds the vertical gap to this margin.
    /// </summary>
    static FrameworkElement Padded(FrameworkElement e)
    {
        e.Margin = new Thickness(2, 0, 0, 0);
        return e;
    }

    static FrameworkElement Group(SettingsItem.Group g, Action<Action> run)
    {
        // Cards are stacked CardGap (2 px) apart, the tight spacing that makes one group read as a
        // single block.
        var panel = new StackPanel { Spacing = CardGap };
        foreach (var row in g.Rows)
            panel.Children.Add(Card(row, run));
        return panel;
    }

    /// <summary>One keyline card: leading icon, aligned title and note, trailing control.</summary>
    public static FrameworkElement Card(SettingsRow row, Action<Action> run)
    {
        // The padding is 16 px on each side and 10 px top and bottom. MinHeight keeps short rows
        // at RowHeight.
        var card = new Grid
        {
            Background = Res("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Res("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(CardPadding, 10, CardPadding, 10),
            MinHeight = RowHeight,
            ColumnSpacing = 0,
        };
        // Three columns: icon (auto), text (star) and control (auto). The text column takes
        // whatever width is left, so long titles wrap instead of pushing the control out.
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The icon is optional. With no Grid.SetColumn call it sits in column 0, and with no icon
        // that column collapses to zero width.
        if (row.Icon is { } icon)
        {
            var mark = Icon(icon);
            // The right margin of 14 separates the icon from the text column.
            mark.Margin = new Thickness(0, 0, 14, 0);
            card.Children.Add(mark);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        var title = new TextBlock
        {
            Text = row.Title,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            FontWeight = row.Emphasis ? FontWeights.SemiBold : FontWeights.Normal,
        };
        // Automation ids are built from the row's Id, e.g. a row "sound" gives
        // "settings.title.sound". Ids are not unique if two rows share an Id.
        AutomationProperties.SetAutomationId(title, "settings.title." + row.Id);
        text.Children.Add(title);
        // The note is optional. When present it gets KeepUnits, so "4 GB" cannot split across
        // lines.
        if (row.Note is { } note)
        {
            var label = new TextBlock
            {
                Text = KeepUnits(note),
                FontSize = 12,
                Foreground = Secondary,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = false,
            };
            AutomationProperties.SetAutomationId(label, "settings.note." + row.Id);
            text.Children.Add(label);
        }
        Grid.SetColumn(text, 1);
        card.Children.Add(text);

        // The row title is passed in as the control's accessible name, so a switch is announced by
        // its row's label.
        if (row.Control is { } control)
        {
            var trailing = Control(control, row.Title, run);
            // The left margin keeps at least CardPadding between the wrapping text and the
            // control.
            trailing.Margin = new Thickness(CardPadding, 0, 0, 0);
            trailing.VerticalAlignment = VerticalAlignment.Center;
            trailing.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(trailing, 2);
            card.Children.Add(trailing);
        }
        return card;
    }

    /// <summary>
    /// The clap-blue initial of the plugin or service a row passes through, or a
    /// glyph on a faint tile standing in for a system component.
    /// </summary>
    static FrameworkElement Icon(SettingsIcon icon) => icon switch
    {
        SettingsIcon.Initial i => new Grid
        {
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Ellipse { Fill = new SolidColorBrush(ClapBlue) },
                new TextBlock
                {
                    Text = i.Letter,
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Colors.White),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        },
        SettingsIcon.Glyph g => new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(23, 255, 255, 255)),
            Child = new FontIcon { Glyph = g.Code, FontSize = 14, Foreground = new SolidColorBrush(Colors.White) },
        },
        _ => new Border(),
    };

    /// <summary>Clap's app blue.</summary>
    public static readonly Color ClapBlue = Color.FromArgb(0xFF, 0x0A, 0x85, 0xFF);

    /// <summary>One row's control; switches and combos are real WinUI controls.</summary>
    public static FrameworkElement Control(SettingsControl control, string name, Action<Action> run)
    {
        FrameworkElement element;
        // The Meter, Check and Several cases, and the default, return early. They therefore skip
        // the shared automation id at the end; Meter and Check set ids of their own.
        switch (control)
        {
            case SettingsControl.Toggle t:
                element = Toggle(t, name, run);
                break;
            case SettingsControl.Choice choice:
            {
                // Width is held between ChoiceWidth (160) and 260, so consecutive combo rows line
                // up unless an option is wider.
                var box = new ComboBox { MinWidth = ChoiceWidth, IsEnabled = choice.Enabled, MaxWidth = 260 };
                // Disabled options are still listed and stay visible; they just cannot be picked.
                foreach (var option in choice.Options)
                    box.Items.Add(new ComboBoxItem { Content = option.Title, IsEnabled = option.Enabled });
                // The selection is set before the handler is attached, so setting it does not
                // raise a change.
                box.SelectedIndex = choice.Selected;
                int chosen = choice.Selected; // the index the model last reported
                box.SelectionChanged += (_, _) =>
                {
                    int index = box.SelectedIndex;
                    // An index of -1 (nothing selected) is ignored, and so is re-picking the
                    // current index. Example: with chosen 2, picking 2 does nothing; picking 0
                    // sets chosen to 0 and hands run a closure calling Changed(0).
                    if (index < 0 || index == chosen) return;
                    chosen = index;
                    // The closure captures this event's own local index, so it passes the value
                    // picked at that moment whenever run invokes it.
                    run(() => choice.Changed(index));
                };
                AutomationProperties.SetName(box, name);
                element = box;
                break;
            }
            case SettingsControl.Button b:
            {
                var button = new Button { Content = b.Title, IsEnabled = b.Enabled };
                // An accent button gets its styling from MacControls before the click handler is
                // wired.
                if (b.Accent) MacControls.AccentButton(button);
                // The Press delegate itself is handed to run, so the press happens whenever and
                // however run invokes actions.
                button.Click += (_, _) => run(b.Press);
                // A button is named by its own title, not the row title passed in.
                AutomationProperties.SetName(button, b.Title);
                element = button;
                break;
            }
            case SettingsControl.Keys k:
                // A key set with two or more keys becomes keycaps; a single key stays plain text.
                // See KeyCaps.
                element = KeyCaps(k.Text, k.Dim);
                AutomationProperties.SetName(element, name + ": " + k.Text);
                break;
            // Long values are cut with an ellipsis at 260 px rather than wrapping.
            case SettingsControl.Value v:
                element = new TextBlock
                {
                    Text = v.Text,
                    Foreground = Secondary,
                    FontSize = 14,
                    MaxWidth = 260,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                };
                break;
            // A fixed 200 px column: the right-aligned caption above, the bar below.
            case SettingsControl.Meter m:
            {
                var meter = new StackPanel { Spacing = 6, Width = 200 };
                var text = new TextBlock
                {
                    Text = m.Text,
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Right,
                };
                AutomationProperties.SetAutomationId(text, "settings." + m.Id + ".text");
                meter.Children.Add(text);
                // The bar's range is 0 to 1, and the fraction is clamped into it. For example, 1.3
                // shows full and -0.2 shows empty.
                var bar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 1,
                    Value = Math.Clamp(m.Fraction, 0, 1),
                };
                AutomationProperties.SetName(bar, name + ": " + m.Text);
                AutomationProperties.SetAutomationId(bar, "settings." + m.Id);
                meter.Children.Add(bar);
                return meter;
            }
            case SettingsControl.Shortcut shortcut:
                // Recording and committing the key are left to ShortcutRecorder, which is given
                // the same run delegate.
                element = new ShortcutRecorder(shortcut, name, run);
                break;
            case SettingsControl.Check check:
            {
                // The check mark is a Segoe Fluent Icons glyph, drawn bold and black over the
                // success-coloured circle below.
                var mark = new TextBlock
                {
                    Text = "\uE73E",
                    FontFamily = new FontFamily("Segoe Fluent Icons"),
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Colors.Black),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                AutomationProperties.SetName(mark, check.Label);
                AutomationProperties.SetAutomationId(mark, "settings." + check.Id);
                // The same 28 px size as the row icons. The mark comes after the ellipse, so it is
                // drawn on top.
                return new Grid
                {
                    Width = 28,
                    Height = 28,
                    Children =
                    {
                        new Ellipse { Fill = Res("SystemFillColorSuccessBrush") },
                        mark,
                    },
                };
            }
            // Each inner control is built by this same method with the row's name, so every child
            // gets its own automation id from its own case.
            case SettingsControl.Several s:
            {
                var several = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                };
                foreach (var c in s.Controls)
                    several.Children.Add(Control(c, name, run));
                return several;
            }
            default:
                // An unknown control kind takes no space and gets no automation id.
                return new Border();
        }
        // Only reached by the Toggle, Choice, Button, Keys, Value and Shortcut cases.
        AutomationProperties.SetAutomationId(element, "settings." + control.Id);
        return element;
    }

    static FrameworkElement Toggle(SettingsControl.Toggle t, string name, Action<Action> run)
    {
        // The label starts from the model's value and is kept in step by the Toggled handler
        // below.
        var label = new TextBlock
        {
            Text = t.On ? "On" : "Off",
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // SettingsSwitch is given the switch already set to its state, so this initial IsOn is in
        // place before any handler is attached.
        var toggle = MacControls.SettingsSwitch(new ToggleSwitch { IsOn = t.On, IsEnabled = t.Enabled, VerticalAlignment = VerticalAlignment.Center });
        // A disabled switch also dims its label, so the pair reads as one unavailable control.
        if (!t.Enabled) label.Foreground = Res("TextFillColorDisabledBrush");
        bool on = t.On; // the value the model last reported, to tell a user toggle from our own refresh
        // The label follows every Toggled event, including ones whose value matches, because it is
        // updated before the early return.
        toggle.Toggled += (_, _) =>
        {
            label.Text = toggle.IsOn ? "On" : "Off";
            if (toggle.IsOn == on) return;
            on = toggle.IsOn;
            // The closure captures the variable on, not a copy, so it reads whatever on holds when
            // run invokes it.
            run(() => t.Changed(on));
        };
        AutomationProperties.SetName(toggle, name);
        // The id goes on the switch itself, not the panel, so automation can find and flip it.
        AutomationProperties.SetAutomationId(toggle, "settings." + t.Id);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(label);
        panel.Children.Add(toggle);
        return panel;
    }

    /// <summary>
    /// A held-key display: each key in a keycap, side by side. A single key is
    /// plain text. A dim set fades to a preview.
    /// </summary>
    public static FrameworkElement KeyCaps(string text, bool dim)
    {
        // Fewer than two keys (a single key, or an empty text giving none) falls back to plain
        // text.
        var caps = SplitKeys(text);
        if (caps.Count < 2)
            return new TextBlock
            {
                Text = text,
                FontSize = 14,
                Foreground = dim ? Tertiary : Res("TextFillColorPrimaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            };

        // A dim set fades the whole row to 45 % opacity. The single-key case instead switches to
        // the tertiary brush.
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Opacity = dim ? 0.45 : 1 };
        foreach (var key in caps) row.Children.Add(KeyCap(key));
        return row;
    }

    /// <summary>The keys of a held set, split at each '+' after the first character.</summary>
    public static List<string> SplitKeys(string text)
    {
        // The search for '+' starts at index 1, so a leading '+' is a key and not a separator.
        // Examples: "Ctrl+Shift+S" gives Ctrl, Shift, S; "Ctrl++" gives Ctrl, +; "+" gives +;
        // "Ctrl+" gives Ctrl; "" gives an empty list.
        var keys = new List<string>();
        var rest = text;
        while (rest.Length > 0)
        {
            var next = rest.IndexOf('+', 1);
            if (next < 0) { keys.Add(rest); break; }
            keys.Add(rest[..next]);
            rest = rest[(next + 1)..];
        }
        return keys;
    }

    /// <summary>One keycap.</summary>
    public static Border KeyCap(string key) => new()
    {
        MinWidth = 28,
        Height = 26,
        Padding = new Thickness(8, 0, 8, 1),
        CornerRadius = new CornerRadius(4),
        Background = Res("ControlFillColorSecondaryBrush"),
        BorderBrush = Res("ControlStrokeColorDefaultBrush"),
        BorderThickness = new Thickness(1, 1, 1, 2),
        Child = new TextBlock
        {
            Text = key,
            FontSize = 12,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>
    /// An indented explanation: the note in the left column, the control on its
    /// right edge.
    /// </summary>
    static FrameworkElement Aside(SettingsItem.Aside a, Action<Action> run)
    {
        // The 2 px left padding matches Note and Padded headers, so aside text lines up with them.
        var grid = new Grid
        {
            ColumnSpacing = 16,
            Padding = new Thickness(2, 0, 0, 0),
        };
        // The star column lets the note wrap. The auto column keeps the control at its natural
        // width on the right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = a.Text,
            FontSize = 12,
            Foreground = Secondary,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The aside's text is the control's accessible name, since there is no row title here.
        var control = Control(a.Control, a.Text, run);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
        return grid;
    }

    /// <summary>
    /// The app's icon, read from the Assets directory. The decoded size keeps a
    /// large pixel set from being held in memory by a small mark.
    /// </summary>
    public static Image AppIcon(double size) => new()
    {
        Source = new BitmapImage(new Uri(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Clap-256.png")))
        {
            // The image is decoded 256 px wide whatever size it is shown at; this view uses it at
            // 84 and 76.
            DecodePixelWidth = 256,
        },
        Width = size,
        Height = size,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>The About pane's head: the icon, the wordmark, the version with its build.</summary>
    static FrameworkElement Hero(SettingsItem.Hero h)
    {
        // Children are centred in a stack that is itself centred, so the block sits in the middle
        // of the pane.
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 2 };
        var icon = AppIcon(84);
        icon.Margin = new Thickness(0, 0, 0, 8);
        stack.Children.Add(icon);
        // A null brush leaves the default theme foreground in place.
        stack.Children.Add(Centred(h.Name, 22, FontWeights.SemiBold, null));
        var version = Centred(h.Version, 12, FontWeights.Normal, Secondary);
        version.IsTextSelectionEnabled = true;
        AutomationProperties.SetAutomationId(version, "settings.about.version"); // selectable, and the test's way to read it
        stack.Children.Add(version);
        // The byline uses the tertiary brush, one step quieter than the version above it.
        stack.Children.Add(Centred(h.Byline, 12, FontWeights.Normal, Tertiary));
        return stack;
    }

    /// <summary>Welcome's masthead: the icon above the app's name and one line about it.</summary>
    static FrameworkElement Title(SettingsItem.Title t)
    {
        // Spacing is 4 here against the Hero's 2, and the icon is smaller (76 against 84).
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 4 };
        var icon = AppIcon(76);
        icon.Margin = new Thickness(0, 0, 0, 10);
        stack.Children.Add(icon);
        stack.Children.Add(Centred(t.Text, 22, FontWeights.SemiBold, null));
        stack.Children.Add(Centred(t.Subtitle, 13, FontWeights.Normal, Secondary));
        return stack;
    }

    static TextBlock Centred(string text, double size, Windows.UI.Text.FontWeight weight, Brush? brush)
    {
        var block = new TextBlock
        {
            Text = text,
            FontSize = size,
            FontWeight = weight,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
        };
        // The brush is set only when given, so an omitted brush inherits the theme foreground
        // instead of overriding it.
        if (brush is not null) block.Foreground = brush;
        return block;
    }

    /// <summary>Each key above its action, in equal columns, with an optional caption below.</summary>
    static FrameworkElement KeyLine(SettingsItem.KeyLine k)
    {
        // Stretch lets the key grid span the full pane, so its star columns divide the whole
        // width.
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Spacing = 14,
        };
        var grid = new Grid { ColumnSpacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Each key adds one star column, so N keys get N equal widths.
        foreach (var (keyText, action) in k.Keys)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var stack = new StackPanel { Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center };
            // Never dimmed here: a key line always shows live keycaps, or plain text for a single
            // key.
            var capStatus = KeyCaps(keyText, false);
            capStatus.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(capStatus);
            stack.Children.Add(new TextBlock
            {
                Text = action,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Secondary,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            // Each column is named "action: keys", so the pair is read together.
            AutomationProperties.SetName(stack, action + ": " + keyText);
            // Count - 1 is the column just added in this pass, so each stack lands in its own
            // column.
            Grid.SetColumn(stack, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(stack);
        }
        panel.Children.Add(grid);
        if (k.Caption is { } caption)
            panel.Children.Add(Centred(caption, 12, FontWeights.Normal, Tertiary));
        return panel;
    }

    /// <summary>
    /// The welcome's try-it card: it waits with a progress ring until a capture
    /// lands, then shows a check and a green outline.
    /// </summary>
    static FrameworkElement TryIt(SettingsItem.TryIt t, Action<Action> run)
    {
        // This one flag picks both the outline colour (success or accent) and the status shown at
        // the card's top right.
        var captured = t.Look == WelcomeContent.TryLook.Captured;
        var card = new Grid
        {
            Background = Res("CardBackgroundFillColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            BorderBrush = captured ? Res("SystemFillColorSuccessBrush") : Res("AccentFillColorDefaultBrush"),
            Padding = new Thickness(18, 14, CardPadding, CardPadding),
        };
        // Text on the left fills the width, and the status gets an auto column on the right.
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        card.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stack = new StackPanel { Spacing = 10 };
        var heading = new TextBlock
        {
            Text = t.Heading,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetAutomationId(heading, "welcome.try.title");
        stack.Children.Add(heading);

        // "Keys" is optional: the chord caps show only when the source passes a text.
        if (t.Keys is { } keyText)
        {
            // Unlike KeyCaps, every key gets a cap here, even a single one, and the caps are
            // enlarged.
            var keys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            foreach (var keyName in SplitKeys(keyText))
            {
                var cap = KeyCap(keyName);
                // This enlarges the standard cap (28 by 26) to 36 by 32. The cast relies on KeyCap
                // always building a TextBlock child.
                cap.MinWidth = 36;
                cap.Height = 32;
                ((TextBlock)cap.Child).FontSize = 14;
                keys.Children.Add(cap);
            }
            AutomationProperties.SetName(keys, keyText);
            AutomationProperties.SetAutomationId(keys, "welcome.try.keys");
            stack.Children.Add(keys);
        }

        var detail = new TextBlock
        {
            Text = t.Detail,
            FontSize = 13,
            Foreground = Secondary,
            TextWrapping = TextWrapping.Wrap,
        };
        AutomationProperties.SetAutomationId(detail, "welcome.try.detail");
        stack.Children.Add(detail);
        // The cast below requires press to be a SettingsControl.Button; for any other kind Control
        // returns an element that is not a Button.
        if (t.Button is { } press)
        {
            // The card's button is the same Button a primary action is, laid out from the leading edge.
            var button = (Button)Control(press, t.Heading, run);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(button);
        }
        card.Children.Add(stack);

        // Once captured, the status is the Check control, which brings its own name and id. Until
        // then it is a spinning ring.
        FrameworkElement status = captured
            ? Control(new SettingsControl.Check("welcome.try.done", "Captured"), t.Heading, run)
            : new ProgressRing { IsActive = true, Width = 20, Height = 20 };
        // Only the ring needs a name and id set here, because the Check case sets its own in
        // Control.
        if (status is ProgressRing ring)
        {
            AutomationProperties.SetName(ring, "Waiting for your screenshot");
            AutomationProperties.SetAutomationId(ring, "welcome.try.waiting");
        }
        status.VerticalAlignment = VerticalAlignment.Top;
        status.Margin = new Thickness(12, 2, 0, 0);
        Grid.SetColumn(status, 1);
        card.Children.Add(status);
        AutomationProperties.SetAutomationId(card, "welcome.try");
        return card;
    }

    /// <summary>The one primary action, fixed-width and centred, its own group.</summary>
    static FrameworkElement Primary(SettingsItem.Primary p, Action<Action> run)
    {
        // Like the try-it card, this cast requires a Button control. The size overrides make the
        // action 180 by 36 whatever its title.
        var button = (Button)Control(p.Button, p.Button.Title, run);
        button.Width = 180;
        button.Height = 36;
        button.HorizontalAlignment = HorizontalAlignment.Center;
        return button;
    }
}
