using Clap.App.RecordingEditorUI;

namespace Clap.App.Editor;

/// <summary>
/// The native open dialogue for pictures: the same shell dialogue "Edit a Video…" runs
/// (<see cref="VideoPicker"/>), filtered to the given image extensions.
/// </summary>
static class ImageChooser
{
    /// <summary>The answer a test gives in place of the dialogue, which it cannot show.</summary>
    internal static IReadOnlyList<string>? TestAnswer { get; set; }

    /// <summary>Asks which pictures to open, blocking until answered; empty when cancelled.</summary>
    public static IReadOnlyList<string> Choose(string title, IEnumerable<string> extensions, nint owner = 0)
    {
        if (TestControl.Enabled && TestAnswer is { } answer)
        {
            // One canned answer serves one call.
            TestAnswer = null;
            return answer;
        }
        return VideoPicker.Open(title, "Images", extensions, owner);
    }
}
