using System;
using System.Collections.Generic;

namespace Clap.Core;

/// <summary>
/// The sums of the captures drawer: where the shelves stand at each progress,
/// which one a pull settles on, and how the sheet bends.
///
/// Pure, and measured in the drawer's own coordinates - depth 0 is the sheet's
/// resting top edge, <see cref="Edge"/> is where the shelf row meets the top of
/// the pane, and progress is that depth measured in <see cref="Edge"/>s.
/// </summary>
public static class CapturesDrawerMaths
{
    // The card, in points (1x).
    public const double TileWidth = 220;
    /// <summary>
    /// The shelf row's tiles use this width and height; the radius only rounds their corners.
    /// </summary>
    public const double TileHeight = 140;
    public const double TileRadius = 18;

    public static readonly CGSize GrabberSize = new CGSize(120, 30);
    public static readonly CGSize GrabberBar = new CGSize(38, 5);

    /// <summary>
    /// Gap separates adjacent tiles, and Inset keeps the first tile and the strip's end off the
    /// side.
    /// </summary>
    public const double Gap = 12;
    public const double Inset = 20;
    public const double Softness = 34;
    public const double EdgeBelow = 54;

    /// <summary>How far the mask extends beyond the top edge (before soft pull/stretch).</summary>
    public const double Top = 10;

    /// <summary>
    /// Rubber banding once the sheet meets the top edge: past it, progress
    /// climbs towards at most this much more than the edge.
    ///
    /// One shared law - the wheel and a drag above the edge both go through here,
    /// so a scroll gesture pulls exactly as far as a click-drag does.
    /// </summary>
    public const double Overpull = 0.08;

    /// <summary>The full travel: the edge plus the pane below it.</summary>
    public static double Travel => Edge + Reach;

    /// <summary>
    /// With shelfApart, progress climbs past 1 at once, so depth inside the edge maps to no
    /// fractional step.
    /// </summary>
    public const int Count = 16;

    /// <summary>Progress, in <see cref="Edge"/>s, past which a release stays down.</summary>
    public const double Opens = 0.4;

    /// <summary>
    /// Closes is the pull's response time while shrinking inside the edge, not a progress
    /// threshold.
    /// </summary>
    public const double Closes = 0.28;

    /// <summary>What a pull followed loosely stays behind the finger, in points.</summary>
    public const double Follows = 0.08;

    /// <summary>Depth, in thumbnail lines, past which a release blooms even in the touchpad rest zone.</summary>
    public const double StaysPast = 0.4;

    /// <summary>Release speed, in points per second, that overrides the position test.</summary>
    public const double Flick = 450;

    /// <summary>
    /// Response times used once either end of a pull is past the edge.
    /// </summary>
    public const double PadOpens = 0.42;
    public const double PadCloses = 0.32;

    /// <summary>Release speed, in thumbnail lines per second, that overrides the position test.</summary>
    public const double Brisk = 0.5;

    /// <summary>How far a follow must pull past the edge, or back from the room, to commit the rest.</summary>
    public const double CommitsAfter = 120;

    /// <summary>How close a followed value must come to its target before it snaps there.</summary>
    public const double BloomsAt = 0.2;

    /// <summary>The time constant of a pull following the cursor, in seconds.</summary>
    public const double Smoothing = 0.01;

    /// <summary>The follow's step rate, per second.</summary>
    public const double MaxRate = 120;

    /// <summary>How long the sheet takes to bloom open, in seconds.</summary>
    public const double BloomDuration = 0.38;

    /// <summary>How long unmatched memory previews take to go, in seconds - quick enough that nothing is left hanging.</summary>
    public const double FadeOutDuration = 0.14;

    /// <summary>How long a rearrange takes, in seconds.</summary>
    public const double RearrangeDuration = 0.32;

    /// <summary>How long one scroll-wheel line takes, in seconds.</summary>
    public const double WheelDuration = 0.24;

    /// <summary>
    /// BloomCurve starts gently and settles at 1 without overshoot, since no control Y exceeds 1.
    /// </summary>
    public static readonly TimingCurve BloomCurve = new TimingCurve(0.3, 0.1, 0.25, 1);
    public static readonly TimingCurve RearrangeCurve = new TimingCurve(0.2, 0.8, 0.25, 1);

    /// <summary>Where the shelf row meets the top of the pane.</summary>
    public static double Edge => 204;

    /// <summary>The height of the pane below the edge.</summary>
    public static double Reach => 102;

    /// <summary>How far the mask travels across the whole closing run.</summary>
    public static double Sweep => Travel + 2 * Reach;

    /// <summary>The mask's height: the run plus its overshoot at each end.</summary>
    public static double MaskHeight => 2 * Sweep;

