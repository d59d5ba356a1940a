using System.Numerics;
using Clap.Core;
using Clap.Media;
using Clap.Platform;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Clap.Overlay.Cards;

/// A card in the result panel: a thumbnail plus a caption below it.
public sealed record CardItem
{
    public BgraImage? Image { get; init; }
    public required string Title { get; init; }
    public string? Subtitle { get; init; }
    public required string File { get; init; }
    /// Can be opened in the editor.
    public bool Editable { get; init; } = true;
    /// The top-left tag (e.g. "0:12").
    public string? Badge { get; init; }
    /// The caption line below the thumbnail.
    public string? Note { get; init; }
    /// The small mark over the thumbnail (e.g. "GIF").
    public string? Mark { get; init; }
    /// The Copy-card action (null if it can't be copied).
    public Action? Copy { get; init; }
    /// The ephemeral "Saving the recording" card.
    public bool Saving { get; init; }
    /// True for .mp4 files.
    public bool IsVideo => File.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The saving placeholder has an empty File, so IsVideo is false and it cannot be edited.
    /// </summary>
    public static CardItem ForSaving(BgraImage image) => new()
    {
        Image = image, Title = "Saving the recording", File = "", Editable = false, Saving = true,
    };

    /// <summary>
    /// The accessible name for a regular card always includes the comma, even when Subtitle is
    /// null.
    /// </summary>
    public string AccessibleName => Saving ? "Saving the recording" : $"{Title}, {Subtitle}";
}

/// Layout and motion constants of the result panel, on the logical canvas.
public static class CardLayout
{
    public static readonly CGSize Size = new(220, 140);
    public const double Margin = 16, Gap = 8, ClearAllHeight = 26, ClearAllWidth = 96;
    public const double Radius = 18, Button = 24, Inset = 6, Zoom = 1.1, Blur = 6;
    public const double SavingRingSide = 34; // the "Saving the recording" card's center ring
    public const double PillHeight = 24, PillGap = 12;
    /// <summary>
    /// Measured in logical points on the canvas.
    /// </summary>
    public const double DragThreshold = 4;             // movement that flips from a click to a drag
    /// <summary>
    /// Upper bound on the number of cards held in the panel.
    /// </summary>
    public const int MaxCount = 8;

    public const double AppearDuration = 0.28, AppearOffset = 24;
    public const double MoveDuration = 0.30;
    public const double DismissDuration = 0.22, DismissOffset = 260;
    public const double ClearAllStagger = 0.04;
    public const double ReplaceDuration = 0.25;
    public const double ClearAllShowDuration = 0.30, ClearAllHideDuration = 0.18, ClearAllRise = 6;
    public const double HoverInDuration = 0.30, HoverOutDuration = 0.35;
    public const double ZoomInDuration = 0.90, ZoomOutDuration = 0.60;
    public const double BlurInDuration = 0.60, BlurOutDuration = 0.40;
    public const double CopiedDismissDelay = 0.40;
    public const double ShareCheckDuration = 1.5;
    public const double SpinPeriod = 0.90;            // the "Saving the recording" indicator's rotation period
    public const double SquashDuration = 0.08;
    public const double ReleaseVelocity = 2.0;
    /// <summary>
    /// These spring arguments are passed positionally, with Spring's meaning for each one.
    /// </summary>
    public static readonly Spring HoverSpring = new(520, 26, 1);
    public static readonly Spring ReleaseSpring = new(380, 18, 1);

    public const double CircleHoverScale = 1.08, CirclePressScale = 0.92;
    public const double PillHoverScale = 1.05, PillPressScale = 0.96;
    public const double ButtonMiddle = 18, ButtonSide = 34;

    /// Action circles on the corner.
    public enum CornerButton
    {
        Reveal, Close, Share, Trash,
    }

    /// <summary>
    /// Anchors a block of the given size to the bottom-right of the work area, inset by Margin.
    /// With the 220×140 card on a 1920×1040 area, it sits at (1684, 884).
    /// </summary>
    public static CGPoint Corner(CGSize size, CGSize workArea) => new(
        workArea.Width - Margin - size.Width, workArea.Height - Margin - size.Height);

    /// Half of the image size, rounded.
    public static CGSize PreviewSize(CGSize image) => new(Math.Round(image.Width / 2), Math.Round(image.Height / 2));

