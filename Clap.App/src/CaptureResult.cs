using Clap.Media;

namespace Clap.App;

/// <summary>What the result card shows after a screenshot or a recording.</summary>
public sealed record CaptureResult(string? File, BgraImage? Thumbnail, string Title, string Subtitle, string? Note,
    bool IsVideo, string? Mark = null);
