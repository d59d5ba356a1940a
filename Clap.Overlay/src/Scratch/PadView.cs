using System.Numerics;
using Clap.Core;
using Clap.Overlay.Drawer;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Clap.Overlay.Scratch;

/// A view on the Scratch Pad canvas: a rectangle with children that draws,
/// fades, and receives pointer events.
///
/// Coordinates: each view draws in its own space, (0,0) at its top left, y
/// DOWN. Draw presets the context's world transform to the view's origin, so
/// a subclass draws in its own local coordinates and the children (which
/// carry their own frames) do not have to guess at the parent's geometry.
/// Mouse events arrive in the view's own space too.
public class PadView
{
    CGRect _frame;
    bool _hidden;
    readonly List<PadView> _children = new();
    // The opacity, as an animated scalar.
    Tween _alpha = Tween.At(1);
    IPadHost? _host;

    public string Label { get; set; } = "";
    // What this view is, for the consumer's own tooling.
    public string Role { get; set; } = "group";

    public PadView(CGRect frame = default) => _frame = frame;

    /// Frame in the parent's coordinates; bounds are origin-zero and all
    /// drawing and mouse coordinates inside a view are bounds-relative.
    public CGRect Frame
    {
        get => _frame;
        // Equal frames are skipped so repeated layout passes do not request repaints.
        set { if (_frame == value) return; _frame = value; Invalidate(); }
    }

    public CGRect Bounds => new(0, 0, _frame.Width, _frame.Height);

    public PadView? Parent { get; private set; }
    public IReadOnlyList<PadView> Children => _children;
    /// <summary>
    /// A view without its own host uses its nearest ancestor's, so only the root normally needs one
    /// set.
    /// </summary>
    public IPadHost? Host { get => _host ?? Parent?.Host; set => _host = value; }

    public bool Hidden
    {
        get => _hidden;
        set { if (_hidden == value) return; _hidden = value; Invalidate(); }
    }

    bool _enabled = true;
    // A change calls Changed(); a disabled view declines presses and clicks
    // but keeps its frame and its children.
    public bool Enabled
    {
        get => _enabled;
        set { if (_enabled == value) return; _enabled = value; Changed(); }
    }

    /// True while the pointer is over this view -- read this to decide what to
    /// draw.
    public bool Hovering { get; private set; }
    /// True between a down over this view and its up -- read this to draw the
    /// press.
    public bool Pressed { get; private set; }
    /// A container view that is transparent to hit-testing: its drawn children
    /// can still be hit, but a point that falls on the container itself (gap,
    /// padding) goes to whatever is below it. For a frame that is only *painted*
    /// rather than interactive -- a ring of dividers, a backdrop.
    public bool PassesThrough { get; set; }
    /// The cursor to show while the pointer is over this view; null leaves the
    /// host's cursor as it is.
    public nint? CursorShape { get; set; }

    /// Fired by Click, after a press and release over the view or on a direct
    /// call.
    public Action? OnClick { get; set; }
    /// (this, hovering); the hover enter and exit, for a consumer's own state.
    public Action<PadView, bool>? OnHover { get; set; }

    /// The opacity right now, animated; read this when drawing.
    public double Alpha => _alpha.Value(FrameClock.Now);

    /// Where this view's opacity is heading -- equal to Alpha once the fade
    /// has landed.
    public double AlphaTarget => _alpha.To;

    /// <summary>
    /// Replaces any running fade with a still value at once.
    /// </summary>
    public void SetAlpha(double alpha) { _alpha = Tween.At(alpha); Invalidate(); }

    public void FadeTo(double alpha, double duration,
                       TimingCurve? curve = null)
    {
        var now = FrameClock.Now;
        // A zero or negative duration, or reduced motion, jumps straight to the target with no
        // animation.
        if (duration <= 0 || Motion.Reduced)
        {
            SetAlpha(alpha);
            return;
        }
        // Retarget starts from the current animated value, so interrupting a fade does not make it
        // jump.
        _alpha = _alpha.Retarget(now, alpha, duration, curve ?? TimingCurve.EaseInEaseOut);
        // Keeps the host repainting until the fade ends; Invalidate alone would paint only one
        // frame.
        Host?.AnimateUntil(_alpha.End);
        Invalidate();
    }

    public void Add(PadView child)
    {
        // Detaching from the old parent first keeps a view in one children list only; re-adding to
        // the same parent moves it to the end.
        child.Parent?.Remove(child);
        child.Parent = this;
        _children.Add(child);
        Invalidate();
    }

    public void Insert(int index, PadView child)
    {
        child.Parent?.Remove(child);
        child.Parent = this;
        // Out-of-range indexes are clamped, so -1 inserts first and a large index appends.
        _children.Insert(Math.Clamp(index, 0, _children.Count), child);
        Invalidate();
    }

    public void Remove(PadView child)
    {
        // Removing a view that is not a child does nothing and does not repaint.
        if (!_children.Remove(child)) return;
        child.Parent = null;
        Invalidate();
    }

    public void RemoveFromParent() => Parent?.Remove(this);

    public void RemoveAll()
    {
        // Invalidate below still reaches the host through this view, since only the children lose
        // their parent.
        foreach (var child in _children) child.Parent = null;
        _children.Clear();
        Invalidate();
    }

    /// Ask the host to repaint.
    public void Invalidate() => Host?.Invalidate();

    /// Observable state moved: by default the view repaints. Subclasses
    /// override to react.
    protected virtual void Changed() => Invalidate();

