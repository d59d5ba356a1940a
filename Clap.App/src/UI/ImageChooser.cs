using Clap.App.RecordingEditorUI;

namespace Clap.App.Editor;

/// <summary>
/// The native open dialogue for pictures: the same shell dialogue "Edit a Video…" runs
/// (<see cref="VideoPicker"/>), filtered to the given image extensions.
/// </summary>
static class ImageChooser
{
    /// <summary>Asks which pictures to open, blocking until answered; empty when cancelled.</summary>
    public static IReadOnlyList<string> Choose(string title, IEnumerable<string> extensions, nint owner = 0) =>
        VideoPicker.Open(title, "Images", extensions, owner);
}
