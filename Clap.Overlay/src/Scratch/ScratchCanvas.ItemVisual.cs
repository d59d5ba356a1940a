using Clap.Core;
using Clap.Overlay.Drawer;
using D2 = Vortice.Direct2D1;

namespace Clap.Overlay.Scratch;

public sealed partial class ScratchCanvas
{
}

public sealed class ItemVisual : IDisposable
{
    /// <summary>The item the visual draws.</summary>
    public ScratchItem Item { get; private set; }


    /// <summary>What the drawing was built from.</summary>
    private ScratchItem _drawn;

    /// <summary>
    /// How far the item has moved since its drawing was built — a pure move shifts
    /// the drawing instead of rebuilding it. Zero after every build.
    /// </summary>
    public CGPoint Shift { get; private set; }

    /// <summary>How many times the drawing has been built.</summary>
    public int Builds { get; private set; }

    /// <summary>The item's id, fixed when the visual is made.</summary>
    public Guid Id { get; }


    /// <summary>Whether the render pass skipped this visual's draw.</summary>
    public bool Culled { get; set; }

    /// <summary>Whether this visual was last built dark.</summary>
    public bool Dark { get; private set; }

    /// <summary>The background colour the drawing was last built against.</summary>
    public ScratchColor Background { get; private set; }

    /// <summary>The item's bounds, cached for view culling.</summary>
    public CGRect CachedBounds { get; set; } = CGRect.Null;

    /// <summary>The drawing the renderer replays — rebuilt on a restyle.</summary>
    public ScratchDrawing Drawing { get; private set; }

    /// <summary>
    /// The item's picture on the GPU, if one has been put, and the width it was made at.
    /// </summary>
    public D2.ID2D1Bitmap1? Picture { get; set; }
    public int PictureWidth { get; set; }

    /// <summary>Whether the drawing is built with exact ink.</summary>
    public bool ExactInk { get; }

    /// <summary>
    /// The marker's ink-backing scale — a changed scale rebuilds a marker's drawing on
    /// <see cref="Update"/>.
    /// </summary>
    public double MarkScale { get; private set; }

    /// <summary>1 at rest.</summary>
    public double Faint { get; set; } = 1;

    /// <summary>The visual's arrival curve; sits at 1 when none is playing.</summary>
    public Tween Arrival { get; set; } = Tween.At(1);

    public ItemVisual(ScratchItem item, bool dark, IScratchFonts fonts, ScratchColor background, bool exactInk = false, double markScale = 1)
    {
        Item = item;
        Id = item.Id;
        Dark = dark;
        Background = background;
        ExactInk = exactInk;
        MarkScale = markScale;
        Drawing = Build(fonts);
    }

    private ScratchDrawing Build(IScratchFonts fonts)
    {
        // Every build counts, resets Shift to zero and records the item as the new base for later
        // moves.
        Builds++;
        _drawn = Item;
        Shift = CGPoint.Zero;
        return new ScratchDrawing(Item, Dark, fonts, Background, ExactInk, MarkScale);
    }

    /// <summary>Restyles in place; rebuilds only when the ink itself changed.</summary>
    public void Update(ScratchItem next, bool dark, IScratchFonts fonts, ScratchColor background, bool force = false, double? markScale = null)
    {
        // The marker check reads MarkScale before it is overwritten, so a new scale is compared
        // with the old one; a non-marker item takes the new scale without forcing a rebuild.
        var marker = next.Kind is ScratchKind.Marker && markScale is { } scale && scale != MarkScale;
        if (markScale is { } repriced)
        {
            MarkScale = repriced;
        }

        var needed = dark != Dark || background != Background || marker;
        // An equal item with no style change and no force is a no-op: Builds, Shift and Picture
        // stay as they are.
        if (!force && next == Item && !needed)
        {
            return;
        }

        // Redactions always rebuild, even for a pure move, and never keep their picture.
        if (!force && !needed && !next.Kind.IsRedaction)
        {
            // Translation is measured against the item the drawing was built from, not the last
            // item, so several pure moves in a row add up to one shift instead of drifting.
            var delta = next.Translation(_drawn);
            if (delta is { } exact)
            {
                Item = next;
                Shift = exact;
                return;
            }
        }

        // Compared against the old Item before it is replaced; a changed asset or a redaction
        // drops the GPU picture after the rebuild.
        var samePicture = next.Asset == Item.Asset && !next.Kind.IsRedaction;
        Item = next;
        Dark = dark;
        Background = background;
        Drawing = Build(fonts);
        if (!samePicture)
        {
            Picture?.Dispose();
            Picture = null;
            PictureWidth = 0;
        }
    }

    public void Dispose()
    {
        // Only the picture is owned here; the drawing is not disposed.
        Picture?.Dispose();
        Picture = null;
    }
}
