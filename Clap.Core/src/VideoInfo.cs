namespace Clap.Core;

/// <summary>
/// What is known about a clip's video: its natural size, duration, whether it
/// decodes, its codec, an optional preferred transform and its frame times.
/// </summary>
public sealed record VideoInfo(
    CGSize NaturalSize,
    double Duration,
    bool IsDecodable=true,
    string? CodecName=null,
    CGAffineTransform? PreferredTransform=null,
    FrameTimes? Frames=null);
