using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Clap.Core;

/// <summary>
/// The frame's background choices: solid colours and two-colour gradients at -45 degrees, the
/// preset images, and the custom colour and custom image.
/// </summary>
public static class FrameBackground
{
    /// <summary>The preset rows: six gradients and four solid colours.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<SrgbColor>> Presets =
    [
        new[] { Hex(0xFF7E5F), Hex(0xFEB47B) },
        new[] { Hex(0xFF6A88), Hex(0xFF99AC) },
        new[] { Hex(0x7F53AC), Hex(0x647DEE) },
        new[] { Hex(0x2193B0), Hex(0x6DD5ED) },
        new[] { Hex(0x43E97B), Hex(0x38F9D7) },
        new[] { Hex(0x232526), Hex(0x414345) },
        new[] { SrgbColor.White },
        new[] { Hex(0xE9E9EE) },
        new[] { Hex(0x1C1C1E) },
        new[] { SrgbColor.Black },
    ];

    /// <summary>
    /// Indexed in step with Presets; Describe reads it for values 0 to 9.
    /// </summary>
    public static readonly IReadOnlyList<string> PresetNames =
    [ "Sunset", "Candy", "Violet", "Ocean", "Mint", "Graphite", "White", "Light grey", "Dark grey", "Black" ];

    public const double GradientAngle = -45;

    public const int ImageCount = 5;
    /// <summary>
    /// Image backgrounds start at 100, well clear of the preset indices and the negative custom
    /// tags.
    /// </summary>
    public const int FirstImage = 100;
    public const int CustomColorTag = -1;
    public const int CustomImageTag = -2;
    public const int CustomImageMaxSide = 3000;

    public static SrgbColor Hex(uint v) => SrgbColor.FromHex(v);
    public static string PresetImageFile(int i) => $"bg{i + 1}.jpg";

    /// <summary>The selected preset's colours; the custom colour when no preset is selected.</summary>
    public static IReadOnlyList<SrgbColor> Colors(FrameSettings s) =>
        s.Background >= 0 && s.Background < Presets.Count ? Presets[s.Background] : new[] { CustomColor(s) };

    /// <summary>The picked colour, its alpha defaulting to 1.</summary>
    public static SrgbColor CustomColor(FrameSettings s)
    {
        // Fewer than three components cannot form a colour, so the default custom colour is used.
        var c = s.Custom.Count >= 3 ? s.Custom : new FrameSettings().Custom;
        return new(c[0], c[1], c[2], c.Count > 3 ? c[3] : 1);
    }

    /// <summary>The selected preset image's index, or null.</summary>
    public static int? PresetImageIndex(FrameSettings s)
    {
        var i = s.Background - FirstImage;
        // Only 100 to 104 are preset images; other values give null.
        return i is >= 0 and < ImageCount ? i : null;
    }

    /// <summary>The background's display name, or null for an unknown value.</summary>
    public static string? Describe(int background) => background switch
    {
        < 0 => background == CustomColorTag ? "Custom Colour" : background == CustomImageTag ? "Your Image" : null,
        < 10 => PresetNames[background],
        >= FirstImage and < FirstImage + ImageCount => "Image " + (background - FirstImage + 1),
        _ => null,
    };
}
