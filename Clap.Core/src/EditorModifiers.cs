/*
 * Editor modifier bit flags: Ctrl is 1, Alt 2 and Shift 4, combinable with or.
 */
namespace Clap.Core;

[Flags]
public enum EditorModifiers
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
}
