namespace Clap.Core;

/// <summary>
/// The right-hand side of the recording editor: the Time, Cursor, Frame and Camera panels (<see cref="Tab"/>),
/// laid out as plain controls that hold what is shown (a <see cref="SliderRow"/>'s value, an
/// <see cref="Item"/>'s title), and the actions that change the recording through
/// <see cref="RecordingEditorModel"/>.
/// </summary>
public sealed partial class RecordingInspector
{
    /// <summary>
    /// Every action changes the recording through this model.
    /// </summary>
    private readonly RecordingEditorModel _model;
    /// <summary>
    /// Null means nothing is remembered for the next recordings, and every write to it is guarded.
    /// </summary>
    private readonly Settings? _settings;

    /// <summary>A labelled slider: its range, its value and how the value is written.</summary>
    public sealed class SliderRow(string name, double min, double max, Func<double, string> format) : Control
    {
        /// <summary>The label at the row's left.</summary>
        public string Name { get; } = name;
        /// <summary>The slider's ends.</summary>
        public double Min { get; set; } = min;
        /// <summary>
        /// Min and Max can be changed after construction. Set does not clamp Value to them.
        /// </summary>
        public double Max { get; set; } = max;
        /// <summary>How a value is written (<c>2.4×</c>, <c>50%</c>).</summary>
        public Func<double, string> Format { get; } = format;

        /// <summary>
        /// Starts at Min until Set moves it. Set accepts any value, inside the range or not.
        /// </summary>
        public double Value { get; private set; } = min;
        /// <summary><c>Value</c> in words, the way it's shown beside the slider.</summary>
        public string Text => Format(Value);

        /// <summary>Moves the slider to <paramref name="v"/>.</summary>
        public void Set(double v) => Value = v;
    }

    /// <summary>A switch, button or hint: its title and, for a switch, whether it is on.</summary>
    public sealed class Item(string title) : Control
    {
        public string Title { get; set; } = title;

        /// <summary>Whether the switch is on.</summary>
        public bool IsOn { get; set; }
    }

    /// <summary>
    /// A row of mutually exclusive choices (a slow-mo's speed, a webcam's shape).
    /// <see cref="Labels"/> is what each choice is called, <see cref="SelectedSegment"/> which one is set,
    /// negative for none.
    /// </summary>
    public sealed class Segments(IReadOnlyList<string> labels) : Control
    {
        /// <summary>
        /// SelectedSegment indexes this list, and SegmentCount is its length.
        /// </summary>
        public IReadOnlyList<string> Labels { get; } = labels;
        /// <summary>Which of <see cref="Labels"/> is set, negative for none.</summary>
        public int SelectedSegment { get; set; } = -1;
        /// <summary><c>Labels.Count</c>.</summary>
        public int SegmentCount => Labels.Count;
    }

    /// <summary>What every control has: whether it is hidden, and whether it can be used.</summary>
    public abstract class Control
    {
        public bool IsHidden { get; set; }
        /// <summary>
        /// Every control starts shown and usable.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
    }

    /// <summary>The panels, in the order they are drawn.</summary>
    public enum Tab
    {
        /// <summary>
        /// Keep Timeline first. The constructor casts a remembered int back to Tab and falls back
        /// to 0, which is Timeline.
        /// </summary>
        Timeline,
        Pointer,
        Frame,
        Camera,
    }
}
