namespace Clap.Core;

/// <summary>
/// The note on how slow a slow-mo can go at this recording's frame rate.
/// </summary>
public sealed partial class RecordingInspector
{
    /// <param name="slowest">The slowest speed a slow-mo can play at in this recording.</param>
    /// <param name="fps">The frames a second the video was recorded at, in the line's words.</param>
    public static string SlowLimitText(double slowest, int fps) => slowest >= 1
        ? $"This video has {fps} frames a second: too few to slow down well. A 1× slow-mo still plays a sped-up clip in real time."
        : $"Slower than {RecordingTimeline.SpeedLabel(slowest)} needs more frames a second (this video has {fps}). Recordings at 120 fps (Settings → Frame Rate) go down to 0.25×.";
}
