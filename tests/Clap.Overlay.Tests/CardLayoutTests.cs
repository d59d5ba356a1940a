using Clap.Core;
using Clap.Overlay.Cards;

namespace Clap.Overlay.Tests;

public class CardLayoutTests
{
    [Fact]
    public void TagIsClampedToItsWidthAndPadded()
    {
        // 40 × 14 text gains 12 across and 4 down. At 400 wide the result is capped at the 100
        // given, padding included.
        Assert.Equal(new CGSize(52, 18), CardLayout.TagSize(new CGSize(40, 14), 200));
        Assert.Equal(new CGSize(100, 18), CardLayout.TagSize(new CGSize(400, 14), 100));
    }

    /// <summary>
    /// A negative time shows as zero, 59.6 rounds up to a whole minute, and 3725 s is 1 h 2 min 5
    /// s.
    /// </summary>
    [Theory]
    [InlineData(-3, "0:00")]
    [InlineData(59.6, "1:00")]
    [InlineData(3725, "1:02:05")]
    public void DurationRoundsToTheSecondAndAddsHoursFromAnHour(double seconds, string shown) =>
        Assert.Equal(shown, CardLayout.Duration(seconds));
}