    /// This view's frame in an ancestor's space, by summing the offsets
    /// through the chain.
    public CGRect FrameIn(PadView? ancestor)
    {
        var rect = _frame;
        // A null ancestor sums to the root's parent space; an ancestor that is not in the chain
        // gives the same result.
        for (var v = Parent; v != null && v != ancestor; v = v.Parent)
            rect = rect.OffsetBy(v._frame.X, v._frame.Y);
        return rect;
    }

    public PadView Root
    {
        get { var v = this; while (v.Parent != null) v = v.Parent; return v; }
    }

    // -- drawing -------------------------------------------------------------

    /// False if this view or any ancestor is hidden, or has faded out and is
    /// staying out; a view still fading out counts as shown.
    public bool IsShown
    {
        get
        {
            for (var v = this; v != null; v = v.Parent)
                if (v._hidden || (v.AlphaTarget <= 0.01 && v.Alpha <= 0.01))
                    return false;
            return true;
        }
    }

    /// Draw this view with its frame preset as the context origin, then
    /// subviews in order, then the overlay.
    public void Draw(PadGraphics g)
    {
        if (_hidden) return;
        var opacity = _alpha.Value(g.Now);
        // Effectively invisible views skip drawing entirely, children included.
        if (opacity <= 0.002) return;
        var context = g.Context;
        var saved = context.Transform;
        // Multiplies before the saved transform, so the offset nests inside every ancestor's
        // offset.
        context.Transform = Matrix3x2.CreateTranslation((float) _frame.X, (float) _frame.Y)
                          * saved;
        // Below full opacity, draw into a layer over DrawnBounds so the view
        // and its children fade as one composite, glow and shadow included.
        ID2D1Layer? layer = null;
        // At full opacity there is no layer, which saves the offscreen pass.
        if (opacity < 0.998)
        {
            layer = context.CreateLayer();
            context.PushLayer(new LayerParameters1
            {
                ContentBounds = Clap.Overlay.Draw.R(DrawnBounds),
                MaskTransform = Matrix3x2.Identity,
                Opacity = (float) opacity
            }, layer);
        }
        try
        {
            DrawSelf(g);
            // A copy, so a child may change the tree while it draws.
            var children = _children.ToArray();
            for (var i = 0; i < children.Length; i++)
                children[i].Draw(g);
            DrawOver(g);
        }
        finally
        {
            if (layer != null)
            {
                context.PopLayer();
                layer.Dispose();
            }
            // Restored in finally so an exception in a subclass's drawing does not shift every
            // later sibling.
            context.Transform = saved;
        }
    }

    /// What this view is willing to paint, beyond its own frame -- a glow, a
    /// shadow, an outer ring -- so Draw's composite layer covers all of it.
    protected virtual CGRect DrawnBounds => Bounds.InsetBy(-24, -24);

    protected virtual void DrawSelf(PadGraphics g) { }
    protected virtual void DrawOver(PadGraphics g) { }

    // -- hit testing ---------------------------------------------------------

    /// True if `local` (this view's own coordinate space: origin at its top
    /// left, y down) is inside this view's drawn area. Hit testing asks this
    /// question against its OWN local point, so a subclass that hugs its
    /// drawing overrides just this and every pointer query follows.
    public virtual bool Contains(CGPoint local) => Bounds.Contains(local);

    /// Topmost hit: subviews first (later children over earlier), then this
    /// view itself through Contains. Hidden and faded-out views are dead to
    /// the pointer; a PassesThrough container defers to whatever is below it.
    public PadView? HitTest(CGPoint p)
    {
        // Uses a looser 0.05 cutoff than IsShown, so a view nearly faded out is already dead to
        // the pointer.
        if (_hidden || (AlphaTarget <= 0.01 && Alpha <= 0.05)) return null;
        var local = new CGPoint(p.X - _frame.X, p.Y - _frame.Y);
        // Goes backwards because later children draw on top and must win the hit.
        for (var i = _children.Count - 1; i >= 0; i--)
            if (_children[i].HitTest(local) is { } hit) return hit;
        return !PassesThrough && Contains(local) ? this : null;
    }

    internal void SetHovering(bool on, CGPoint local)
    {
        if (Hovering == on) return;
        Hovering = on;
        // Subclass hooks run before OnHover and Changed, so both see the new Hovering value.
        if (on) MouseEntered(local); else MouseExited();
        OnHover?.Invoke(this, on);
        Changed();
    }

    internal void SetPressed(bool on)
    {
        if (Pressed == on) return;
        Pressed = on;
        Changed();
    }

    public virtual void MouseEntered(CGPoint local) { }
    public virtual void MouseExited() { }
    public virtual void MouseMoved(PadMouse m) { }

    /// Return false to decline the drag (and the up); returning true keeps it.
    public virtual bool MouseDown(PadMouse m) => Enabled;
    public virtual void MouseDragged(PadMouse m) { }
    public virtual void MouseUp(PadMouse m)
    {
        // The point is in local space; releasing outside the view cancels the click.
        if (Enabled && Contains(m.Point)) Click();
    }

    /// The same action as a pointer press completing on the view, for keyboard
    /// and accessibility callers that must behave identically.
    public virtual void Click() => OnClick?.Invoke();

    // -- tree queries --------------------------------------------------------

    /// This view and every descendant, pre-order.
    public System.Collections.Generic.IEnumerable<PadView> All()
    {
        yield return this;
        foreach (var child in _children)
            foreach (var view in child.All()) yield return view;
    }

    /// The first view, in pre-order, with this exact Label; null if none.
    public PadView? Find(string label) => All().FirstOrDefault(v => v.Label == label);
}
