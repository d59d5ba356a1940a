
/*
 * Declares the inspector's controls as get-only properties that the constructor fills once;
 * Refresh and MomentChanged then write their values and hidden and enabled states. Non-nullable
 * controls exist for every recording, and nullable ones only when the recording has the matching
 * data.
 */
namespace Clap.Core;

/// <summary>
/// The controls of each panel. The constructor makes only those the recording has; the others stay null.
/// </summary>
public sealed partial class RecordingInspector
{
    public const string WebcamPlaceNote = "Drag the camera on the video to place it: it snaps to the corners and the middle (hold Alt not to). Drag its handle to resize it.";
    public const string WebcamMotionNote = "Move the playhead, then drag the camera: each place becomes a keyframe, and the camera glides there.";

    public Item AddNote { get; }
    public SliderRow Depth { get; }
    /// <summary>
    /// Made only when the recording has a pointer track, so Refresh checks it for null.
    /// </summary>
    public Item? Follow { get; }
    public Item AreaNote { get; }
    public Item DeleteButton { get; }
    public Segments SlowSpeed { get; }
    public Item SlowNote { get; }
    /// <summary>
    /// Made only when the slowest slow-mo is above SlowMo.SpeedChoices[0].
    /// </summary>
    public Item? SlowLimitNote { get; }
    public Item SlowDelete { get; }
    public Item? ResetButton { get; }
    public SliderRow Blur { get; }
    /// <summary>
    /// VoiceLevel and SystemLevel exist only when the document has two sounds.
    /// </summary>
    public SliderRow? VoiceLevel { get; }
    public SliderRow? SystemLevel { get; }
    public Item Hide { get; }
    public SliderRow Size { get; }
    public SliderRow Smoothing { get; }
    public Item Idle { get; }
    public Item Effect { get; }
    public Item Ripple { get; }
    public Item Arrow { get; }
    public Item PointerNote { get; }
    /// <summary>
    /// All the Webcam controls are made together, only with a webcam, so Refresh returns early on a
    /// null WebcamShown and uses the rest with !.
    /// </summary>
    public Item? WebcamShown { get; }
    public Segments? WebcamShape { get; }
    public SliderRow? WebcamSize { get; }
    public Item? WebcamRing { get; }
    public Item? WebcamShadow { get; }
    public Item? WebcamMirror { get; }
    public Item? WebcamPopOut { get; }
    public SliderRow? WebcamRise { get; }
    public SliderRow? WebcamZoom { get; }
    public Item? WebcamAnimate { get; }
    public SliderRow? WebcamGlide { get; }

    /// <summary>The frame the Frame panel shows.</summary>
    public FrameSettings FramePanelSettings { get; private set; }

    /// <summary>
    /// Multiplies by 100 before rounding, so 0.5 reads "50%".
    /// </summary>
    private static string Percent(double v) => $"{(int)CGMath.Rounded(v * 100)}%";
}
