using Clap.Core;

namespace Clap.Overlay.Scratch;

/// A pad's view-tree pointer tracker -- hovered/pressed views plus the down ->
/// drag -> up protocol. The platform window feeds it points in the root's
/// parent coordinates.
public sealed class PadViewInput
{
    PadView? _hover, _pressed;

    public PadViewInput(PadView root) => Root = root;

    public PadView Root { get; }
    public PadView? Hovered => _hover;
    public PadView? PressedView => _pressed;

    /// View-local point: frame origin subtracted.
    static CGPoint Local(PadView v, CGPoint p)
    {
        // Absolute position through the whole chain, matching the coordinates the window feeds in.
        var f = v.FrameIn(null);
        return new CGPoint(p.X - f.X, p.Y - f.Y);
    }

    /// True when the pointer is over a view, or a press is being dragged.
    public bool Move(PadMouse m)
    {
        // A drag follows the pointer past the pad's edge, like the native one.
        if (_pressed is { } drag)
        {
            // No hit test while pressed: hover stays frozen and the pressed view gets every move,
            // even off the pad.
            drag.MouseDragged(m.At(Local(drag, m.Point)));
            return true;
        }
        var over = Root.HitTest(m.Point);
        if (over != _hover)
        {
            _hover?.SetHovering(false, default);
            _hover = over;
            over?.SetHovering(true, Local(over, m.Point));
        }
        if (over != null)
        {
            over.MouseMoved(m.At(Local(over, m.Point)));
            // The cursor is set on each move over the view, and only when a host can be reached.
            if (over.CursorShape is { } shape && over.Root.Host is { } host)
                host.Cursor = shape;
        }
        return over != null;
    }

    /// The pointer left the pad: clear the hover, unless a press holds it.
    public void Leave()
    {
        // The pressed view keeps its hover until the up, which refreshes it.
        if (_pressed != null) return;
        _hover?.SetHovering(false, default);
        _hover = null;
    }

    public bool Down(PadMouse m)
    {
        var hit = Root.HitTest(m.Point);
        if (hit == null) return false;
        // Down can arrive with no earlier Move, such as after a focus change, so hover is set here
        // first.
        if (hit != _hover)
        {
            _hover?.SetHovering(false, default);
            _hover = hit;
            hit.SetHovering(true, Local(hit, m.Point));
        }
        // A declined down still counts as handled, so the press does not fall through to what is
        // below.
        if (!hit.MouseDown(m.At(Local(hit, m.Point)))) return true;
        _pressed = hit;
        hit.SetPressed(true);
        return true;
    }

    public bool Drag(PadMouse m)
    {
        if (_pressed is not { } drag) return false;
        drag.MouseDragged(m.At(Local(drag, m.Point)));
        return true;
    }

    public bool Up(PadMouse m)
    {
        if (_pressed is not { } drag) return false;
        // Cleared before the view's callbacks, so a reentrant Up or Drag from them finds no press.
        _pressed = null;
        drag.SetPressed(false);
        drag.MouseUp(m.At(Local(drag, m.Point)));
        // The view may have resized or regrouped under a press: re-find the
        // hover at the release point or it keeps the stale hit view for the
        // next mouse-move's no-op.
        var over = Root.HitTest(m.Point);
        if (over != _hover)
        {
            _hover?.SetHovering(false, default);
            _hover = over;
            over?.SetHovering(true, Local(over, m.Point));
        }
        return true;
    }

    public void Cancel()
    {
        _pressed?.SetPressed(false);
        _pressed = null;
    }

    public bool IsOver(CGPoint p) => Root.HitTest(p) != null;
}
