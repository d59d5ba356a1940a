using System.Threading;

using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;
using Microsoft.UI.Text;

using Clap.Core;

namespace Clap.App.Editor;

/// <summary>Shared mark fonts. The text face is Segoe UI Variable Display and the other roles use Segoe UI Variable Text,
/// each falling back to Segoe UI when it is not installed. Measure and render both build their formats here, so measured
/// text matches drawn text.</summary>
public static class MarkFonts {
    /// <summary>Role selecting the face and weight. Text is bold, Label and Caption are semibold, Regular is normal.</summary>
    public enum Kind { Text, Label, Regular, Caption }

    /// <summary>
    /// The installed-family lookup runs once, on first use, and is then shared by every format.
    /// Script is the face for all roles except Text.
    /// </summary>
    private static readonly Lazy<(string Text, string Script)> Families = new(() =>
    {
        string[] families = CanvasTextFormat.GetSystemFontFamilies();
        return (families.Contains("Segoe UI Variable Display") ? "Segoe UI Variable Display" : "Segoe UI",
            families.Contains("Segoe UI Variable Text") ? "Segoe UI Variable Text" : "Segoe UI");
    });

    /// <summary>A text format for <paramref name="kind"/> at device <paramref name="size"/>. The caller owns (and disposes) the
    /// result. Text lays out on one line, aligned top-left.</summary>
    public static CanvasTextFormat Format(double size, Kind kind) => new()
    {
        FontFamily = kind == Kind.Text ? Families.Value.Text : Families.Value.Script,
        FontWeight = kind switch
        {
            Kind.Text => FontWeights.Bold,
            Kind.Label or Kind.Caption => FontWeights.SemiBold,
            _ => FontWeights.Normal,
        },
        FontSize = (float)Math.Max(.01, size),
        WordWrapping = CanvasWordWrapping.NoWrap,
        HorizontalAlignment = CanvasHorizontalAlignment.Left,
        VerticalAlignment = CanvasVerticalAlignment.Top,
    };
}

/// <summary>Win2D-metric text measurer on the shared device. Results are cached per text, size and font role.</summary>
public sealed class Win2DMarkText : IMarkText
{
    /// <summary>
    /// Keyed on exact text, size and role, so every keystroke and zoom size adds an entry until the
    /// clear below.
    /// </summary>
    private readonly Dictionary<(string, double, MarkFonts.Kind), CGSize> _cache = [];
    private readonly Lock _lock = new();

    /// <summary>Text mark metrics.</summary>
    public CGSize TextSize(string text, double fontSize) => Measure(text, fontSize, MarkFonts.Kind.Text);
    /// <summary>Measure pill label metrics.</summary>
    public CGSize LabelSize(string text, double fontSize) => Measure(text, fontSize, MarkFonts.Kind.Label);
    /// <summary>Height of an empty line of text mark text.</summary>
    public double LineHeight(double fontSize) => Measure("", fontSize, MarkFonts.Kind.Text).Height;

    /// <summary>Size of <paramref name="text"/> laid out at <paramref name="fontSize"/> and <paramref name="kind"/>,
    /// including trailing spaces (width changes while typing). Height is the larger of the two layout heights.</summary>
    public CGSize Measure(string text, double fontSize, MarkFonts.Kind kind)
    {
        (string, double, MarkFonts.Kind) key = (text, fontSize, kind);
        // Building the layout also happens under the lock, so concurrent measurements run one at a
        // time and never build the same key twice.
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out CGSize hit))
            {
                return hit;
            }

            // The whole cache is dropped rather than evicting single entries. This caps it at
            // about 2049 entries; later calls simply re-measure.
            if (_cache.Count > 2048)
            {
                _cache.Clear();
            }

            using CanvasTextFormat format = MarkFonts.Format(fontSize, kind);
            using CanvasTextLayout layout = new(CanvasDevice.GetSharedDevice(), text, format, 0f, 0f);
            // Trailing spaces count toward width, so the caret advances as spaces are typed.
            Windows.Foundation.Rect ink = layout.LayoutBoundsIncludingTrailingWhitespace;
            // Height is the larger of the two layout heights, so neither measurement can be
            // shorter than the other. LineHeight relies on this path with empty text.
            CGSize result = new(ink.Width, Math.Max(ink.Height, layout.LayoutBounds.Height));
            _cache[key] = result;
            return result;
        }
    }
}
