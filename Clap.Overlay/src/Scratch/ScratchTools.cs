/*
 * Maps each scratch tool to the title, shortcut letter, model kind and starting style the overlay
 * shows or uses, and maps a drawn item back to a style key and the words it is read out as. The
 * tool members are extension properties on ScratchTool that build on each other: IsShape reads
 * Kind, DragsBox and StyleKey read IsShape, and FromRaw compares against RawValue. StyleKeyFor and
 * Spoken work from the item's kind, and tell a line from an arrow by whether either end has a
 * head, which is how the Line and Arrow defaults set the end head. A small native helper reads how
 * long Windows keeps the text caret on.
 */
namespace Clap.Overlay.Scratch;

using System;
using Clap.Core;

/// <summary>
/// Holds only read-only static arrays and lookups, so it has no state to set up or order of calls
/// to keep.
/// </summary>
public static class ScratchTools
{
    /// <summary>
    /// Every enum value, in order of their numeric values; FromRaw scans this array, so a value
    /// added to the enum becomes readable from its raw name with no other change.
    /// </summary>
    public static readonly ScratchTool[] All = Enum.GetValues<ScratchTool>();

    /// <summary>
    /// The six shapes in the order the side rail shows them; PadTools spreads this array in whole,
    /// so a change here moves the rail too.
    /// </summary>
    public static readonly ScratchTool[] Shapes =
        [ScratchTool.Rectangle, ScratchTool.Ellipse, ScratchTool.Diamond,
         ScratchTool.Triangle, ScratchTool.Star, ScratchTool.Bubble];

    /// <summary>The tools in the side rail, in order.</summary>
    public static readonly ScratchTool[] PadTools =
        [ScratchTool.Select, ScratchTool.Hand, ScratchTool.Pen, ScratchTool.Marker, ScratchTool.Eraser,
         .. Shapes, ScratchTool.Line, ScratchTool.Arrow, ScratchTool.Text, ScratchTool.Sticky, ScratchTool.Laser];

    /// <summary>
    /// Members in this block read as properties on any ScratchTool value, for example tool.Title or
    /// tool.DefaultStyle.
    /// </summary>
    extension(ScratchTool tool)
    {
        /// <summary>The raw value, which is the tool name in lower case.</summary>
        public string RawValue => tool.ToString().ToLowerInvariant();

        // The discard arm gives Laser its title, and any value not named above would show the same
        // title.
        public string Title => tool switch
        {
            ScratchTool.Select => "Select",
            ScratchTool.Hand => "Hand",
            ScratchTool.Pen => "Pen",
            ScratchTool.Marker => "Marker",
            ScratchTool.Eraser => "Eraser",
            ScratchTool.Rectangle => "Rectangle",
            ScratchTool.Ellipse => "Ellipse",
            ScratchTool.Diamond => "Diamond",
            ScratchTool.Triangle => "Triangle",
            ScratchTool.Star => "Star",
            ScratchTool.Bubble => "Speech Bubble",
            ScratchTool.Line => "Line",
            ScratchTool.Arrow => "Arrow",
            ScratchTool.Text => "Text",
            ScratchTool.Sticky => "Sticky Note",
            ScratchTool.Step => "Step Number",
            ScratchTool.Highlight => "Highlight",
            ScratchTool.Spotlight => "Spotlight",
            ScratchTool.Pixelate => "Pixelate",
            ScratchTool.Blur => "Blur",
            ScratchTool.Measure => "Measure",
            _ => "Laser Pointer",
        };

        /// <summary>The shortcut letter of a tool, null when it has none.</summary>
        public char? Key => tool switch
        {
            ScratchTool.Select => 'v',
            ScratchTool.Hand => 'h',
            ScratchTool.Pen => 'p',
            ScratchTool.Marker => 'm',
            ScratchTool.Eraser => 'e',
            ScratchTool.Rectangle => 'r',
            ScratchTool.Ellipse => 'o',
            ScratchTool.Line => 'l',
            ScratchTool.Arrow => 'a',
            ScratchTool.Text => 't',
            ScratchTool.Sticky => 'n',
            ScratchTool.Laser => 'k',
            _ => null,
        };