    /// <summary>The sheet's height, sized for the full travel without clipping the shelf.</summary>
    public static double Height => Math.Ceiling(Travel * 1.08);

    /// <summary>
    /// How far the captures may open: up to the application bar when there is one,
    /// else the whole screen - either way, at least past their own edge, or a tall
    /// screen would bunch the bend shut.
    /// </summary>
    public static double Room(double screenHeight, double bar = 0) => Math.Max(screenHeight - bar, Edge + 1);

    /// <summary>Where a captures step sits, in edges past rest (1 is the edge).</summary>
    public static double Progress(double depth, double room, bool shelfApart)
    {
        // Any positive depth counts as past the edge, and the result is capped at 2 once depth
        // reaches room.
        if (shelfApart)
            return depth <= 0 ? 0 : 1 + Math.Min(depth / room, 1);
        // Progress is 1 at the edge and 2 at room; for example, depth 153 with room 306 gives 1.5.
        return depth <= Edge ? Math.Max(depth, 0) / Edge : 1 + (depth - Edge) / (room - Edge);
    }

    /// <summary>The depth of a captures step, back from its progress.</summary>
    public static double Depth(double progress, double room, bool shelfApart)
    {
        // This is the inverse of Progress: progress at or below 1 maps to depth 0.
        if (shelfApart)
            return Math.Max(progress - 1, 0) * room;
        // Progress 1.5 with room 306 gives 204 + 0.5 * 102 = 255, the inverse of Progress.
        return progress <= 1 ? progress * Edge : Edge + (progress - 1) * (room - Edge);
    }

    /// <summary>
    /// The rubber-banded progress for a pointer this far up - the drawer's whole
    /// overscroll response, so the wheel and a press drag pull the same way.
    /// </summary>
    public static double ProgressForPointerAt(double d)
    {
        // Negative pointer depths count as rest, never as negative progress.
        double p = Math.Max(d / Edge, 0);
        if (p <= 1) return p;
        // Past the edge, x / (x + o) tends to 1, so progress never exceeds 1 + Overpull. For
        // example, x = 0.08 gives 1.04.
        const double o = Overpull;
        double x = p - 1;
        return 1 + o * x / (x + o);
    }

    /// <summary>Where a release lands the depth.</summary>
    public static double Settle(double depth, double velocity, double edge, double room, bool pad)
    {
        // This rule applies only on the touchpad and past the edge; it picks between the edge and
        // full room.
        if (pad && depth > edge)
        {
            if (velocity > Flick) return room;
            if (velocity < -Flick) return edge;
            // If no flick decides it, the release opens fully once it is a third of the way from
            // the edge to room.
            return (depth - edge) / (room - edge) > 1.0 / 3 ? room : edge;
        }
        // Here the edge is the only resting place above 0, so the release stays at the edge or
        // closes.
        return StaysDown(depth / edge, velocity) ? edge : 0;
    }

    /// <summary>Whether a release rests at the shelf's height - a fast flick overrides the position test.</summary>
    public static bool StaysDown(double progress, double velocity)
    {
        // Flicks are tested before position, so a fast release overrides where the pull ended.
        if (velocity > Flick) return true;
        if (velocity < -Flick) return false;
        return progress > Opens;
    }

    /// <summary>Where a follow's commit would land, where there is one.</summary>
    public static double? CommitGoal(double pullStart, double target, double room)
    {
        double edge = Edge;
        // The one-point margin lets a pull that started a fraction short of room count as starting
        // at room.
        if (pullStart < room - 1 && target > edge + CommitsAfter) return room;
        if (pullStart >= room - 1 && target < room - CommitsAfter) return edge;
        return null;
    }

    /// <summary>
    /// The response time of a pull from <paramref name="from"/> towards <paramref name="to"/>: the shelf's
    /// opening and closing times while both stay within the edge, the pad's once either is past it.
    /// </summary>
    public static double Response(double from, double to)
    {
        // The one-point slack keeps a value resting exactly on the edge on the shelf's own
        // timings.
        bool beyond = to > Edge + 1 || from > Edge + 1;
        bool opens = to > from;
        if (!beyond) return opens ? Opens : Closes;
        return opens ? PadOpens : PadCloses;
    }

    /// <summary>The pull's velocity for a value - what its spring ought to be handed, had it stood there all along.</summary>
    public static double BriskVelocity(double from, double to, double response)
    {
        // For example, 102 points with response 0.32 gives about 1001 points per second.
        return Math.PI / response * (to - from);
    }

