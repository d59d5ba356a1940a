using Clap.Core;
using Clap.Overlay.Cards;

namespace Clap.Overlay.Tests;

public class CardLayoutTests
{
    static readonly CGSize Work = new(1920, 1040);

    [Fact]
    public void NewestCardSitsInTheCornerAndOlderOnesStackAbove()
    {
        Assert.Equal(new CGPoint(1684, 884), CardLayout.Slot(0, Work));
        // One card and one gap higher per slot.
        Assert.Equal(new CGPoint(1684, 884 - 2 * 148), CardLayout.Slot(2, Work));
    }

    [Fact]
    public void CapacityLeavesRoomForTheClearAllPillAndStaysWithinBounds()
    {
        // 1040 - 32 margins - 26 pill - 8 gap = 974; (974 + 8) / 148 = 6.6.
        Assert.Equal(6, CardLayout.Capacity(1040));
        Assert.Equal(CardLayout.MaxCount, CardLayout.Capacity(5000));
        Assert.Equal(1, CardLayout.Capacity(100));
        // Exactly two cards' worth: 2 * 140 + 8 + margins, pill and its gap.
        Assert.Equal(2, CardLayout.Capacity(2 * 140 + 8 + 32 + 26 + 8));
        Assert.Equal(1, CardLayout.Capacity(2 * 140 + 8 + 32 + 26 + 8 - 1));
    }

    [Fact]
    public void ClearAllPillIsCentredAGapAboveTheTopCard()
    {
        var top = CardLayout.Slot(2, Work);
        var pill = CardLayout.ClearAllOrigin(3, Work);
        Assert.Equal(top.X + (220 - 96) / 2.0, pill.X);
        Assert.Equal(top.Y - 8 - 26, pill.Y);
    }

    [Fact]
    public void CornerButtonsAreCentredButtonMiddleInFromTheirCorners()
    {
        Assert.Equal(new CGRect(6, 6, 24, 24), CardLayout.ButtonFrame(CardLayout.CornerButton.Reveal));
        Assert.Equal(new CGRect(220 - 30, 6, 24, 24), CardLayout.ButtonFrame(CardLayout.CornerButton.Close));
        Assert.Equal(new CGRect(6, 140 - 30, 24, 24), CardLayout.ButtonFrame(CardLayout.CornerButton.Share));
        Assert.Equal(new CGRect(220 - 30, 140 - 30, 24, 24), CardLayout.ButtonFrame(CardLayout.CornerButton.Trash));
    }

    [Fact]
    public void PillsFormACentredRowAndALonePillSitsInTheMiddle()
    {
        var two = CardLayout.PillFrames(2, 60);
        Assert.Equal(new CGRect(44, 58, 60, 24), two[0]);
        Assert.Equal(new CGRect(116, 58, 60, 24), two[1]);
        var one = CardLayout.PillFrames(1, 60);
        Assert.Equal(110, one[0].MidX);
    }

    [Fact]
    public void TagIsClampedToItsWidthAndPadded()
    {
        Assert.Equal(new CGSize(52, 18), CardLayout.TagSize(new CGSize(40, 14), 200));
        Assert.Equal(new CGSize(100, 18), CardLayout.TagSize(new CGSize(400, 14), 100));
        Assert.Equal(new CGRect(8, 8, 52, 18), CardLayout.BadgeFrame(new CGSize(52, 18)));
    }

    [Theory]
    [InlineData(-3, "0:00")]
    [InlineData(59.6, "1:00")]
    [InlineData(3725, "1:02:05")]
    public void DurationRoundsToTheSecondAndAddsHoursFromAnHour(double seconds, string shown) =>
        Assert.Equal(shown, CardLayout.Duration(seconds));
}
