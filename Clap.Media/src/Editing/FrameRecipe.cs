using System.Collections.Generic;
using Clap.Core;
using Vortice.Mathematics;

namespace Clap.Media.Editing;

/// <summary>Everything needed to draw one frame of the framed video: its size, the background, where the content sits, its
/// corners and shadow, the moments showing, the stickers, the camera bubble and an optional image layer.</summary>
public sealed record FrameRecipe
{
    /// <summary>The final image's pixel size.</summary>
    public required int Width { get; init; }
    /// <summary>
    /// Content, shadow and bubble positions are in this pixel space.
    /// </summary>
    public required int Height { get; init; }

    /// <summary>The colour the image is cleared to before the background is drawn; opaque black by default.</summary>
    public Color4 Clear { get; init; } = new(0, 0, 0);

    /// <summary>The background, drawn to the whole image.</summary>
    public BackgroundFill Background { get; init; }

    /// <summary>Where the content sits, within the whole image.</summary>
    public required CGRect Content { get; init; }

    /// <summary>Radius of the content's rounded corners.</summary>
    public double ContentRadius { get; init; }

    /// <summary>The drop shadow cast by the content.</summary>
    public ShadowSpec ContentShadow { get; init; }

    /// <summary>The moments that are showing.</summary>
    public required IReadOnlyList<SourceMoment> Moments { get; init; }

    /// <summary>Whether moments are drawn with high-quality scaling.</summary>
    public bool HighQuality { get; init; }

    /// <summary>The floating stickers to draw over the content.</summary>
    public IReadOnlyList<Sprite> Sprites { get; init; } = System.Array.Empty<Sprite>();

    /// <summary>The camera bubble, if any.</summary>
    public CameraBubble Bubble { get; init; }

    /// <summary>An optional image layer drawn with the background.</summary>
    public FrameLayer Layer { get; init; }
}
