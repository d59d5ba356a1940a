using Clap.Core;
using Vortice.Direct2D1;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Clap.Media.Editing;

/// <summary>
/// One composited source moment: the frame texture for one output time with its transform,
/// weight and optional sprites. Redactions and dims are placed using <see cref="MarkSpace"/>.
/// </summary>
public sealed record SourceMoment(
    ID3D11Texture2D Texture, Matrix3x2 Transform,
    double Weight = 1, IReadOnlyList<Sprite>? Sprites = null)
{
    /// <summary>The upright transform for this frame.</summary>
    public Matrix3x2 Upright { get; init; } = Matrix3x2.Identity;
    /// <summary>The mark-space transform for this frame.</summary>
    public Matrix3x2 MarkSpace { get; init; } = Matrix3x2.Identity;
    /// <summary>
    /// Empty by default, so a moment with no redactions draws none and callers can iterate without
    /// a null check; each entry is placed through MarkSpace rather than Transform.
    /// </summary>
    public IReadOnlyList<RecordingFrame.MarkRedaction> Redactions { get; init; } = Array.Empty<RecordingFrame.MarkRedaction>();
    /// <summary>
    /// Empty by default like Redactions, so a moment with no dims darkens nothing; the areas are
    /// also placed through MarkSpace.
    /// </summary>
    public IReadOnlyList<RecordingFrame.MarkDim> Dims { get; init; } = Array.Empty<RecordingFrame.MarkDim>();
}

/// <summary>A picture composited inside one source moment; the transform places it, the opacity and
/// smoothing control how it is drawn.</summary>
public sealed record Sprite(BgraImage Image, Matrix3x2 Transform,
    double Opacity = 1, bool Smooth = false);

/// <summary>The webcam bubble for one output moment.</summary>
public sealed record CameraBubble(
    ID3D11Texture2D Texture, CGRect Rect, bool Circle, double CornerRadius,
    bool Mirrored, double RingWidth, Color4 RingColour, ShadowSpec Shadow,
    double Opacity = 1)
{
    /// <summary>The bubble shape, or null.</summary>
    public WebcamShape? Shape { get; init; }
    /// <summary>The transform for the camera texture, or null.</summary>
    public Matrix3x2? CameraTransform { get; init; }
    /// <summary>True when the shadow should draw outside the mask only.</summary>
    public bool ShadowOutsideOnly { get; init; }
    /// <summary>The person mask texture, or null.</summary>
    public ID3D11Texture2D? PersonMask { get; init; }
    /// <summary>The region that the person mask maps to, or null.</summary>
    public CGRect? PersonRegion { get; init; }
}
