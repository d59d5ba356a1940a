using Clap.Core;
using Clap.Media;
using Clap.Overlay.Cards;
using Clap.Overlay.Drawer;

namespace Clap.Overlay.Tests;

public class CardPicturesTests
{
    static BgraImage Opaque(int w, int h)
    {
        var image = new BgraImage(w, h);
        Array.Fill(image.Pixels, (byte)255);
        return image;
    }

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
    public void CardPixelsRoundTheCardUpAtTheScale()
    {
        Assert.Equal((330, 210), CardThumbnail.CardPixels(1.5));
        Assert.Equal((275, 175), CardThumbnail.CardPixels(1.25));
        Assert.Equal((221, 141), CardThumbnail.CardPixels(1.001));
    }

    [Fact]
    public void DragPictureCutsItsCornersRoundAndKeepsTheMiddle()
    {
        // 20×15 points at scale 2 is the source's own 40×30, so nothing is resampled.
        var picture = CardDrag.Picture(Opaque(40, 30), new CGSize(20, 15), 5, 2);
        Assert.Equal((40, 30), (picture.Width, picture.Height));
        Assert.Equal(0, picture.At(0, 0).A);
        Assert.Equal(0, picture.At(39, 29).A);
        Assert.Equal(255, picture.At(20, 15).A);
        Assert.Equal(255, picture.At(20, 0).A);
        // On the arc the pixel is partly covered.
        var edge = picture.At(1, 4).A;
        Assert.InRange(edge, (byte)1, (byte)254);
    }

    [Fact]
    public void DragPictureOfASmallSourceStaysItsSizeWithTheRadiusCapped()
    {
        var picture = CardDrag.Picture(Opaque(20, 10), new CGSize(220, 140), 18, 1);
        Assert.Equal((20, 10), (picture.Width, picture.Height));
        Assert.Equal(0, picture.At(0, 0).A);
        // The radius is at most half the short side, so the middle column stays whole.
        Assert.Equal(255, picture.At(10, 0).A);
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
