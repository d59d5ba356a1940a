using Clap.Core;

namespace Clap.Core.Tests;

/// <summary>What the recording editor's side panel, clip bar and save box show and do, through the
/// editor as the window joins them.</summary>
public class RecordingEditorPanelTests
{
    /// <summary>
    /// A player with no item that never moves, so only what the editor's controls show and do is
    /// tested.
    /// </summary>
    private sealed class StillPlayer : IEditorPlayer
    {
        public bool HasItem => false;
        public double Rate { get; set; }
        public double CurrentTime => 0;
        public void Seek(double t) { }
        public bool CanPlayReverse => false;
        public bool CanPlayFastForward => false;
        public bool CanPlayFastReverse => false;
    }

    /// <summary>
    /// The document's 10 s matches the edit's length of 10.
    /// </summary>
    private static RecordingEditor Editor(Settings? settings = null) => new(
        new RecordingDocument("a.mp4", "a.mov", null, null, null, 10, new CGSize(1280, 720), null, false),
        new RecordingEdit(10), new StillPlayer(), settings);

    [Fact]
    public void InspectorShowsTheSelectedZoomAndItsActionsChangeIt()
    {
        var editor = Editor();
        var inspector = editor.Inspector;
        Assert.True(inspector.Depth.IsHidden);
        Assert.False(inspector.AddNote.IsHidden);
        // Without a pointer track the pointer's own controls can't be used.
        Assert.False(inspector.Size.IsEnabled);

        // The new zoom becomes the selection, so the depth control shows and Add Note hides.
        Assert.True(editor.Model.AddZoom(2));
        Assert.False(inspector.Depth.IsHidden);
        Assert.True(inspector.AddNote.IsHidden);
        inspector.SetDepth(2.5);
        Assert.Equal(2.5, Assert.Single(editor.Model.Edit.Zooms).Scale);
        Assert.Equal(2.5, inspector.Depth.Value);

        inspector.PressDeleteZoom();
        Assert.Empty(editor.Model.Edit.Zooms);
        Assert.True(inspector.Depth.IsHidden);
        Assert.False(inspector.AddNote.IsHidden);
    }

    [Fact]
    public void ClipBarActsOnTheSelectedClipsAndNeverDeletesThemAll()
    {
        var editor = Editor();
        var model = editor.Model;
        editor.Seek(4, true);
        editor.SplitTapped();
        Assert.Equal(2, model.Edit.Clips.Count);
        // After the split no clip is selected, so delete and speed are off.
        Assert.False(editor.ClipBar.DeleteEnabled);
        Assert.False(editor.ClipBar.SpeedEnabled);

        model.ClipSelection = model.Edit.Clips[0].Id;
        // Deleting one of two clips leaves one, so it is allowed.
        Assert.True(editor.ClipBar.DeleteEnabled);
        // The speed menu is indexed by position in SpeedChoices, so the index of 2 is looked up,
        // not hard-coded.
        editor.SpeedChosen(Clip.SpeedChoices.ToList().IndexOf(2));
        Assert.Equal(2, model.Edit.Clips[0].Speed);
        Assert.Equal("Speed 2×", editor.ClipBar.SelectedSpeedTitle);

        model.SelectClips(model.Edit.Clips.Select(c => c.Id), model.Edit.Clips[1].Id);
        editor.MuteTapped();
        Assert.All(model.Edit.Clips, c => Assert.True(c.Muted));
        Assert.Equal("Unmute the 2 Clips", editor.ClipBar.MuteToolTip);
        // With both clips selected, delete stays off because an edit keeps at least one clip.
        Assert.False(editor.ClipBar.DeleteEnabled);
    }

    [Fact]
    public void ExportChoiceIsWhatTheSaveSaysAndIsRemembered()
    {
        var settings = new Settings(new MemorySettingsStore());
        var editor = Editor(settings);
        editor.ExportQuality = VideoQuality.K4;
        // StartsWith, because the promise goes on past the quality.
        Assert.StartsWith("Save & Copy writes a 4K video", editor.SaveSays.Promise);
        editor.ExportsGif = true;
        Assert.Equal("Save & Copy writes a GIF", editor.SaveSays.Promise);
        // The next recording opens with the same choice.
        var next = Editor(settings);
        // A new editor over the same settings reads both choices back.
        Assert.True(next.ExportsGif);
        Assert.Equal(VideoQuality.K4, next.ExportQuality);
    }

    [Fact]
    public void WebcamDraggedIntoTheBottomRightSnapsToThatCorner()
    {
        var area = new WebcamArea { Canvas = new CGSize(1600, 900) };
        // The box spans 1400–1590 by 700–890 on a 1600×900 canvas; dropped, it takes the corner it
        // sits in, whatever corner it had.
        var placed = area.Placed(new WebcamOverlay { Corner = WebcamCorner.TopLeft }, new CGRect(1400, 700, 190, 190), true);
        Assert.Equal(WebcamCorner.BottomRight, placed.Corner);
    }

    [Fact]
    public void PopOutHeadIsTheFirstUnbrokenRunNotSpecks()
    {
        // Row 0 has three lone specks; the head starts at row 3.
        var mask = new byte[10 * 12];
        mask[0] = mask[2] = mask[4] = 255;
        for (var i = 30; i < mask.Length; i++) mask[i] = 255;
        // 10 wide and 12 tall: the specks at 0, 2 and 4 are ignored, index 30 starts row 3, and
        // 0.75 is (12 − 3) ÷ 12.
        Assert.Equal(0.75, WebcamPopOut.Find(mask, 10, 12)!.Value.HeadTop, 9);
    }
}
