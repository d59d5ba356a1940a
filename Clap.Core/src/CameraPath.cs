using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// A zoom recipe's camera: three critically damped springs — the log of the scale and the two
/// centre axes. Centre controls are normalised fractions of the pannable range in [0,1]
/// (0.5 = fitted framing): Room and Centre map between them and source coordinates, and the
/// visible area is clamped inside the bounds.
public sealed class CameraPath
{
    /// The frame rate the camera is sampled at.
    public const double Rate = 60.0;
    /// The springs' angular frequency ω.
    public const double Stiffness = 7.3;
    /// How far, as a fraction of the visible span, the pointer may stray from the centre
    /// before the camera re-aims.
    public const double DeadZone = 0.3;
    /// When re-aiming, the pointer is left this fraction of the visible span from the centre,
    /// on the side it moved toward.
    public const double Recentre = 0.15;

    private readonly CameraState[] _keys;
    /// The render viewport and coordinate system used by this path.
    public CGRect Bounds { get; }
    public double Width => Bounds.Width;
    public double Height => Bounds.Height;
    /// The story's length in seconds.
    public double Duration { get; }

    public CameraPath(IReadOnlyList<ZoomSegment> zooms, System.Func<double, CGPoint?> pointer,
        IReadOnlyList<PointerTrack.Click> clicks, double duration, int width, int height)
        : this(zooms, pointer, clicks, duration, new CGRect(0, 0, width, height)) { }

    public CameraPath(IReadOnlyList<ZoomSegment> zooms, System.Func<double, CGPoint?> videoPointer,
        IReadOnlyList<PointerTrack.Click> clicks, double duration, CGRect bounds)
    {
        Bounds = bounds;
        Duration = System.Math.Max(0, duration);
        // Pointer and clicks are taken relative to the bounds' origin; the keys are stored back
        // in the bounds' coordinates.
        double vw = bounds.Width;
        double vh = bounds.Height;
        double originX = bounds.MinX;
        double originY = bounds.MinY;
        CGPoint? LocalPointer(double at) =>
            videoPointer(at) is { } p ? new CGPoint(p.X - originX, p.Y - originY) : null;
        // One key per frame from 0 through the end inclusive: 2.5 s at 60 fps gives ceil(150) + 1
        // = 151 keys, and a zero duration still gives one.
        int frames = (int)System.Math.Ceiling(Duration * Rate) + 1;
        var orderedClicks = clicks.OrderBy(c => c.T).Select(c =>
        {
            var moved = c;
            moved.X = c.X - originX;
            moved.Y = c.Y - originY;
            return moved;
        }).ToArray();
        var keys = new CameraState[frames];
        // The camera starts fitted: both axes centred and the scale at 1 (log 0).
        double zoomX = 0.5, zoomY = 0.5, velX = 0.0, velY = 0.0, velS = 0.0, lastScaleLog = 0.0;
        (double X, double Y, double Scale) rest = (0.5, 0.5, 1.0);
        int? owner = null;
        CGPoint centre = new CGPoint(vw / 2, vh / 2);
        double prevT = double.PositiveInfinity;
        bool following = false;
        int zoomIdx = 0;
        for (int f = 0; f < frames; f++)
        {
            double t = f * (1.0 / Rate);
            // Segments are walked in order and never revisited, so this assumes they are sorted by
            // start and don't overlap.
            while (zoomIdx < zooms.Count && zooms[zoomIdx].End <= t)
                zoomIdx++;
            int? current = zoomIdx < zooms.Count
                && zooms[zoomIdx].Contains(t) ? zoomIdx : null;
            if (current is { } i)
            {
                var segment = zooms[i];
                // Also true when one segment follows straight on from another, since owner then
                // holds the previous index.
                if (current != owner)                  // a story just began: aim at its focus
                {
                    PointerTrack.Click? click = null;
                    foreach (var c in orderedClicks)
                        if (c.T >= segment.Start && c.T < segment.End) { click = c; break; }
                    CGPoint seed;
                    if (segment.Focus.IsPoint)
                        seed = new CGPoint(segment.Focus.X - originX, segment.Focus.Y - originY);
                    else if (click is { } firstClick)
                        seed = firstClick.Point;
                    else if (videoPointer(segment.Start) is { } entry)
                        seed = new CGPoint(entry.X - originX, entry.Y - originY);
                    else
                        seed = new CGPoint(vw / 2, vh / 2);
                    centre = seed;
                    // With a click, following waits until the click's time; without one it starts
                    // only once the pointer is inside the dead zone.
                    prevT = click is { } activeClick ? activeClick.T : double.PositiveInfinity;
                    following = false;
                }
                if (segment.FollowsPointer && !following)
                {
                    if (LocalPointer(t) is { } entry)
                    {
                        bool inside = System.Math.Abs(entry.X - centre.X) <= DeadZone * vw / segment.Scale
                            && System.Math.Abs(entry.Y - centre.Y) <= DeadZone * vh / segment.Scale;
                        // Once set, following stays on until a new segment takes over.
                        following = double.IsFinite(prevT) ? t >= prevT : inside;
                    }
                }
                if (segment.FollowsPointer && following)
                {
                    if (LocalPointer(t) is { } entry)
                    {
                        // These are full visible spans despite the name, so the dead zone is 0.3
                        // of the span on each side of the centre.
                        double halfW = vw / segment.Scale;
                        double halfH = vh / segment.Scale;
                        double px = entry.X - centre.X, py = entry.Y - centre.Y;
                        if (System.Math.Abs(px) > DeadZone * halfW)
                        { var c = centre; c.X = entry.X - (px > 0 ? 1 : -1) * Recentre * halfW; centre = c; }
                        if (System.Math.Abs(py) > DeadZone * halfH)
                        { var c = centre; c.Y = entry.Y - (py > 0 ? 1 : -1) * Recentre * halfH; centre = c; }
                    }
                }
                // The centre is clamped before it becomes a fraction, so Room never sees a point
                // the aperture could not reach.
                centre = ClampCentre(centre, segment.Scale, vw, vh);
                // The centre the spring chases is the *fraction* of the pannable range
                // (0.5 = fitted).
                rest = (Room(centre.X, segment.Scale, vw), Room(centre.Y, segment.Scale, vh), segment.Scale);
            }
            else rest.Scale = 1.0;                     // no story: the camera is at rest, fitted
            owner = current;
            // Frame 0 keeps the fitted start state; the springs begin stepping at the first real
            // time step.
            if (f > 0)
            {
                // Each axis springs toward its target one frame at a time. Scale chases ln s,
                // so zooming moves proportionally regardless of level.
                (zoomX, velX) = Spring(zoomX, velX, rest.X, 1.0 / Rate);
                (zoomY, velY) = Spring(zoomY, velY, rest.Y, 1.0 / Rate);
                (lastScaleLog, velS) = Spring(lastScaleLog, velS, System.Math.Log(rest.Scale), 1.0 / Rate);
            }
            // The floor of 1 keeps the aperture within the bounds even if the log spring
            // undershoots below 0.
            double zoom = System.Math.Max(1.0, System.Math.Exp(lastScaleLog));
            keys[f] = new CameraState(Centre(zoomX, zoom, vw) + originX,
                Centre(zoomY, zoom, vh) + originY, zoom);
        }
        _keys = keys;
    }

