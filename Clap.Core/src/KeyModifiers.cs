/*
 * Key modifier bit flags including Win, so Control | Shift is 5.
 */
namespace Clap.Core;

[Flags]
public enum KeyModifiers
{
    None = 0,
    Control = 1,
    Alt = 2,
    Shift = 4,
    Win = 8,
}
