using Clap.Overlay.Scratch;
using Microsoft.UI.Xaml.Automation.Peers;

namespace Clap.App.Editor;

internal sealed partial class BoardAutomationPeer
{
    /// <summary>The peer of a panel, mirroring the board it hosts.</summary>
    internal BoardAutomationPeer(BoardPanel panel, EditorBoard board) : base(panel)
    {
        _panel = panel;
        _board = board;
    }
}