        /// <summary>
        /// The model kind a drawing tool makes, null for the tools that act on
        /// the page instead, like select or the laser.
        /// </summary>
        public ScratchKind? Kind => tool switch
        {
            ScratchTool.Pen => ScratchKind.Pen,
            ScratchTool.Marker => ScratchKind.Marker,
            ScratchTool.Rectangle => ScratchKind.Rectangle,
            ScratchTool.Ellipse => ScratchKind.Ellipse,
            ScratchTool.Diamond => ScratchKind.Diamond,
            ScratchTool.Triangle => ScratchKind.Triangle,
            ScratchTool.Star => ScratchKind.Star,
            ScratchTool.Bubble => ScratchKind.Bubble,
            ScratchTool.Line or ScratchTool.Arrow => ScratchKind.Line,
            ScratchTool.Text => ScratchKind.Text,
            ScratchTool.Sticky => ScratchKind.Sticky,
            ScratchTool.Step => ScratchKind.Step,
            ScratchTool.Highlight => ScratchKind.Highlight,
            ScratchTool.Spotlight => ScratchKind.Spotlight,
            ScratchTool.Pixelate => ScratchKind.Pixelate,
            ScratchTool.Blur => ScratchKind.Blur,
            ScratchTool.Measure => ScratchKind.Measure,
            _ => null,
        };

        // True only when the tool makes a model kind and that kind counts as a shape; tools with
        // no kind, such as Select or Laser, are false without reaching the kind check.
        public bool IsShape =>
            tool.Kind is { } kind && kind.IsShape;

        /// <summary>Stays picked after one use.</summary>
        public bool StaysAfterUse => tool switch
        {
            ScratchTool.Select or ScratchTool.Hand or ScratchTool.Pen or ScratchTool.Marker
                or ScratchTool.Eraser or ScratchTool.Line or ScratchTool.Arrow
                or ScratchTool.Laser or ScratchTool.Step => true,
            _ => false,
        };

        /// <summary>True for a tool that draws by dragging a box out on the page.</summary>
        public bool DragsBox => tool.IsShape
            || tool is ScratchTool.Spotlight or ScratchTool.Pixelate or ScratchTool.Blur or ScratchTool.Measure;

        /// <summary>The style remembered for a tool, every shape remembered as one.</summary>
        public string StyleKey => tool.IsShape ? "shape" : tool.RawValue;

        /// <summary>What a tool starts with before the person changes it.</summary>
        public ScratchStyle DefaultStyle
        {
            // Each read builds a new ScratchStyle, so a caller can change the result without
            // touching the default of any other tool.
            get
            {
                // Starts from ScratchStyle's own defaults; each case below changes only one or two
                // fields, and tools with no case, such as Pen or the shapes, keep the defaults
                // unchanged.
                var style = new ScratchStyle();
                // Only the tools named in a case get a starting style that differs from the
                // ScratchStyle defaults.
                switch (tool)
                {
                    // Marker, Sticky and Highlight all take the color at index 3 of the palette,
                    // and Step and Measure the one at index 1, so the palette needs at least four
                    // entries for these reads.
                    case ScratchTool.Marker:
                        style.Color = ScratchPalette.Colors[3].Item2;
                        break;
                    // Line and Arrow both make ScratchKind.Line; the end head set here is the only
                    // thing that later tells them apart in StyleKeyFor and Spoken.
                    case ScratchTool.Line:
                        style.EndHead = ScratchHead.None;
                        break;
                    // An arrow starts with a head at its end only; the start head keeps its
                    // default.
                    case ScratchTool.Arrow:
                        style.EndHead = ScratchHead.Arrow;
                        break;
                    // A sticky note changes both color and size, the only case here that sets two
                    // fields.
                    case ScratchTool.Sticky:
                        style.Color = ScratchPalette.Colors[3].Item2;
                        style.Size = ScratchSize.L;
                        break;
                    // Text starts at the large size and keeps the default color.
                    case ScratchTool.Text:
                        style.Size = ScratchSize.L;
                        break;
                    case ScratchTool.Step:
                        style.Color = ScratchPalette.Colors[1].Item2;
                        break;
                    case ScratchTool.Highlight:
                        style.Color = ScratchPalette.Colors[3].Item2;
                        break;
                    // Measure shares its starting color with Step.
                    case ScratchTool.Measure:
                        style.Color = ScratchPalette.Colors[1].Item2;
                        break;
                }
                // Returns the style with any overrides from the matching case.
                return style;
            }
        }
    }

