namespace Clap.Core;

/// <summary>
/// The list of webcam keyframes: one row per keyframe, showing when it happens and where
/// the bubble sits at that moment.
///
/// The arrangement (one fixed-height, inset row per keyframe plus 2pt of padding on either
/// side) and the words each row shows are worked out here; the panel reads [Height],
/// [Place] and the row words rather than re-typing them.
/// </summary>
public static class WebcamKeyframeList
{
    /// <summary>One row's height in points.</summary>
    public const double RowHeight = 28;

    /// <summary>The inset of every row, so a keyframe never runs to the list's corners.</summary>
    public const double Inset = 2;

    /// <summary>
    /// The height of <paramref name="count"/> keyframes: one RowHeight-tall row each, plus
    /// Inset on either side of the stack, and <b>nothing at all for an empty list</b>.
    /// </summary>
    public static double Height(int count) =>
        count == 0 ? 0 : count * RowHeight + Inset * 2;

    /// <summary>The words a row shows for its keyframe's corner and size.</summary>
    public static string Place(WebcamKeyframe k) =>
        (k.Corner switch
        {
            WebcamCorner.TopLeft => "Top Left",
            WebcamCorner.TopRight => "Top Right",
            WebcamCorner.BottomLeft => "Bottom Left",
            WebcamCorner.BottomRight => "Bottom Right",
            _ => "Placed",
        }) + " · " + (int)CGMath.Rounded(k.Size * 100) + "%";

    /// <summary>
    /// One row: a keyframe's time, its place words, and whether it is the current one,
    /// with the texts the panel shows for it.
    /// </summary>
    public readonly record struct Row(double? Time, string Place, bool Current)
    {
        /// <summary>The time the row's field shows and is edited in; "Cut" for a cut.</summary>
        public string TimeText => Time is not { } t
            ? "Cut"
            : RecordingTimeline.Label(t, 0.5);

        /// <summary>The row's accessibility label.</summary>
        public string AccessibilityLabel => "Keyframe at " + TimeText + ", " + Place;

        /// <summary>The remove control's label.</summary>
        public string RemoveLabel => "Remove the keyframe at " + TimeText;
    }
}
