using System.Collections.Generic;
using Vortice.Mathematics;

namespace Clap.Media.Editing;

/// <summary>What fills the wallpaper — a solid colour, an angled gradient over the whole canvas, or a picture.</summary>
public abstract record BackgroundFill
{
    /// <summary>
    /// A single colour covering the whole canvas.
    /// </summary>
    public sealed record Solid(Color4 Colour) : BackgroundFill;
    /// <summary>
    /// Stop positions run from 0 to 1 along the angled axis.
    /// </summary>
    public sealed record Gradient(IReadOnlyList<(float At, Color4 Colour)> Stops, double AngleDegrees) : BackgroundFill;

    /// <summary>A background picture drawn to the canvas.</summary>
    public sealed record Picture(BgraImage Image) : BackgroundFill;
}
