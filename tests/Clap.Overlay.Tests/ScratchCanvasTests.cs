using System.Collections.Immutable;
using Clap.Core;
using Clap.Overlay.Scratch;

namespace Clap.Overlay.Tests;

/// <summary>The canvas's selection rules, on a board with no window: the dock and cursors need
/// Windows, so the parts that draw them are not made.</summary>
public class ScratchCanvasTests
{
    sealed class Board : ScratchBoard
    {
        public Board(params ScratchItem[] items)
            : base(new ScratchEditor(items, FixedAdvanceScratchFonts.Shared), new ScratchStore(Path.GetTempPath()))
            => Canvas = new ScratchCanvas(this);
        public new ScratchCanvas Canvas { get; }
        public override IPadHost Host => null!;
        public override void Changed() { }
    }

    static ScratchItem Box(ScratchKind kind, CGRect box, double rotation = 0) => new(kind, box: box, rotation: rotation);

    static ScratchItem Line(CGPoint a, CGPoint b, double bend = 0) => new(ScratchKind.Line, [new(a, .5), new(b, .5)], bend: bend);

    [Fact]
    public void SelectionBoxIsTheLinesPointsTheItemsBoxOrTheUnionOfBounds()
    {
        var line = Line(new(10, 20), new(110, 70));
        var rect = Box(ScratchKind.Rectangle, new(200, 200, 80, 40));
        var b = new Board(line, rect);
        Assert.Null(b.Canvas.SelectionBox);
        b.Editor.Select(line.Id);
        Assert.Equal(new CGRect(10, 20, 100, 50), b.Canvas.SelectionBox);
        b.Editor.Select(rect.Id);
        Assert.Equal(rect.Box, b.Canvas.SelectionBox);
        b.Editor.Select(line.Id, rect.Id);
        Assert.Equal(line.Bounds.Union(rect.Bounds), b.Canvas.SelectionBox);
    }

    [Fact]
    public void HandlesFollowTheSelection()
    {
        var rect = Box(ScratchKind.Rectangle, new(0, 0, 100, 100));
        var small = Box(ScratchKind.Rectangle, new(300, 300, 30, 30));
        var text = Box(ScratchKind.Text, new(0, 200, 100, 100));
        var longLine = Line(new(0, 400), new(100, 400));
        var shortLine = Line(new(0, 500), new(30, 500));
        var b = new Board(rect, small, text, longLine, shortLine);
        var c = b.Canvas;
        List<ScratchHandle> Handles(params Guid[] ids) { b.Editor.Select(ids); return c.HandlePoints().Select(h => h.Handle).ToList(); }

        // Four corners and four edge grips, the top one at the middle of the top side.
        Assert.Equal(8, Handles(rect.Id).Count);
        Assert.Equal(new ScratchHandle.Edge(0), c.HandleAt(c.ToView(new CGPoint(50, 0))));
        // Sides of 36 view pixels or less keep only their corners.
        Assert.All(Handles(small.Id), h => Assert.IsType<ScratchHandle.Corner>(h));
        // Text is resized from its left and right sides only.
        Assert.Equal([new ScratchHandle.Edge(1), new ScratchHandle.Edge(3)], Handles(text.Id).OfType<ScratchHandle.Edge>());
        // A line has its two ends, and a bend knob once it is longer than 40 view pixels.
        Assert.Equal(3, Handles(longLine.Id).Count);
        Assert.Equal([new ScratchHandle.LineStart(), new ScratchHandle.LineEnd()], Handles(shortLine.Id));
        // A locked item in the selection takes every handle away.
        b.Editor.Update(rect.Id, i => i with { Locked = true });
        Assert.Empty(Handles(rect.Id, small.Id));
    }

