using Clap.Core;
using Clap.Overlay.Scratch;

namespace Clap.Overlay.Tests;

public class ScratchToolsTests
{
    [Fact]
    public void DrawingToolsMakeTheirKindsAndPageToolsMakeNone()
    {
        Assert.Equal(ScratchKind.Line, ScratchTool.Arrow.Kind);
        Assert.Equal(ScratchKind.Line, ScratchTool.Line.Kind);
        Assert.Equal(ScratchKind.Marker, ScratchTool.Marker.Kind);
        Assert.Null(ScratchTool.Select.Kind);
        Assert.Null(ScratchTool.Laser.Kind);
        Assert.False(ScratchTool.Eraser.IsShape);
    }

    [Fact]
    public void RawValuesRoundTripAndAreCaseSensitive()
    {
        foreach (var tool in ScratchTools.All)
            Assert.Equal(tool, ScratchTools.FromRaw(tool.RawValue));
        Assert.Null(ScratchTools.FromRaw("Pen"));
    }
}
