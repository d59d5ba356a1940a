using Clap.Core;

namespace Clap.Core.Tests;

public class TimelineMenuTests
{
    private static IEnumerable<string> Titles(IReadOnlyList<EditorMenuItem>? menu) => menu!.Select(i => i.IsSeparator ? "—" : i.Title);

    [Fact]
    public void RightClickMenuFollowsWhatIsUnderThePointer()
    {
        var edit = new RecordingEdit(10);
        edit.Split(5);
        var model = new RecordingEditorModel(new RecordingDocument("a.mp4", "a.mov", null, null, null, 10, new CGSize(1280, 720), null, false), edit);
        var timeline = new RecordingTimeline(600, model);
        CGPoint OnClip(int i) => new(timeline.RectOfClip(i).MidX, timeline.FilmRow.MidY);
        var (first, second) = (model.Edit.Clips[0].Id, model.Edit.Clips[1].Id);

        // A clip is selected first, and gets the clip bar's actions.
        var menu = timeline.Menu(OnClip(1));
        Assert.Equal(second, model.ClipSelection);
        Assert.Equal(["Speed", "Mute", "Duplicate", "—", "Split Here", "Add Slow-mo Here", "—", "Delete Clip"], Titles(menu));
        Assert.True(menu![^1].IsEnabled);
        // A clip already in a multi-selection keeps it, and deleting every clip is not offered.
        model.SelectClips([first, second], second);
        menu = timeline.Menu(OnClip(0));
        Assert.Equal(2, model.ClipSelectionSet.Count);
        Assert.Equal("Delete 2 Clips", menu![^1].Title);
        Assert.False(menu[^1].IsEnabled);
        Assert.False(menu[2].IsEnabled);

        // Empty space between the rows has no menu and leaves the selection alone.
        Assert.Null(timeline.Menu(new CGPoint(300, timeline.FilmRow.MinY - 4)));
        Assert.Equal(2, model.ClipSelectionSet.Count);

        // The empty zoom row adds a zoom there, which then offers its own delete.
        var row = new CGPoint(150, timeline.ZoomRow.MidY);
        timeline.Menu(row)!.Single(i => i.Title == "Add Zoom Here").Run!();
        var zoom = Assert.Single(model.Edit.Zooms);
        Assert.Equal(["Delete Zoom"], Titles(timeline.Menu(row)));
        Assert.Equal(zoom.Id, model.Selection);
    }

    [Fact]
    public void SlowMoRightEdgeFollowsThePointerOnAClipStartingLaterInTheSource()
    {
        // The only clip plays source 5..10 from the edit's start, so source and edit times differ.
        var edit = new RecordingEdit(10);
        edit.Split(5);
        edit.Clips = ValueArray.Create(edit.Clips[1]);
        var spot = new SlowMo(6, 7, eases: false);
        edit.SlowMos = ValueArray.Create(spot);
        var model = new RecordingEditorModel(new RecordingDocument("a.mp4", "a.mov", null, null, null, 10, new CGSize(1280, 720), null, false), edit);
        var timeline = new RecordingTimeline(600, model);
        var bar = timeline.Pieces(spot)[0].Rect;

        // Dragging the right edge a second further on the edit ends the slow-mo a second later in
        // the source, past it at normal speed.
        timeline.MouseDown(new CGPoint(bar.MaxX, bar.MidY));
        timeline.MouseDragged(new CGPoint(bar.MaxX + timeline.Scale.PointsPerSecond, bar.MidY), EditorModifiers.Alt);
        Assert.Equal(8, Assert.Single(model.Edit.SlowMos).End, 6);
    }

    [Fact]
    public void RulerTenthsCarryIntoTheNextSecond()
    {
        // 59.97 rounds to a whole minute, not to 0:59 with a wrapped tenth.
        Assert.Equal("1:00.0", RecordingTimeline.Label(59.97, 0.5));
    }
}