    [Fact]
    public void FlipMirrorsTheSelectionAboutItsCentre()
    {
        var left = Box(ScratchKind.Rectangle, new(0, 0, 20, 10), rotation: 0.3);
        var line = Line(new(60, 0), new(100, 40), bend: 12);
        var other = Box(ScratchKind.Ellipse, new(500, 500, 10, 10));
        var b = new Board(left, line, other);
        b.Editor.Select(left.Id, line.Id);
        var box = b.Canvas.SelectionBox!.Value;

        b.Canvas.Flip(horizontally: true);

        var flipped = b.Editor.Item(left.Id)!.Value;
        Assert.Equal(box.MinX + box.MaxX - 20, flipped.Box.MinX, 9);
        Assert.Equal(0, flipped.Box.MinY);
        Assert.Equal(-0.3, flipped.Rotation, 9);
        var mirrored = b.Editor.Item(line.Id)!.Value;
        Assert.Equal(box.MinX + box.MaxX - 60, mirrored.LineStart.X, 9);
        Assert.Equal(-12, mirrored.Bend);
        Assert.Equal(other, b.Editor.Item(other.Id));
        // Flipping back restores the drawing, as one undo step each.
        b.Canvas.Flip(horizontally: true);
        Assert.Equal(left.Box.MinX, b.Editor.Item(left.Id)!.Value.Box.MinX, 9);
        b.Editor.Undo();
        Assert.Equal(flipped.Box, b.Editor.Item(left.Id)!.Value.Box);
    }

    [Fact]
    public void ArrowKeysNudgeUnlockedItemsAsOneStep()
    {
        var stroke = new ScratchItem(ScratchKind.Pen, [new(new CGPoint(10, 10), .5), new(new CGPoint(20, 30), .5)]);
        var rect = Box(ScratchKind.Rectangle, new(50, 50, 20, 20));
        var locked = Box(ScratchKind.Rectangle, new(100, 100, 20, 20));
        locked.Locked = true;
        var b = new Board(stroke, rect, locked);
        b.Editor.Select(stroke.Id, rect.Id, locked.Id);

        Assert.True(b.Canvas.KeyDown(new PadKey(Vk.Right)));
        Assert.True(b.Canvas.KeyDown(new PadKey(Vk.Down, Shift: true)));
        b.Canvas.KeyUp(new PadKey(Vk.Down));

        // A stroke's points move with it, not just its box.
        Assert.Equal(new CGPoint(11, 20), b.Editor.Item(stroke.Id)!.Value.LineStart);
        Assert.Equal(new CGRect(51, 60, 20, 20), b.Editor.Item(rect.Id)!.Value.Box);
        Assert.Equal(locked.Box, b.Editor.Item(locked.Id)!.Value.Box);
        b.Editor.Undo();
        Assert.Equal(rect.Box, b.Editor.Item(rect.Id)!.Value.Box);
        Assert.Equal(new CGPoint(10, 10), b.Editor.Item(stroke.Id)!.Value.LineStart);
    }

    [Fact]
    public void UngroupTakesTheWholeGroupApartFromOneMember()
    {
        var a = Box(ScratchKind.Rectangle, new(0, 0, 10, 10));
        var b = Box(ScratchKind.Ellipse, new(20, 0, 10, 10));
        var board = new Board(a, b);
        board.Editor.Select(a.Id, b.Id);
        board.Canvas.GroupSelection();
        board.Editor.Select(a.Id);
        board.Canvas.UngroupSelection();
        Assert.All(board.Editor.Items, i => Assert.Null(i.Group));
    }

    [Fact]
    public void APinchZoomsAboutThePointerWithinTheZoomRange()
    {
        var c = new Board().Canvas;
        var pointer = new CGPoint(300, 200);
        var under = c.ToWorld(pointer);
        c.Magnify(pointer, 1);
        Assert.Equal(2, c.Zoom, 9);
        Assert.Equal(under.X, c.ToWorld(pointer).X, 9);
        Assert.Equal(under.Y, c.ToWorld(pointer).Y, 9);
        for (var i = 0; i < 20; i++) c.Magnify(pointer, 1);
        Assert.Equal(c.ZoomRange.Max, c.Zoom);
        Assert.Equal(under.X, c.ToWorld(pointer).X, 6);
    }

    [Fact]
    public void AFileWithAnUpperCaseExtensionIsTakenAsAPicture()
    {
        var c = new ScratchClipboardContents(null, [@"C:\Shots\Shot.PNG"], null, null, []);
        Assert.Equal(new ScratchPasteboard.Picture.File(@"C:\Shots\Shot.PNG"), Assert.Single(ScratchPasteboard.Pictures(c)));
    }
}
