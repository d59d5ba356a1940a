/*
 * Names three recorder states: idle, starting and recording.
 */
namespace Clap.Core;

public enum RecordingStateKind
{
    Idle,
    Starting,
    Recording,
}
