using Clap.Core;
using Clap.Overlay.Selection;

namespace Clap.Overlay.Tests;

public class SelectionGeometryTests
{
    static readonly CGSize Panel = new(1000, 800);

    [Fact]
    public void ADragSpansItsCornersWhicheverWayItGoes()
    {
        var band = SelectionGeometry.Selection(new CGPoint(50, 40), new CGPoint(10, 100));
        // Corners (50, 40) and (10, 100) give x from 10 to 50 and y from 40 to 100.
        Assert.Equal(new CGRect(10, 40, 40, 60), band);
        Assert.True(SelectionGeometry.IsChoice(band));
        // A band half a pixel wide is too thin to count.
        Assert.False(SelectionGeometry.IsChoice(new CGRect(10, 10, 0.5, 30)));
        // The label uses the × sign with spaces.
        Assert.Equal("40 × 60", SelectionGeometry.SizeLabel(band));
    }

    [Fact]
    public void SnapClampsToTheBoundsAndFloorsToThePixel()
    {
        // 12.9 floors to 12 and −4 clamps to 0. Past the panel the point stops at the panel's
        // size.
        Assert.Equal(new CGPoint(12, 0), SelectionGeometry.Snap(new CGPoint(12.9, -4), Panel));
        Assert.Equal(new CGPoint(1000, 800), SelectionGeometry.Snap(new CGPoint(5000, 900.5), Panel));
    }

    [Fact]
    public void MonitorIndexPrefersTheMonitorStartingAtASharedEdgeAndTakesOuterEdges()
    {
        var frames = new[] { new CGRect(0, 0, 100, 100), new CGRect(100, 0, 100, 100) };
        // x = 100 lies on both monitors, and the one starting there wins.
        Assert.Equal(1, SelectionGeometry.MonitorIndex(new CGPoint(100, 50), frames));
        // The outer corner (200, 100) still counts.
        Assert.Equal(1, SelectionGeometry.MonitorIndex(new CGPoint(200, 100), frames));
        Assert.Null(SelectionGeometry.MonitorIndex(new CGPoint(201, 50), frames));
    }

    [Fact]
    public void ClampToScreensPullsAPointIntoTheNearestMonitor()
    {
        var frames = new[] { new CGRect(0, 0, 100, 100), new CGRect(100, 0, 100, 100) };
        // The point is clamped to the second monitor's last pixel, one short of its far edges.
        Assert.Equal(new CGPoint(199, 99), SelectionGeometry.ClampToScreens(new CGPoint(250, 180), frames));
        var inside = new CGPoint(30, 30);
        Assert.Equal(inside, SelectionGeometry.ClampToScreens(inside, frames));
    }
}
