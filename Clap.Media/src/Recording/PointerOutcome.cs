using static Clap.Core.RecordingProject.Info;

namespace Clap.Media.Recording;

/// The state after an attempt to mark the pointer.
public sealed record PointerOutcome(
    bool? PointerFree = null,
    PointerDrawnInfo? Drawn = null,
    double? DrawFrom = null,
    bool DropsPatch = false,
    bool KeepsCapture = true
);
