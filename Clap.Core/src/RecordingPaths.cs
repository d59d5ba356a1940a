/*
 * Holds the camera path and an optional pointer path for a recording, and builds them from an edit
 * and a pointer track when they are not supplied.
 */
namespace Clap.Core;

public sealed class RecordingPaths
{
    public static readonly PointerStyle FollowStyle = new() { Smoothing = 0.6 };
    public CameraPath Camera { get; }
    public PointerPath? Pointer { get; }
    public RecordingPaths(CameraPath camera, PointerPath? pointer)
    {
        Camera = camera;
        Pointer = pointer;
    }
    // `drawsPointer` decides whether a pointer path is built; `known` lets a caller pass
    // a camera path it already has.
    public RecordingPaths(RecordingEdit edit, PointerTrack? track, CGSize sourceSize, double duration,
        bool drawsPointer, CameraPath? known = null)
    {
        if (known != null) Camera = known;
        else
        {
            // The camera follows the pointer smoothed with FollowStyle rather than the edit's
            // pointer style; without a track it gets no positions and no clicks.
            var follow = track is null ? null : new PointerPath(track, FollowStyle);
            Camera = new CameraPath(edit.Zooms, t => follow?.Position(t), track?.VisibleClicks ?? [],
                duration, edit.Picture(sourceSize));
        }
        Pointer = drawsPointer && track is not null ? new PointerPath(track, edit.Pointer) : null;
    }
}
