namespace Clap.Overlay.Drawer;

using Clap.Overlay.Scratch;
using Clap.Core;

/// <summary>
/// The drawer's floating grabber: a drag reports its movement and its release velocity,
/// a click reports a grabber click.
/// </summary>
public sealed class DrawerGrabber : PadView
{
    /// <summary>Report each gesture's outcome here.</summary>
    public Action<ShelfPull>? OnPull { get; set; }

    /// <summary>Pad → screen, for the drag's direction and the release's velocity.</summary>
    public Func<CGPoint, CGPoint>? ToScreenPoints { get; set; }

    /// <summary>The hand system cursor.</summary>
    public static nint OpenHand => StandardCursors.Hand;

    (CGPoint Origin, bool Dragging, List<(double Time, double Y)> Samples)? _press;

    public DrawerGrabber() : base(default)
    {
        Label = "Scratch Pad";
        Role = "button";
        CursorShape = StandardCursors.Hand;
    }

    protected override void DrawSelf(PadGraphics g)
    {
        var bar = CapturesDrawerMaths.GrabberBar;
        var pill = new CGRect((Frame.Width - bar.Width) / 2, (Frame.Height - bar.Height) / 2, bar.Width, bar.Height);
        var ink = g.Dark
            ? PadColors.White(Hovering ? 0.5 : 0.3)
            : PadColors.Black(Hovering ? 0.36 : 0.2);
        Overlay.Draw.Fill(g.Context, pill, pill.Height / 2, ink);
    }

    public override bool MouseDown(PadMouse m)
    {
        var cursor = Screen(m.Point);
        // Seed one sample at press time so a release after a single drag event still has two
        // points for the velocity.
        _press = (m.Point, false, [(FrameClock.Now, cursor.Y)]);
        return true;
    }

    public override void MouseDragged(PadMouse m)
    {
        if (_press is not { } current) return;
        // Offset from the press origin in pad points, not the step since the last event.
        var dy = m.Point.Y - current.Origin.Y;
        var now = FrameClock.Now;
        current.Samples.Add((now, Screen(m.Point).Y));
        // Samples older than 0.1 s are dropped on every drag event, so the release velocity
        // reflects only the final motion and a pause before lifting reads as slow.
        current.Samples.RemoveAll(s => now - s.Time > 0.1);   // keep only the last 0.1 s for the velocity
        // A 3-point dead zone: movement within it never counts as a drag, so a shaky click still
        // ends as a grabber click; once crossed, dragging stays on until release.
        if (!current.Dragging && Math.Abs(dy) > 3) current.Dragging = true;
        // The press is a value tuple, so the updated copy must be stored back or the Dragging flag
        // would be lost.
        _press = current;
        if (current.Dragging) OnPull?.Invoke(new ShelfPull.Moved(dy));
    }

    public override void MouseUp(PadMouse m)
    {
        if (_press is not { } current) return;
        // Cleared before reporting, so a handler that reacts to the pull starts from no press.
        _press = null;
        if (current.Dragging)
        {
            OnPull?.Invoke(new ShelfPull.Ended(CapturesDrawerMaths.Velocity(current.Samples)));
            return;
        }
        OnPull?.Invoke(new ShelfPull.GrabberClick());
    }

    public override void Click() => OnPull?.Invoke(new ShelfPull.GrabberClick());

    /// <summary>A point in this view, in screen points.</summary>
    CGPoint Screen(CGPoint local)
    {
        // Samples use screen points so the velocity stays steady even if the view moves with the
        // drawer mid-drag; without a converter the window point is used.
        var inWindow = FrameIn(null);
        var point = new CGPoint(inWindow.X + local.X, inWindow.Y + local.Y);
        return ToScreenPoints?.Invoke(point) ?? point;
    }
}
