namespace Clap.Core;

/// A span of media time: where a timeline starts and how long it runs.
public readonly record struct MediaTimeRange(MediaTime Start, MediaTime Duration)
{
    /// <summary>
    /// Start plus Duration, so a negative duration puts the end before the start.
    /// </summary>
    public MediaTime End => Start + Duration;

    public static MediaTimeRange FromEnds(MediaTime start, MediaTime end) => new(start, end - start);

    /// <summary>
    /// Half-open: the start is inside, the end is not, so two ranges that meet share no instant.
    /// </summary>
    public bool Contains(MediaTime t) => t >= Start && t < End;
}
