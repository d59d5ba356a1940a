using Clap.Core;
using Clap.Overlay.Notices;
using Clap.Overlay.Recording;

namespace Clap.Overlay.Tests;

public class HudAndNoticeLayoutTests
{
    [Fact]
    public void RecordingHudPlacesDotTimeAndButtonsAcrossThePill()
    {
        var layout = HudLayout.For(50, 16);
        Assert.Equal(165, layout.Width);
        // Stop sits 8 in from the right of the 165-wide pill, 8 from the top, 28 square.
        Assert.Equal(new CGRect(165 - 8 - 28, 8, 28, 28), layout.Stop);
        // Pause is 6 to the left of Stop and is also 28 wide.
        Assert.Equal(layout.Stop.MinX - 6 - 28, layout.Pause.MinX);
        Assert.Equal(layout.Dot.MaxX + 7, layout.Time.MinX);
        Assert.Equal(54, layout.Time.Width);
    }

    [Fact]
    public void NoticeIsAPillUntilItIsTallAndNeverWiderThanItsCap()
    {
        // The radius is half the height while the notice is short, so 38 makes a pill. At 54 it is
        // 14, not 27.
        Assert.Equal(19, NoticeLayout.CornerRadius(38));
        Assert.Equal(14, NoticeLayout.CornerRadius(54));
        // 200 of text plus 36 across, at the 38 single-line height.
        Assert.Equal(new CGSize(236, 38), NoticeLayout.Size(200, null));
        Assert.Equal(new CGSize(NoticeLayout.MaxWidth, 38 + 32), NoticeLayout.Size(900, 300, 32));
    }

    [Fact]
    public void DetailWrapsEvenlyOverTheLinesItNeeds()
    {
        Assert.Equal(120, NoticeLayout.WrapWidth(120, 400));
        // Too wide for one line at 400, so the width is evened over the lines it needs rather than
        // filling the first.
        Assert.Equal(316, NoticeLayout.WrapWidth(900, 400));
        Assert.Equal(350, NoticeLayout.WrapWidth(900, 400, atLeast: 350));
        // atLeast cannot push past the 400 cap.
        Assert.Equal(400, NoticeLayout.WrapWidth(2000, 400, atLeast: 600));
    }
}
