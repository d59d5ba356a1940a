using Clap.Core;
using Clap.Overlay.Cards;
using Clap.Overlay.Drawer;

namespace Clap.Overlay.Tests;

public class CardPicturesTests
{
    [Fact]
    public void ThumbnailPlanCoversTheBoxWithoutEnlarging()
    {
        var (scale, rows) = CardThumbnail.Plan(1920, 1080, 440, 280);
        Assert.Equal(280 / 1080.0, scale, 9);
        Assert.Equal(1080, rows);
        Assert.Equal((1.0, 100), CardThumbnail.Plan(100, 100, 440, 280));
    }

    [Fact]
    public void ThumbnailPlanKeepsOnlyTheTopOfAVeryTallSource()
    {
        var (scale, rows) = CardThumbnail.Plan(1000, 5000, 300, 200);
        Assert.Equal(0.3, scale, 9);
        Assert.Equal(667, rows);
    }

    [Fact]
    public void DrawerTileOffersCopyAloneInTheMiddleWhenItCannotEdit()
    {
        Assert.True(DrawerTile.PartFrame(TilePart.Edit, canEdit: false).IsNull);
        Assert.Equal(110, DrawerTile.PartFrame(TilePart.Copy, canEdit: false).MidX);
        var edit = DrawerTile.PartFrame(TilePart.Edit, canEdit: true);
        var copy = DrawerTile.PartFrame(TilePart.Copy, canEdit: true);
        Assert.True(edit.MaxX < copy.MinX);
        Assert.Equal(CardLayout.ButtonFrame(CardLayout.CornerButton.Trash), DrawerTile.PartFrame(TilePart.Trash, true));
    }
}