    /// <summary>
    /// What a follow's pull moves on one step: an exponential relaxation towards the target,
    /// on the step's own time. The new cursor depth only moves the target, so stopping the
    /// finger lets the pull arrive.
    /// </summary>
    public static double FollowStep(double depth, double target, double? dt)
    {
        // A missing step time counts as one step at MaxRate; a long one is capped at a twentieth
        // of a second, and the relaxation never overshoots the target.
        double elapsed = CGMath.Clamp(dt ?? 1.0 / 120, 0, 1.0 / 20);
        // With Smoothing 0.01, a 1/120 s step covers about 57% of the remaining gap.
        double value = depth + (target - depth) * (1 - Math.Exp(-elapsed / Smoothing));
        // Close enough snaps to the target, so a follow ends instead of crawling.
        if (Math.Abs(target - value) < 0.2) value = target;
        return value;
    }

    /// <summary>
    /// How fast a run of timestamped samples was moving, in points per second - from the first
    /// sample to the last, or zero when they span no more than five milliseconds.
    /// </summary>
    public static double Velocity(IReadOnlyList<(double Time, double Depth)> samples)
    {
        // A single sample gives t1 == t0, which falls under the 5 ms floor and returns 0.
        if (samples.Count == 0) return 0;
        var (t0, d0) = samples[0];
        var (t1, d1) = samples[samples.Count - 1];
        return t1 - t0 > 0.005 ? (d1 - d0) / (t1 - t0) : 0;
    }

    /// <summary>The Hermite smoothstep of <paramref name="x"/> between <paramref name="a"/> and <paramref name="b"/>.</summary>
    public static double Smoothstep(double a, double b, double x)
    {
        // If a equals b, the division yields infinity or NaN, and the clamp does not catch NaN.
        double t = CGMath.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    /// <summary>The shelf row's width at <paramref name="n"/> tiles.</summary>
    public static double RowWidth(int n) => n * TileWidth + Math.Max(n - 1, 0) * Gap;

    /// <summary>Where every tile sits, centred across the width whenever the shelf holds that many.</summary>
    public static double[] Positions(double width, int n)
    {
        // Rows wider than the view start at Inset and run off to the right instead of centring to
        // a negative x.
        double start = Math.Max(Inset, CGMath.Rounded((width - RowWidth(n)) / 2));
        var result = new double[n];
        for (int i = 0; i < n; i++)
        {
            result[i] = start;
            // A tile's position advances by 232 points per tile, its width plus the gap.
            start += TileWidth + Gap;
        }
        return result;
    }

    /// <summary>Where the strip ends, at <paramref name="n"/> tiles.</summary>
    public static double StripWidth(double width, int n)
    {
        var positions = Positions(width, n);
        // An empty shelf ends at Inset, so the strip is at least the width and at least twice the
        // Inset.
        double last = (n > 0 ? positions[positions.Length - 1] : Inset) + (n == 0 ? 0 : TileWidth);
        return Math.Max(width, last + Inset);
    }

    /// <summary>How far a tile's bloom leads the window's, in seconds.</summary>
    public static double BloomDelay(double tileMidX, double visibleMidX) =>
        Math.Min(Math.Abs(tileMidX - visibleMidX) / (TileWidth + Gap) * 0.035, 0.25);

    /// <summary>The heading a wheel line lands on, or null when the click demands nothing.</summary>
    public static double? WheelTarget(double? heading, double origin, double lines, double room)
    {
        // An animation already heading somewhere stacks the next click on that target rather than
        // on the current origin.
        double from = heading ?? origin;
        // Positive lines move towards 0; the result is kept within 0 to room and rounded to whole
        // points.
        double target = CGMath.Rounded(CGMath.Clamp(from - lines * WheelLine, 0, Math.Max(room, 0)));
        return target != from ? target : null;
    }

    /// <summary>One wheel click's worth of scrolling, in points.</summary>
    public const double WheelLine = 56;

    /// <summary>The grabber's frame - centred across the width, its middle at a fixed height.</summary>
    public static CGRect GrabberFrame(double width)
    {
        // The grabber and the pad controls share this height, so they line up with each other.
        double centre = 177;
        return new CGRect(CGMath.Rounded((width - GrabberSize.Width) / 2), CGMath.Rounded(centre - GrabberSize.Height / 2),
            GrabberSize.Width, GrabberSize.Height);
    }

    /// <summary>The pad's controls, at the right of the strip, at the grabber's height.</summary>
    public static CGPoint PadControlsOrigin(double width, CGSize size)
    {
        double centre = 177;
        return new CGPoint(width - Inset - size.Width, CGMath.Rounded(centre - size.Height / 2));
    }

    /// <summary>The middle of the closing mask row, 0 (resting) to 1 (gone).</summary>
    public static double MaskMiddle(double p) => -Reach + p * Sweep;
}
