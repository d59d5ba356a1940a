using Clap.Core;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Clap.App.RecordingEditorUI;

/// <summary>The top edge of the timeline's marks row: dragging it with the left button resizes the row.
/// The pointer is captured while dragging, so a release outside the control still ends the drag.</summary>
internal sealed class TimelineSplitter : Grid
{
    readonly RecordingTimeline _timeline;
    (double Start, double Height)? _down;

    public TimelineSplitter(RecordingTimeline timeline)
    {
        _timeline = timeline;
        // Without a brush the transparent grid would not receive pointer events.
        Background = new SolidColorBrush(Colors.Transparent);   //hit-testable
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeNorthSouth);

        AutomationProperties.SetAutomationId(this, "editor.timeline.splitter");
        AutomationProperties.SetName(this, "Marks’ height");
        PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
            // The position is taken in window coordinates, so it stays steady while the splitter
            // itself moves during the resize.
            if (Press(e.GetCurrentPoint(null).Position.Y)) { CapturePointer(e.Pointer); e.Handled = true; }
        };
        PointerMoved += (_, e) =>
        {
            if (_down is null) return;
            Move(e.GetCurrentPoint(null).Position.Y);
            e.Handled = true;
        };
        PointerReleased += (_, e) =>
        {
            if (_down is null) return;
            Release();
            // Release runs first, so the capture loss raised by this call finds no drag and ends
            // nothing twice.
            ReleasePointerCapture(e.Pointer);
            e.Handled = true;
        };
        PointerCaptureLost += (_, _) => Release();   //a lost capture ends the drag
    }

    /// <summary>Starts a drag at the given pointer position, remembering the row's height at that moment.
    /// False when the marks row has no height to drag from.</summary>
    public bool Press(double y)
    {
        // The negated test also refuses a NaN height.
        if (!(_timeline.MarksRow.Height > 0)) return false;
        _down = (y, _timeline.MarksRow.Height);
        _timeline.BeginResizingMarks();
        return true;
    }

    /// <summary>One step of the drag: the row grows by the distance the pointer moved up.</summary>
    public void Move(double y)
    {
        if (_down is not (var start, var height)) return;
        // Pointer moving up lowers y, so the row grows; pressed at 300 with height 80, a move to
        // 280 asks for 100.
        _timeline.ResizeMarksRow(height + start - y);
    }

    /// <summary>Ends the drag, if one is running.</summary>
    public void Release()
    {
        if (_down is null) return;
        _down = null;
        _timeline.EndResizingMarks();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
