/*
 * Exposes playback presence, rate, current time and seeking, plus whether reverse or fast playback
 * is possible.
 */
namespace Clap.Core;

/// <summary>The editor's playback surface.</summary>
public interface IEditorPlayer
{
    bool HasItem { get; }

    double Rate { get; set; }

    double CurrentTime { get; }

    void Seek(double t);

    bool CanPlayReverse { get; }

    bool CanPlayFastForward { get; }

    bool CanPlayFastReverse { get; }
}
