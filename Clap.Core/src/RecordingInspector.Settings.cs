
namespace Clap.Core;

/// <summary>
/// The hooks the window sets: the moment a moving camera is placed at (<see cref="RecordingInspector.Moment"/>),
/// the canvas it is drawn on (<see cref="RecordingInspector.Canvas"/>), where to move the playhead, where to put a
/// notice, and how a person is found in the webcam footage.
/// </summary>
public sealed partial class RecordingInspector
{
    /// <summary>The playhead's moment, where <see cref="SetWebcamSize"/>, <see cref="SetAnimate"/> and <see cref="MomentChanged"/> place a moving camera.</summary>
    public Func<double> Moment { get; set; } = static () => 0;

    /// <summary>The size of the video the camera is drawn on.</summary>
    public Func<CGSize> Canvas { get; set; } = static () => new CGSize(1920, 1080);

    /// <summary>Moves the playhead to a moment (a keyframe's dot was pressed).</summary>
    public Action<double>? OnGoToMoment { get; set; }

    /// <summary>
    /// Shows the user a notice: a title and a line of detail.
    /// </summary>
    public Action<string, string>? OnNotice { get; set; }

    /// <summary>
    /// Finds the person in the webcam footage at a path between two times, for Pop out; null when no one is found.
    /// The default finds nobody.
    /// </summary>
    public static Func<string, double, double, Task<WebcamPopOut?>> FindPerson { get; set; } = static (_, _, _) => Task.FromResult<WebcamPopOut?>(null);
}
