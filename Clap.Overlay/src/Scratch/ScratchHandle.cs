#nullable enable

namespace Clap.Overlay.Scratch;

/// <summary>
/// Identifies an interactive handle on a
/// <see cref="Clap.Core.Scene.Stroke"/>
/// for the Scratch overlay. Corner and Edge address a point by
/// index within the stroke's Points array. The endpoint / Bend
/// cases address line-stroke control points that may not exist
/// as geometry-bearing StrokePoints — Bend in particular only
/// holds when the stroke has a non-null BendPoint.
/// </summary>
public abstract record ScratchHandle
{
    /// <summary>
    /// Records compare by value, so two Corner handles with the same Index are equal, and a Corner
    /// never equals an Edge with the same Index; handle lookup and hit-testing can rely on this.
    /// </summary>
    public sealed record Corner(int Index) : ScratchHandle;
    /// <summary>
    /// Index is not range-checked here; callers must keep it within the stroke's Points array.
    /// </summary>
    public sealed record Edge(int Index) : ScratchHandle;

    /// <summary>
    /// The dedicated rotation handle drawn above the
    /// stroke's bbox centre.
    /// </summary>
    public sealed record Rotate(int Index) : ScratchHandle;

    /// <summary>Endpoint 1 of a line stroke. Present iff Kind == Line.</summary>
    public sealed record LineStart : ScratchHandle;

    /// <summary>Endpoint 2 of a line stroke. Present iff Kind == Line.</summary>
    public sealed record LineEnd : ScratchHandle;

    /// <summary>Curve control point of a line stroke. Present iff Kind == Line AND BendPoint is non-null.</summary>
    public sealed record Bend : ScratchHandle;
}
