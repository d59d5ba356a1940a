namespace Clap.Core;

/// <summary>
/// One step of the choreography a capture starts with, as data: the platform carries
/// out each case.
/// </summary>
public abstract record CaptureStep
{
    /// <summary>Cancel the selection overlay.</summary>
    public sealed record CancelSelection : CaptureStep;
    /// <summary>
    /// Begins a capture of the given kind.
    /// </summary>
    public sealed record Start(CaptureKind Kind) : CaptureStep;
    /// <summary>
    /// Ends an ongoing recording.
    /// </summary>
    public sealed record StopRecording : CaptureStep;
    public sealed record CancelRecordingStart : CaptureStep;
    public sealed record CancelScrolling : CaptureStep;
}
