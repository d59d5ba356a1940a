/*
 * Names four outcomes of a first capture: shown, captured, dismissed and timed out.
 */
namespace Clap.Core;

public enum FirstCaptureResult
{
    Shown,
    Captured,
    Dismissed,
    TimedOut,
}
