using Clap.Core;
using Clap.Overlay.Cards;
using Clap.Overlay.Drawer;

namespace Clap.Overlay.Tests;

public class CardPicturesTests
{
    [Fact]
    public void ThumbnailPlanCoversTheBoxWithoutEnlargingAndKeepsTheTopOfATallSource()
    {
        // The larger of 440 / 1920 and 280 / 1080 covers the box: 0.259, with all 1080 rows used.
        var (scale, rows) = CardThumbnail.Plan(1920, 1080, 440, 280);
        Assert.Equal(280 / 1080.0, scale, 9);
        Assert.Equal(1080, rows);
        // A 100 × 100 source already fits inside, and the scale is held at 1.
        Assert.Equal((1.0, 100), CardThumbnail.Plan(100, 100, 440, 280));
        (scale, rows) = CardThumbnail.Plan(1000, 5000, 300, 200);
        // 300 / 1000 = 0.3 beats 200 / 5000. Filling the height takes 200 / 0.3 ≈ 666.7 rows,
        // taken from the top and rounded up.
        Assert.Equal(0.3, scale, 9);
        Assert.Equal(667, rows);
    }

    [Fact]
    public void DrawerTileOffersCopyAloneInTheMiddleWhenItCannotEdit()
    {
        Assert.True(DrawerTile.PartFrame(TilePart.Edit, canEdit: false).IsNull);
        // With Edit gone, Copy is centred on x = 110.
        Assert.Equal(110, DrawerTile.PartFrame(TilePart.Copy, canEdit: false).MidX);
        var edit = DrawerTile.PartFrame(TilePart.Edit, canEdit: true);
        var copy = DrawerTile.PartFrame(TilePart.Copy, canEdit: true);
        Assert.True(edit.MaxX < copy.MinX);
        Assert.Equal(CardLayout.ButtonFrame(CardLayout.CornerButton.Trash), DrawerTile.PartFrame(TilePart.Trash, true));
    }

    [Fact]
    public void ATilesDragPictureKeepsItsPixelsWithTheCornersCutRound()
    {
        var image = new Clap.Media.BgraImage(40, 30);
        Array.Fill(image.Pixels, (byte)255);
        var tile = new DrawerTile("shot.png", canEdit: true, 0);
        // No picture yet, so no drag image.
        Assert.Null(tile.DragImage(2));
        tile.SetPicture(null, image, 2, 0, fade: false);

        // Smaller than the tile, so it is not resampled; the corner radius is held to half the short side.
        var picture = tile.DragImage(2)!;
        Assert.Equal((40, 30), (picture.Width, picture.Height));
        // (0, 0) falls in a cut corner. The centre and the middle of the top edge stay opaque.
        Assert.Equal(0, picture.At(0, 0).A);
        Assert.Equal(255, picture.At(20, 15).A);
        Assert.Equal(255, picture.At(20, 0).A);
    }
}