    /// The state at time t: positions blend linearly between the two nearest frames and the scale
    /// geometrically. Times before zero hold the first frame, times past the end the last.
    public CameraState State(double t)
    {
        if (_keys.Length == 0) return new CameraState(Bounds.MidX, Bounds.MidY, 1.0);
        // Negative times clamp to frame 0 and times past the end clamp to the last key, so the
        // index stays in range.
        double g = System.Math.Min(System.Math.Max(t, 0) * Rate, (double)(_keys.Length - 1));
        int i = (int)System.Math.Floor(g);
        double f = g - i;
        // An exact frame time, or the last key, returns the stored key without blending.
        if (f <= 0 || i + 1 >= _keys.Length) return _keys[i];
        var a = _keys[i];
        var b = _keys[i + 1];
        return new CameraState(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f,
            System.Math.Exp(System.Math.Log(a.Scale) + (System.Math.Log(b.Scale) - System.Math.Log(a.Scale)) * f));
    }
    /// The rendered aperture: centre ± size / (2 · scale).
    public CGRect View(double t) => View(State(t), Width, Height);

    /// The aperture for a centre and scale, the centre clamped so the aperture stays inside
    /// the bounds.
    public static CGRect Area(CGPoint centre, double scale, double width, double height) =>
        Area(centre, scale, new CGRect(0, 0, width, height));

    public static CGRect Area(CGPoint centre, double scale, CGRect bounds)
    {
        var local = ClampCentre(new CGPoint(centre.X - bounds.MinX, centre.Y - bounds.MinY),
            scale, bounds.Width, bounds.Height);
        double w = bounds.Width / scale, h = bounds.Height / scale;
        return new CGRect(local.X + bounds.MinX - w / 2, local.Y + bounds.MinY - h / 2, w, h);
    }

    /// The aperture encoded by a camera state.
    public static CGRect View(CameraState s, double width, double height)
    {
        double w = width / s.Scale, h = height / s.Scale;
        return new CGRect(s.X - w / 2, s.Y - h / 2, w, h);
    }

    /// The [0, 1] position of a centre across the pannable range; 0.5 where the visible area
    /// fills the axis.
    internal static double Room(double c, double scale, double size)
    {
        double p = size - size / scale;
        // At scale 1 nothing can pan and p is 0, so the fitted 0.5 is returned rather than
        // dividing by zero. Example: size 1000 at scale 2 gives p = 500, and a centre of 250 maps
        // to 0.
        return p > 1e-9 ? CGMath.Clamp((c - size / scale / 2) / p, 0, 1) : 0.5;
    }

    /// Room's inverse: the normalised camera control to the source coordinate the recipe looks at.
    internal static double Centre(double q, double scale, double size) =>
        size / scale / 2 + CGMath.Clamp(q, 0, 1) * (size - size / scale);

    internal static CGPoint ClampCentre(CGPoint p, double scale, double width, double height)
    {
        double w = width / scale / 2, h = height / scale / 2;
        // Scales below 1 make the lower limit larger than the upper one, so the result depends on
        // how CGMath.Clamp orders its limits.
        return new CGPoint(CGMath.Clamp(p.X, w, width - w), CGMath.Clamp(p.Y, h, height - h));
    }

    /// A critically damped spring, closed-form, with angular frequency ω. Returns both the
    /// value and the velocity: the velocity is a state the camera needs from frame to frame.
    internal static (double value, double velocity) Spring(
        double x, double v, double target, double dt, double omega = Stiffness)
    {
        double d = x - target;
        double decay = System.Math.Exp(-omega * dt);
        double mid = v + omega * d;
        // Exact solution of x'' = -ω²(x - target) - 2ωx' over dt, so the step stays stable for any
        // frame rate.
        double dx = (d + mid * dt) * decay;
        double dv = (v - omega * mid * dt) * decay;
        return (target + dx, dv);
    }
}
