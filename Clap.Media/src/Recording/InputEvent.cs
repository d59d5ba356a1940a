/* INPUT -------------------------------------------------------- SCENE
 * The raw signal the recorder turns into the pointer track: one kind
 * of thing that happened to the pointer or keyboard, stamped with a
 * time T.
 *
 *   - Every piece is self-timed. T arrives on each event; nothing is
 *     positional.
 *
 *   - Coordinates are NOT converted here. Point arrives in the
 *     source's native space.
 *
 * Events are records: the sum is closed, so a source that produces a
 * new kind must extend this file.
 */

using Clap.Core;

namespace Clap.Media.Recording;

/// <summary>
/// Everything the pointer and keyboard did. Down carries the
/// pointer's place - a press IS a location event - in the source's
/// native space.
/// </summary>
public abstract record InputEvent(double T)
{
    /// <summary>A mouse button went down at Point. Button is the
    /// backend's own numbering.</summary>
    public sealed record Down(double T, CGPoint Point, int Button) : InputEvent(T);

    /// <summary>A mouse button went up. Carries no location.</summary>
    public sealed record Up(double T, int Button) : InputEvent(T);

    /// <summary>A key went down. Only the time of the press is kept;
    /// the key itself is not read.</summary>
    public sealed record Key(double T) : InputEvent(T);
}
