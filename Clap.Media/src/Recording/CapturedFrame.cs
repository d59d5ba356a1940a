using Vortice.Direct3D11;
using Windows.Graphics;

namespace Clap.Media.Recording;

/// <summary>The surface and timing of one captured frame, with the regions that changed when
/// the capture reports them.</summary>
public readonly record struct CapturedFrame(
    ID3D11Texture2D Texture,
    TimeSpan Time,
    SizeInt32 ContentSize,
    IReadOnlyList<RectInt32>? DirtyRegions = null);
