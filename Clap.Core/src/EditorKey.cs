/*
 * Names the thirteen keys the editor tells apart, keeping Return and Enter separate.
 */
namespace Clap.Core;

public enum EditorKey
{
    Space,
    LeftArrow,
    RightArrow,
    UpArrow,
    DownArrow,
    Home,
    End,
    Backspace,
    ForwardDelete,
    Escape,
    Return,
    Enter,
    Character,
}