    /// <summary>The tool a raw value names, null for anything else.</summary>
    public static ScratchTool? FromRaw(string raw)
    {
        // A linear scan with exact, case-sensitive string equality: "sticky" gives Sticky, while
        // "Sticky" or a null raw value match nothing and fall through to null.
        foreach (var tool in All)
            if (tool.RawValue == raw)
                return tool;
        // Reached for any string that is not the lower-case name of an enum value.
        return null;
    }

    /// <summary>The style key an item is drawn from, for reading a size off it.</summary>
    public static string StyleKeyFor(ScratchItem item) => item.Kind switch
    {
        ScratchKind.Pen => "pen",
        ScratchKind.Marker => "marker",
        ScratchKind.Line => item.Style.EndHead == ScratchHead.None && item.Style.StartHead == ScratchHead.None
            ? "line" : "arrow",
        ScratchKind.Text => "text",
        ScratchKind.Sticky => "sticky",
        ScratchKind.Image => "image",
        ScratchKind.Step => "step",
        ScratchKind.Highlight => "highlight",
        ScratchKind.Spotlight => "spotlight",
        ScratchKind.Pixelate => "pixelate",
        ScratchKind.Blur => "blur",
        ScratchKind.Measure => "measure",
        _ => "shape",
    };

    /// <summary>The words a drawing is read out as.</summary>
    public static string Spoken(ScratchItem item) => item.Kind switch
    {
        ScratchKind.Pen => "Drawing",
        ScratchKind.Marker => "Highlight",
        ScratchKind.Rectangle => "Rectangle",
        ScratchKind.Ellipse => "Ellipse",
        ScratchKind.Diamond => "Diamond",
        ScratchKind.Triangle => "Triangle",
        ScratchKind.Star => "Star",
        ScratchKind.Bubble => "Speech bubble",
        ScratchKind.Line => item.Style.EndHead == ScratchHead.None && item.Style.StartHead == ScratchHead.None ? "Line" : "Arrow",
        ScratchKind.Text => "Text",
        ScratchKind.Sticky => "Sticky note",
        ScratchKind.Step => "Step " + item.Text,
        ScratchKind.Highlight => "Highlight",
        ScratchKind.Spotlight => "Spotlight",
        ScratchKind.Pixelate => "Pixelated area",
        ScratchKind.Blur => "Blurred area",
        ScratchKind.Measure => "Measure, " + item.Text,
        _ => "Picture",
    };
}

/// <summary>
/// How long Windows leaves the text pointer on for.
/// </summary>
static class PadNativeBlink
{
    /// <summary>
    /// Reads the caret blink time from user32; the value is in milliseconds.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = false)]
    private static extern uint GetCaretBlinkTime();

    /// <summary>The on time in seconds, a very long time when blinking is off.</summary>
    public static double Seconds
    {
        get
        {
            // Read fresh on every get, so a change the user makes in the system settings shows up
            // on the next read.
            uint ms = GetCaretBlinkTime();
            // Zero marks a failed call and uint.MaxValue means blinking is off; both become a
            // million seconds so the caret stays shown, while for example 500 ms becomes 0.5
            // seconds.
            return ms == 0 || ms == uint.MaxValue ? 1000000 : ms / 1000.0;
        }
    }
}
