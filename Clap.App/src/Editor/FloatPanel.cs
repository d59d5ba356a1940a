using System;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using Clap.Core;
using Windows.Foundation;
using Windows.UI;

namespace Clap.App.Editor;

/// <summary>What's shared between the editor's floating panels — the material,
/// the rim, the plain button and the pictograms.</summary>
public static class PanelLook
{
    /// <summary>The panels' material: <see cref="FramePanelLayout.Surface"/>.</summary>
    public static Color Surface => Ink.C(FramePanelLayout.Surface);
    /// <summary>A floating panel's rim.</summary>
    public static Color Border => Color.FromArgb((byte)Math.Round(.10 * 255), 255, 255, 255);
    /// <summary>Ink at a set opacity, as over <see cref="Surface"/>.</summary>
    public static Color White(double alpha) =>
        Color.FromArgb((byte)Math.Round(255 * alpha), 255, 255, 255);
    /// <summary>The system's accent where the OS publishes one, ours by fallback.</summary>
    public static Color Accent
    {
        get
        {
            // UISettings can throw where the OS publishes no accent, so the fallback colour stands
            // in rather than letting the panel fail to build.
            try { return new UISettings().GetColorValue(UIColorType.Accent); }
            catch (Exception e) when (e is COMException or InvalidOperationException)
            { return Color.FromArgb(255, 10, 132, 255); }
        }
    }
    /// <summary>A rounded card in the panels' material, with a one-pixel rim.</summary>
    public static Border Card(double radius) => new()
    {
        Background = new SolidColorBrush(Surface),
        BorderBrush = new SolidColorBrush(Border),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(radius),
    };
    /// <summary>
    /// A button with its own template: a plain grid around the content that takes
    /// the button's background, rim, padding and corner radius, centred content
    /// and no hover or press visuals of its own.
    /// </summary>
    public static Button PlainButton(string id, string name)
        => Plain(new Button(), id, name);
    /// <summary>
    /// Generic so a Button subclass keeps its own type through the chain; the id goes to
    /// AutomationId and the name to the accessible name.
    /// </summary>
    public static T Plain<T>(T b, string id, string name) where T : Button
    {
        // One template instance is shared by every plain button, since the lazy value is parsed
        // only once.
        b.Template = PlainTemplate.Value;
        // A fully transparent brush rather than none, so the template's grid still takes pointer
        // input across the whole button.
        b.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
        b.BorderThickness = new Thickness(0);
        b.Padding = new Thickness(0);
        // The template draws no focus state of its own, so the system focus rectangle is the only
        // keyboard cue.
        b.UseSystemFocusVisuals = true;
        AutomationProperties.SetAutomationId(b, id);
        AutomationProperties.SetName(b, name);
        return b;
    }
    /// <summary>
    /// Parsed from markup because a template with TemplateBindings can't be built in code.
    /// </summary>
    static readonly Lazy<ControlTemplate> PlainTemplate = new(() =>
        (ControlTemplate)XamlReader.Load(
            """<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button"><Grid Background="{TemplateBinding Background}" CornerRadius="{TemplateBinding CornerRadius}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" Padding="{TemplateBinding Padding}"><ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" Content="{TemplateBinding Content}" Foreground="{TemplateBinding Foreground}"/></Grid></ControlTemplate>"""));
    /// <summary>
    /// Uses the same path mini-language as XAML markup, so a malformed string fails here at
    /// conversion.
    /// </summary>
    public static Geometry Path(string data) => (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), data);
    /// <summary>
    /// Draws on an 18-unit square by default; the fill goes in first so the stroke is painted over
    /// it.
    /// </summary>
    public static UIElement Glyph(string stroke, string? fill = null, double size = 18, double thickness = 1.4)
    {
        var g = new Grid { Width = size, Height = size };
        if (fill != null) g.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = Path(fill), Fill = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)) });
        g.Children.Add(new Microsoft.UI.Xaml.Shapes.Path { Data = Path(stroke), Stroke = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255)), StrokeThickness = thickness, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round });
        return g;
    }
    /// <summary>
    /// Re-tints a glyph from <see cref="Glyph"/>: its strokes, its fill and any
    /// text in it, in one colour.
    /// </summary>
    public static void Tint(UIElement glyph, Color color)
    {
        // Only a panel from Glyph has children to re-tint; any other element is left as it is.
        if (glyph is not Panel panel) return;
        foreach (var child in panel.Children)
        {
            if (child is Microsoft.UI.Xaml.Shapes.Path path)
            {
                // A new brush per path keeps shared brushes from changing elsewhere, and a path
                // without a fill or stroke stays without one.
                if (path.Fill != null) path.Fill = new SolidColorBrush(color);
                if (path.Stroke != null) path.Stroke = new SolidColorBrush(color);
            }
            else if (child is TextBlock text) text.Foreground = new SolidColorBrush(color);
        }
    }
    /// <summary>A tool's name and its keyboard shortcut on one line of its tooltip.</summary>
    public static void Tip(UIElement element, string title, string? key)
    {
        var t = new TextBlock { FontSize = 12 };
        t.Inlines.Add(new Run { Text = title });
        if (key != null)
        {
            // The three spaces set the shortcut apart from the title; it is dimmed to half opacity
            // and set in a monospace face.
            t.Inlines.Add(new Run { Text = "   " + key, FontFamily = new FontFamily("Cascadia Mono, Consolas"), Foreground = new SolidColorBrush(White(.5)) });
        }
        ToolTipService.SetToolTip(element, new ToolTip { Content = t });
    }
}

/// <summary>Pictograms for the editor, drawn with <see cref="PanelLook.Glyph"/>.</summary>
public static class ToolIcons
{
    public static UIElement Scope() => PanelLook.Glyph("M9,4.25 A4.75,4.75 0 1 1 8.99,4.25 Z M9,1.5 V4.25 M9,13.75 V16.5 M1.5,9 H4.25 M13.75,9 H16.5", fill: "M9,7.75 A1.25,1.25 0 1 1 8.99,7.75 Z");
}
