namespace Clap.Media.Recording;

/// <summary>A capability probe's verdict: whether a master stream and 120 fps are allowed, and why.</summary>
public sealed record EncoderCapability(bool Master, bool Fps120, string Reason, double PairFps, string Encoder)
{
    /// <summary>The optimistic verdict before anything was measured.</summary>
    public static readonly EncoderCapability Unknown = new(true, true, "not measured", 0, "?");
}
