using Vortice.Direct3D11;

namespace Clap.Media.Editing;

/// <summary>One decoded, uploaded frame: the GPU texture, where it starts and for how long it lasts on the
/// source timeline, plus the bookkeeping cells used by the frame cache.</summary>
public sealed class CachedFrame
{
    /// <summary>
    /// Time and Duration are in source-timeline seconds; the frame covers the half-open span from
    /// Time up to End.
    /// </summary>
    public CachedFrame(ID3D11Texture2D texture, double time, double duration)
    {
        Texture = texture;
        Time = time;
        Duration = duration;
    }

    /// <summary>
    /// The cache entry holds this texture; it is the same object the compositor draws.
    /// </summary>
    public ID3D11Texture2D Texture { get; }
    public double Time { get; }
    /// <summary>How long the frame stays current.</summary>
    public double Duration { get; internal set; }
    /// <summary>
    /// Derived on each read, so a later Duration change moves End too: Time 2.0 with Duration 0.04
    /// gives 2.04.
    /// </summary>
    public double End => Time + Duration;
    // The recency stamp used by the cache.
    internal long LastUsed;
    /// <summary>The successor is decoded and tied to this frame.</summary>
    internal bool NextKnown;
    /// <summary>The decode coalescing claim.</summary>
    internal long HandedOut;
}
