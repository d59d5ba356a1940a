/*
 * Declares record cases nested under the abstract Hit; some carry no data, others a Guid, clip
 * index, side flag or time, and compare by those values.
 */
namespace Clap.Core;

public sealed partial class RecordingTimeline
{
    public abstract partial record Hit
    {
        public sealed partial record Playhead : Hit;
        public sealed record Ruler : Hit;
        /// <summary>
        /// Left picks one of two edges; values with the same Id and Left compare equal.
        /// </summary>
        public sealed record ClipEdge(Guid Id, bool Left) : Hit;
        public sealed record Clip(Guid Id) : Hit;
        public sealed record ZoomEdge(Guid Id, int ClipIndex, bool Left) : Hit;
        public sealed record Zoom(Guid Id, int ClipIndex) : Hit;
        public sealed record EmptyZoomRow : Hit;
        public sealed record SlowMoEdge(Guid Id, int ClipIndex, bool Left) : Hit;
        public sealed record SlowMo(Guid Id, int ClipIndex) : Hit;
        /// <summary>
        /// Keyed by a double rather than a Guid, so two values are equal only on an exact T match.
        /// </summary>
        public sealed record WebcamKeyframe(double T) : Hit;
        public sealed record MarkEdge(Guid Id, bool Left) : Hit;
        public sealed record Mark(Guid Id) : Hit;
        public sealed partial record EmptyMarksRow : Hit;
    }
}
