/*
 * Builds the dark styled pieces of the recording editor's side panels: shared colors and sizes,
 * factory methods for bordered panels, icon and text buttons and text blocks, and small row
 * classes that pair a label with a slider, a switch or a segmented selector. Every factory call
 * creates new controls and brushes, so nothing is shared between the controls it returns. Most
 * controls get an automation id, and many also get an automation name. Segments tracks its own
 * selected index and raises Chosen only when the user clicks a segment, not when code calls
 * Select.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinAppSDKColor = Windows.UI.Color;

namespace Clap.App.RecordingEditorUI;

internal static class PanelKit
{
	public static readonly WinAppSDKColor Canvas = WinAppSDKColor.FromArgb(255, 15, 15, 15);
	public static readonly WinAppSDKColor Surface = WinAppSDKColor.FromArgb(255, 30, 30, 30);
	/// <summary>
	/// The first FromArgb argument is alpha, so Edge, Label and Value are translucent white over
	/// the dark surfaces. For example, 26 of 255 gives about a 10% white hairline.
	/// </summary>
	public static readonly WinAppSDKColor Edge = WinAppSDKColor.FromArgb(26, 255, 255, 255);
	public static readonly WinAppSDKColor Well = WinAppSDKColor.FromArgb(255, 15, 15, 15);
	public static readonly WinAppSDKColor Label = WinAppSDKColor.FromArgb(158, 255, 255, 255);
	public static readonly WinAppSDKColor Value = WinAppSDKColor.FromArgb(107, 255, 255, 255);

	/// <summary>
	/// All sizes are WinUI device-independent pixels. In Panel, new CornerRadius(CornerRadius)
	/// resolves the type name in the new expression and passes this constant as the argument.
	/// </summary>
	public const double CornerRadius = 14;
	public const double Margin = 12;
	public const double PanelWidth = 248;
	public const double Padding = 16;
	public const double ControlHeight = 28;
	public const double RowGap = 12;
	public const double SectionGap = 12;
	public const double Radius = 7;

	public static SolidColorBrush Brush(WinAppSDKColor c) => new(c);

	public static Border Panel(UIElement? child = null) => new()
	{
		Background = Brush(Surface),
		BorderBrush = Brush(Edge),
		BorderThickness = new Thickness(1),
		CornerRadius = new CornerRadius(CornerRadius),
		Child = child,
	};

	/// <summary>
	/// Zero padding and zero minimum sizes let width and ControlHeight decide the button size. The
	/// tooltip text is also used as the automation name, because an icon-only button has no text of
	/// its own.
	/// </summary>
	public static Button IconButton(string glyph, string tip, string id, double width = 32)
	{
		var b = new Button
		{
			Content = new FontIcon { Glyph = glyph, FontSize = 14 },
			Width = width,
			Height = ControlHeight,
			Padding = new Thickness(0),
			MinWidth = 0,
			MinHeight = 0,
			Background = Brush(Colors.Transparent),
			BorderThickness = new Thickness(0),
			CornerRadius = new CornerRadius(Radius),
		};
		ToolTipService.SetToolTip(b, tip);
		AutomationProperties.SetName(b, tip);
		AutomationProperties.SetAutomationId(b, id);
		return b;
	}

	/// <summary>
	/// Sets template brushes on this button's own Resources, so only this instance is restyled.
	/// Unchecked it is transparent. Checked it gets a faint white fill (alpha 31, 41 on hover, 25
	/// when pressed) and the shared accent brush as the glyph color.
	/// </summary>
	public static ToggleButton IconToggle(string glyph, string tip, string id)
	{
		var accent = Editor.MacControls.AccentBrush;
		var b = new ToggleButton
		{
			Content = new FontIcon { Glyph = glyph, FontSize = 14 },
			Width = 32,
			Height = ControlHeight,
			Padding = new Thickness(0),
			MinWidth = 0,
			MinHeight = 0,
			CornerRadius = new CornerRadius(Radius),
		};
		b.Resources["ToggleButtonBackground"] = Brush(Colors.Transparent);
		b.Resources["ToggleButtonBorderBrush"] = Brush(Colors.Transparent);
		b.Resources["ToggleButtonBackgroundChecked"] = Brush(WinAppSDKColor.FromArgb(31, 255, 255, 255));
		b.Resources["ToggleButtonBackgroundCheckedPointerOver"] = Brush(WinAppSDKColor.FromArgb(41, 255, 255, 255));
		b.Resources["ToggleButtonBackgroundCheckedPressed"] = Brush(WinAppSDKColor.FromArgb(25, 255, 255, 255));
		b.Resources["ToggleButtonForegroundChecked"] = accent;
		b.Resources["ToggleButtonForegroundCheckedPointerOver"] = accent;
		b.Resources["ToggleButtonForegroundCheckedPressed"] = accent;
		b.Resources["ToggleButtonBorderBrushChecked"] = Brush(Colors.Transparent);
		ToolTipService.SetToolTip(b, tip);
		AutomationProperties.SetName(b, tip);
		AutomationProperties.SetAutomationId(b, id);
		return b;
	}

	/// <summary>
	/// CharacterEllipsis trims long names with an ellipsis instead of letting them run under the
	/// right-aligned value in a SliderRow caption.
	/// </summary>
	public static TextBlock LabelText(string text) => new()
	{
		Text = text,
		FontSize = 12,
		Foreground = Brush(Label),
		VerticalAlignment = VerticalAlignment.Center,
		TextTrimming = TextTrimming.CharacterEllipsis,
	};

	public static TextBlock ValueText(string text) => new()
	{
		Text = text,
		FontSize = 11,
		Foreground = Brush(Value),
		VerticalAlignment = VerticalAlignment.Center,
		HorizontalAlignment = HorizontalAlignment.Right,
	};

	public static TextBlock Header(string text) => new()
	{
		Text = text,
		FontSize = 11,
		FontWeight = FontWeights.SemiBold,
		Foreground = Brush(Label),
		Margin = new Thickness(0, 0, 0, 2),
	};

	/// <summary>
	/// The automation id is set only when id is non-null; otherwise the note keeps none.
	/// </summary>
	public static TextBlock Note(string text, string? id = null)
	{
		var t = new TextBlock
		{
			Text = text,
			FontSize = 11,
			Foreground = Brush(Value),
			TextWrapping = TextWrapping.Wrap,
			LineHeight = 15,
		};
		if (id != null)
		{
			AutomationProperties.SetAutomationId(t, id);
		}
		return t;
	}

	/// <summary>
	/// Stretches to the width of its container; title gives both the visible text and the
	/// automation name.
	/// </summary>
	public static Button TextButton(string title, string id)
	{
		var b = new Button
		{
			Content = title,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Height = ControlHeight,
			Padding = new Thickness(8, 0, 8, 0),
			FontSize = 12,
			CornerRadius = new CornerRadius(Radius),
			MinHeight = 0,
		};
		AutomationProperties.SetAutomationId(b, id);
		AutomationProperties.SetName(b, title);
		return b;
	}

	public sealed class SliderRow
	{
		public StackPanel View { get; }
		public Slider Slider { get; }
		public TextBlock ValueLabel { get; }
		public TextBlock NameLabel { get; }

		/// <summary>
		/// The caption Grid has no column definitions, so both labels share one cell, with the name
		/// at its default left alignment and the value right-aligned. ValueLabel starts empty and
		/// is left to the caller to fill. The slider spans 0 to 1 in steps of 0.001, or 1001
		/// positions, and negative margins pull it closer to the caption.
		/// </summary>
		public SliderRow(string name, string id)
		{
			NameLabel = LabelText(name);
			ValueLabel = ValueText("");
			var caption = new Grid();
			caption.Children.Add(NameLabel);
			caption.Children.Add(ValueLabel);
			Slider = Editor.MacControls.PanelSlider(new Slider
			{
				Minimum = 0,
				Maximum = 1,
				StepFrequency = 0.001,
				Height = 32,
				Margin = new Thickness(0, -4, 0, -6),
				IsThumbToolTipEnabled = false,
			});
			AutomationProperties.SetAutomationId(Slider, id);
			AutomationProperties.SetName(Slider, name);
			View = new StackPanel { Spacing = 2 };
			View.Children.Add(caption);
			View.Children.Add(Slider);
		}
	}

	public sealed class SwitchRow
	{
		public Grid View { get; }
		public ToggleSwitch Switch { get; }
		public TextBlock NameLabel { get; }

		/// <summary>
		/// The star column takes the remaining width for the label, and the Auto column sizes to
		/// the switch. The automation id and the column are set on the control returned by
		/// PanelSwitch, which is the one added to View.
		/// </summary>
		public SwitchRow(string name, string id)
		{
			NameLabel = LabelText(name);
			var toggle = new ToggleSwitch { HorizontalAlignment = HorizontalAlignment.Right };
			Switch = Editor.MacControls.PanelSwitch(toggle);
			AutomationProperties.SetAutomationId(Switch, id);
			AutomationProperties.SetName(Switch, name);
			View = new Grid { Height = ControlHeight };
			View.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			View.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			View.Children.Add(NameLabel);
			Grid.SetColumn(Switch, 1);
			View.Children.Add(Switch);
		}
	}

	/// <summary>
	/// A row of equal-width toggle buttons that behaves as a single-choice selector, shown inside a
	/// rounded well.
	/// </summary>
	public sealed class Segments
	{
		/// <summary>
		/// -1 means no segment has been selected yet. Nothing is checked until Select runs or the
		/// user clicks.
		/// </summary>
		public int Selected { get; private set; } = -1;

		public event Action<int>? Chosen;

		public Border View { get; }

		private readonly List<ToggleButton> _buttons = new();
		private readonly Grid _row = new();
		private readonly List<Shape> _glyphs = new();
		/// <summary>
		/// True while Select is updating the buttons, so clicks arriving then are ignored.
		/// </summary>
		private bool _setting;

		public Segments(IReadOnlyList<string> labels, string id, Func<int, Shape?>? glyph = null, IReadOnlyList<string>? tips = null)
		{
			// Adds one star column per label, so three labels give three columns, each a third of
			// the row.
			for (var i = 0; i < labels.Count; i++)
			{
				_row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				UIElement content = new TextBlock
				{
					Text = labels[i],
					FontSize = 12,
					FontWeight = FontWeights.Medium,
					TextTrimming = TextTrimming.CharacterEllipsis,
				};
				// Labels are still required when a glyph factory is given: they become the tooltip
				// (unless tips are given) and the automation name, and a null from the factory
				// falls back to the text label.
				if (glyph != null && glyph(i) is { } shape)
				{
					_glyphs.Add(shape);
					content = shape;
				}
				var b = new ToggleButton
				{
					Content = content,
					HorizontalAlignment = HorizontalAlignment.Stretch,
					VerticalAlignment = VerticalAlignment.Stretch,
					Padding = new Thickness(2, 0, 2, 0),
					MinWidth = 0,
					MinHeight = 0,
					CornerRadius = new CornerRadius(Radius),
					BorderThickness = new Thickness(0.5),
				};
				Look(b);
				// Tooltips appear only for glyph segments or when tips are passed. tips[i] wins,
				// and labels[i] is used otherwise.
				if (glyph != null || tips != null)
				{
					ToolTipService.SetToolTip(b, tips?[i] ?? labels[i]);
				}
				// A for loop shares one i across all iterations, so each handler must capture its
				// own copy. Without it, every click would report labels.Count.
				var index = i;
				// The click has already toggled the button's IsChecked. Select then re-applies the
				// one-checked state, so clicking the current segment leaves it checked, and Chosen
				// still fires.
				b.Click += (_, _) =>
				{
					if (_setting)
					{
						return;
					}
					Select(index);
					Chosen?.Invoke(index);
				};
				// Each segment's id is the row id plus its index, for example "mode.0", "mode.1".
				AutomationProperties.SetAutomationId(b, $"{id}.{i}");
				AutomationProperties.SetName(b, labels[i]);
				Grid.SetColumn(b, i);
				_row.Children.Add(b);
				_buttons.Add(b);
			}
			View = new Border
			{
				Background = PanelKit.Brush(PanelKit.Well),
				CornerRadius = new CornerRadius(9),
				Padding = new Thickness(2),
				Height = ControlHeight,
				Child = _row,
			};
			AutomationProperties.SetAutomationId(View, id);
		}

		/// <summary>
		/// There is no bounds check. An index matching no button, such as -1, unchecks every
		/// segment, gives every glyph the dim stroke, and is still stored in Selected.
		/// </summary>
		public void Select(int i)
		{
			_setting = true;
			Selected = i;
			for (var index = 0; index < _buttons.Count; index++)
			{
				_buttons[index].IsChecked = index == i;
				if (_buttons[index].Content is TextBlock label)
				{
					label.FontWeight = index == i ? FontWeights.SemiBold : FontWeights.Medium;
				}
			}
			for (var index = 0; index < _glyphs.Count; index++)
			{
				_glyphs[index].Stroke = PanelKit.Brush(index == i ? ChosenText : OtherText);
			}
			_setting = false;
		}

		private static readonly WinAppSDKColor ChosenText = WinAppSDKColor.FromArgb(242, 255, 255, 255);
		private static readonly WinAppSDKColor OtherText = WinAppSDKColor.FromArgb(140, 255, 255, 255);

		/// <summary>
		/// Fills the template keys for the base state (empty suffix) and for PointerOver, Pressed
		/// and Disabled, producing keys like ToggleButtonBackgroundPointerOver. The unchecked look
		/// stays transparent; the checked look uses a gradient from 62 grey at the top to 50 grey
		/// at the bottom. Disabled text drops to alpha 64 when unchecked and 110 when checked.
		/// </summary>
		private static void Look(ToggleButton b)
		{
			var clear = PanelKit.Brush(Colors.Transparent);
			var chosen = new LinearGradientBrush
			{
				StartPoint = new Windows.Foundation.Point(0, 0),
				EndPoint = new Windows.Foundation.Point(0, 1),
				GradientStops =
				{
					new GradientStop { Color = WinAppSDKColor.FromArgb(255, 62, 62, 62), Offset = 0 },
					new GradientStop { Color = WinAppSDKColor.FromArgb(255, 50, 50, 50), Offset = 1 },
				},
			};
			foreach (var state in new[] { "", "PointerOver", "Pressed", "Disabled" })
			{
				b.Resources["ToggleButtonBackground" + state] = clear;
				b.Resources["ToggleButtonBorderBrush" + state] = clear;
				b.Resources["ToggleButtonForeground" + state] = PanelKit.Brush(state == "Disabled" ? WinAppSDKColor.FromArgb(64, 255, 255, 255) : OtherText);
				b.Resources["ToggleButtonBackgroundChecked" + state] = chosen;
				b.Resources["ToggleButtonBorderBrushChecked" + state] = PanelKit.Brush(WinAppSDKColor.FromArgb(97, 0, 0, 0));
				b.Resources["ToggleButtonForegroundChecked" + state] = PanelKit.Brush(state == "Disabled" ? WinAppSDKColor.FromArgb(110, 255, 255, 255) : ChosenText);
			}
		}

		/// <summary>
		/// Set-only. It enables or disables each segment button, while the View border itself is
		/// left untouched.
		/// </summary>
		public bool IsEnabled
		{
			set
			{
				foreach (var b in _buttons)
				{
					b.IsEnabled = value;
				}
			}
		}
	}
}
