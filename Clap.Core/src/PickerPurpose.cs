/// What the picker bar is being asked to pick.


namespace Clap.Core;

/// <summary>
/// <see cref="PickerPurpose.Scrolling"/> picks Scrolling Capture's source (video or
/// stitched stills) instead of a singleshot capture's target. Capture intent:
/// the column changes, the picker bar stays.
/// </summary>
public abstract record PickerPurpose {
    /// <summary>
    /// The protected constructor keeps the purposes closed to the two nested records, so a switch
    /// over them can rely on only Window and Scrolling existing.
    /// </summary>
    protected PickerPurpose() { }

    public sealed record Window : PickerPurpose;

    public sealed record Scrolling(bool Video) : PickerPurpose;
}
