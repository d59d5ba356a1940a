namespace Clap.Core;

public sealed partial class RecordingTimeline
{
    /// <summary>How much of a mark's label fits its width.</summary>
    public enum MarkLabelFit
    {
        /// <summary>
        /// Ordered from the most of the label shown to nothing shown.
        /// </summary>
        Both,
        Cut,
        Symbol,
        SmallSymbol,
        None,
    }
}