    /// Points (origin top-left) → physical pixel (top-left) of the work area.
    public static CGPoint ToScreen(CGPoint points, CGRect workAreaPixels, double scale) =>
        new(workAreaPixels.X + points.X * scale, workAreaPixels.Y + points.Y * scale);

    /// The settings pill's width for the widest of its two labels.
    public static double PillWidth(double widestLabel) => Math.Ceiling(widestLabel) + 24;

    /// The tag's footprint: the text, clamped to the width, plus padding.
    public static CGSize TagSize(CGSize textSize, double maxWidth) => new(Math.Min(textSize.Width, maxWidth - PillGap) + PillGap, textSize.Height + 4);

    /// <summary>The top-left tag's corner, and the widest it may be: clear of the close button on the right.</summary>
    public const double BadgeInset = 8;
    public static double BadgeMaxWidth => Size.Width - BadgeInset - 2 * ButtonMiddle;

    /// <summary>The top-left tag's frame for its footprint.</summary>
    public static CGRect BadgeFrame(CGSize tag) => new(BadgeInset, BadgeInset, tag.Width, tag.Height);

    /// <summary>
    /// A corner circle's frame: Reveal top-left, Close top-right, Share bottom-left, Trash
    /// bottom-right, each centred ButtonMiddle points in from both of its edges.
    /// </summary>
    public static CGRect ButtonFrame(CornerButton button)
    {
        bool right = button is CornerButton.Close or CornerButton.Trash;
        bool bottom = button is CornerButton.Share or CornerButton.Trash;
        double cx = right ? Size.Width - ButtonMiddle : ButtonMiddle;
        double cy = bottom ? Size.Height - ButtonMiddle : ButtonMiddle;
        return new CGRect(cx - Button / 2, cy - Button / 2, Button, Button);
    }

    /// <summary>A row of <paramref name="count"/> pills of one width, PillGap apart, centred on the card.</summary>
    public static CGRect[] PillFrames(int count, double width)
    {
        var row = count * width + Math.Max(0, count - 1) * PillGap;
        var x = (Size.Width - row) / 2;
        var y = (Size.Height - PillHeight) / 2;
        var frames = new CGRect[count];
        for (var i = 0; i < count; i++) frames[i] = new CGRect(x + i * (width + PillGap), y, width, PillHeight);
        return frames;
    }

    /// <summary>Slot <paramref name="index"/>'s top-left in the work area's points: slot 0 in the
    /// bottom-right corner, each older one a card and a gap above it.</summary>
    public static CGPoint Slot(int index, CGSize workArea)
    {
        var corner = Corner(Size, workArea);
        return new CGPoint(corner.X, corner.Y - index * (Size.Height + Gap));
    }

    /// <summary>How many cards fit in a work area this tall, with the Clear-all pill above them:
    /// at least one, at most MaxCount.</summary>
    public static int Capacity(double workAreaHeight)
    {
        var room = workAreaHeight - 2 * Margin - ClearAllHeight - Gap;
        // n cards take n heights and n - 1 gaps.
        var fits = (int)Math.Floor((room + Gap) / (Size.Height + Gap));
        return Math.Clamp(fits, 1, MaxCount);
    }

    /// <summary>The Clear-all pill's top-left in the work area's points: centred over the card
    /// column, a gap above the topmost of <paramref name="count"/> cards.</summary>
    public static CGPoint ClearAllOrigin(int count, CGSize workArea)
    {
        var top = Slot(Math.Max(0, count - 1), workArea);
        return new CGPoint(top.X + (Size.Width - ClearAllWidth) / 2, top.Y - Gap - ClearAllHeight);
    }

    /// The duration string for the card's top-left tag, rounded to the second: "m:ss" under an hour, "h:mm:ss" from then on.
    public static string Duration(double seconds)
    {
        // Negative input becomes 0:00. Rounding happens before splitting, so 59.6 s shows as 1:00,
        // and 3725 s as 1:02:05.
        var t = (int)CGMath.Rounded(Math.Max(0, seconds));
        return t < 3600 ? $"{t / 60}:{t % 60:00}" : $"{t / 3600}:{t / 60 % 60:00}:{t % 60:00}";
    }
}
