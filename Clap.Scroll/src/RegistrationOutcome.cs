/*
 * Lists four registration results, each pinned to an explicit integer value.
 */
namespace Clap.Scroll;

public enum RegistrationOutcome
{
    Matched = 0,
    NoMotion = 1,
    Featureless = 2,
    Mismatch = 3,
}
