using Clap.Core;

namespace Clap.Overlay.Scratch;

public sealed partial class ScratchCanvas
{
    /// <summary>A pen or marker press: a stroke of one point, which the drag grows and a hold at
    /// its end asks to be recognized.</summary>
    void StartStroke(CGPoint world, CanvasMouse m)
    {
        var id = Guid.NewGuid();
        var first = new ScratchPoint(world, m.Pressure ?? 0.5);
        // The whole stroke is one undoable edit, closed when the pointer comes up.
        Editor.Begin();
        Editor.Update(items => items.Add(StrokeItem(id, [first], first, m.Pressure is not null)));
        Editor.SelectNone();
        Recognized = null;
        Gesture = new CanvasGesture.Drawing(id, [first]);
        RestartHold(m.View);
    }
}
