using System;
using System.Diagnostics.Contracts;

namespace Clap.Core;

/// <summary>
/// Where the pin-the-tray-icon callout should sit, kept as pure arithmetic so it can be
/// checked without Windows. The callout has to stay on the taskbar's monitor — the person may
/// have put the taskbar anywhere — and its arrow has to keep pointing at the icon even when the
/// callout itself is squeezed against the side of the screen.
/// </summary>
public static class TrayCallout
{
    public enum Edge { Bottom, Top, Left, Right }

    public sealed record Placement(CGRect Frame, Edge Edge, double ArrowAt);

    /// <summary>The edge of its own monitor the taskbar rests against — not whichever screen
    /// the callout itself ends up on. When the taskbar spans two monitors they touch along the
    /// other axis, and comparing against the combined bounds would send the callout up a screen.</summary>
    [Pure]
    public static Edge EdgeOf(CGRect taskbar, CGRect monitor)
    {
        // Orientation comes from the taskbar's shape, its side from where its centre lies against
        // the monitor's own centre.
        var center = new CGPoint(taskbar.MidX, taskbar.MidY);
        if (taskbar.Width >= taskbar.Height)
            return center.Y > monitor.MidY ? Edge.Bottom : Edge.Top;
        return center.X > monitor.MidX ? Edge.Right : Edge.Left;
    }

    /// <summary>The strip of the notification area where the chevron sits: the area's full
    /// height on a horizontal taskbar, its full width on a vertical one.</summary>
    [Pure]
    public static CGRect Chevron(CGRect notificationArea, double chevronWidth, Edge edge) =>
        edge is Edge.Bottom or Edge.Top
            ? new CGRect(notificationArea.X, notificationArea.Y, chevronWidth, notificationArea.Height)
            : new CGRect(notificationArea.X, notificationArea.Y, notificationArea.Width, chevronWidth);

    /// <summary>The callout sits beyond the taskbar end and centred on the icon, kept whole on
    /// the monitor. ArrowAt is where its arrow lands along the side facing the taskbar.</summary>
    [Pure]
    public static Placement Place(
        CGRect target, CGRect taskbar, CGRect monitor, Edge edge, CGSize size, double gap, double margin, double arrowInset)
    {
        double x, y, arrow;
        if (edge is Edge.Bottom or Edge.Top)
        {
            // The Max keeps the clamp's upper bound at least its lower one, since Math.Clamp
            // throws when max is below min; a callout wider than the monitor is pinned at the left
            // margin.
            x = Math.Clamp(target.MidX - size.Width / 2, monitor.X + margin, Math.Max(monitor.X + margin, monitor.MaxX - margin - size.Width));
            // Min and Max keep the callout off the taskbar band even when the taskbar rect runs
            // past the monitor: on a 1080-high monitor with a 40 high taskbar, the callout's
            // bottom sits at most at 1040 minus gap.
            y = edge == Edge.Bottom ? Math.Min(taskbar.Y, monitor.MaxY - taskbar.Height) - gap - size.Height : Math.Max(taskbar.MaxY, monitor.Y + taskbar.Height) + gap;
            // Measured from the callout's own left edge and held arrowInset in from each end, so a
            // squeezed callout still points at the icon as nearly as it can.
            arrow = Math.Clamp(target.MidX - x, arrowInset, size.Width - arrowInset);
        }
        else
        {
            // The same bounds as the horizontal case, along the vertical axis.
            y = Math.Clamp(target.MidY - size.Height / 2, monitor.Y + margin, Math.Max(monitor.Y + margin, monitor.MaxY - margin - size.Height));
            x = edge == Edge.Right ? Math.Min(taskbar.X, monitor.MaxX - taskbar.Width) - gap - size.Width : Math.Max(taskbar.MaxX, monitor.X + taskbar.Width) + gap;
            arrow = Math.Clamp(target.MidY - y, arrowInset, size.Height - arrowInset);
        }
        return new Placement(new CGRect(x, y, size.Width, size.Height), edge, arrow);
    }
}
