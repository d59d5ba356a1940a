using System.Collections.Immutable;
using System.Text;
using Clap.Core;

namespace Clap.Core.Tests;

public class EditModelTests
{
    private static VideoMark Mark(double start, double end, string text = "") =>
        new(new ScratchItem(ScratchKind.Rectangle, box: new CGRect(10, 20, 100, 30), text: text), start, end);

    [Fact]
    public void RecordingEditRoundTripsWithItsMarks()
    {
        // Every mark built by Mark shares one rectangle, so only its span and text tell marks
        // apart.
        var edit = new RecordingEdit(10) { Marks = ValueArray.Create(Mark(1, 4, "Click")) };
        // Splitting the 10-second edit at 5 gives two clips, so the round trip carries more than
        // the single starting clip.
        Assert.NotNull(edit.Split(5));
        var back = RecordingEdit.Decode(edit.Encoded());
        Assert.Equal(edit, back);
        Assert.Equal(2, back.Clips.Count);
        Assert.Equal("Click", back.Marks[0].Item.Text);
        // The same edit always encodes to the same bytes.
        Assert.Equal(edit.Encoded(), back.Encoded());
        // A document from a newer build is refused with its version.
        var newer = Encoding.UTF8.GetString(edit.Encoded()).Replace("\"version\" : 7", "\"version\" : 99");
        // This relies on the encoder writing "version" with a space on each side of the colon and
        // 7 as the current version; if either changes, Replace finds nothing, the decode succeeds
        // and Throws fails.
        Assert.Equal(99, Assert.Throws<RecordingEdit.Failure>(() => RecordingEdit.Decode(Encoding.UTF8.GetBytes(newer))).NewerVersion);
    }

    /// <summary>
    /// 18446744073709551615 is UInt64.MaxValue, which a double can't hold exactly, so any pass
    /// through a double would print a rounded number.
    /// </summary>
    [Fact]
    public void SwiftJsonKeepsEveryDigitOfALargeWholeNumber() =>
        Assert.Equal("18446744073709551615", SwiftJson.Write(System.Text.Json.Nodes.JsonNode.Parse("18446744073709551615")!, SwiftJsonFormatting.None));

    [Fact]
    public void ClampedKeepsEverythingInsideTheRecording()
    {
        var edit = new RecordingEdit(10)
        {
            Marks = ValueArray.Create(Mark(8, 30), Mark(double.NaN, 2), Mark(-3, 1)),
        };
        var clamped = edit.Clamped(10);
        // (8, 30) is cut to end at the recording's 10 s, the NaN start is dropped, and (-3, 1) is
        // moved to start at 0.
        Assert.Equal([(8.0, 10.0), (0.0, 1.0)], clamped.Marks.Select(m => (m.Start, m.End)));
        Assert.Equal(10, clamped.Length, 9);
        // An edit never loses its last clip.
        Assert.Single((edit with { Clips = ValueArray<Clip>.Empty }).Clamped(10).Clips);
    }

    [Fact]
    public void APointerRestingInTheLastPauseIsKept()
    {
        var log = new InputLog();
        log.AddMove(1, new CGPoint(10, 10), 0);
        log.AddMove(3, new CGPoint(50, 60), 0);
        var timeline = new PauseTimeline();
        timeline.Pause(2);
        timeline.Resume(4);
        // The pause runs from 2 to 4, so the move at 3 falls inside it; it is kept at the pause's
        // start, 2, with its point unchanged.
        Assert.Equal(new InputLog.Move(2, new CGPoint(50, 60), 0), log.RemovingPauses(timeline).Moves[^1]);
    }

    [Fact]
    public void ScratchDocumentRoundTripsAndRefusesNewerFiles()
    {
        var doc = new ScratchDocument { Items = [new ScratchItem(ScratchKind.Rectangle, box: new CGRect(1, 2, 30, 40))], Tool = "rectangle" };
        var back = ScratchDocument.Decode(ScratchStore.Encode(doc));
        Assert.Equal(doc, back);
        // This cuts the encoded JSON between "items": and ,"styles" and keeps only items and tool.
        // It relies on compact output with styles right after items, and shows that a file without
        // the other keys still decodes to the same document.
        Assert.Equal(doc, ScratchDocument.Decode("{\"items\":" + Encoding.UTF8.GetString(ScratchStore.Encode(doc)).Split("\"items\":")[1].Split(",\"styles\"")[0] + ",\"tool\":\"rectangle\"}"));
        // A file holding only a version of 5 is refused, and the exception carries that number.
        var ahead = Assert.Throws<ScratchDocument.NewerVersionException>(() => ScratchDocument.Decode("{\"version\":5}"));
        Assert.Equal(5, ahead.Version);
    }

    [Fact]
    public void AnnotationsAreDrawnAndUndone()
    {
        var model = new AnnotationCanvasModel(new CGSize(400, 300), new CGSize(400, 300), 800, 600);
        model.SetTool(AnnotationTool.Box);
        model.MouseDown(new CGPoint(50, 50));
        model.MouseDragged(new CGPoint(150, 120));
        model.MouseUp(new CGPoint(150, 120));
        Assert.Single(model.Annotations);
        Assert.True(model.Undo());
        Assert.Empty(model.Annotations);
        // A click without a drag leaves no mark.
        model.MouseDown(new CGPoint(10, 10));
        model.MouseUp(new CGPoint(10, 10));
        Assert.Empty(model.Annotations);
    }

    [Fact]
    public void BlurAtTheImagesRightEdgeKeepsItsLastColumn()
    {
        // A radius of 6.6 reaches 19.8 pixels: the source must still hold the crop's last column.
        byte[] image = [.. Enumerable.Repeat<byte>(200, 40 * 40 * 4)];
        // The crop's x of 20 and width of 20 end at the image's last column; 160 is the row
        // stride, 40 pixels of 4 bytes.
        var blurred = Redaction.Blurred(image, 40, 40, 160, new CGRect(20, 0, 20, 40), 6.6);
        // Every source byte is 200, so any other value means samples came from outside the image.
        Assert.All(blurred, b => Assert.Equal(200, b));
    }
}
