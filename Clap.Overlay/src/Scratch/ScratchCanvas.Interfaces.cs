using Clap.Media;
using Clap.Core;

namespace Clap.Overlay.Scratch;

/// <summary>Writes to and reads from the clipboard for the scratch pad.</summary>
public interface IPadBoard
{
    /// <summary>
    /// The items are written together with a PNG and a raw image of the same content. The span
    /// ranges are optional.
    /// </summary>
    bool WriteItems(string itemsJson, byte[] png, BgraImage image, string? spansJson = null);
    bool WritePicture(byte[] png, BgraImage image);
    bool WriteText(string text);
    ScratchClipboardContents Read();
    bool CanPaste();
    /// <summary>Style ranges for the clipboard's text, or null when the clipboard carries none.</summary>
    string? ReadSpans();
}

internal interface IFormatSource
{
    /// <summary>
    /// Format ids are clipboard format numbers. Get returns null when the data cannot be read.
    /// </summary>
    bool Has(uint format);
    byte[]? Get(uint format);
}

/// <summary>What the scratch pad needs from the window that hosts it.</summary>
public interface IPadHost
{
    void Invalidate();
    /// <summary>
    /// The host keeps repainting until the given time, on the same clock the pad uses.
    /// </summary>
    void AnimateUntil(double until);
    bool Dark { get; }
    double Scale { get; }
    nint Cursor { get; set; }
    CGPoint ToScreen(CGPoint p);
    nint Handle { get; }
}

/// <summary>Takes drags dropped onto the scratch pad.</summary>
public interface IScratchDropHandler
{
    bool Enter(ScratchDropData data, CGPoint screen);
    void Over(CGPoint screen);
    void Leave();
    void Drop(ScratchDropData data, CGPoint screen);
}

/// <summary>
/// The numbers are set explicitly, so they keep their meaning if stored or passed around.
/// </summary>
public enum ScratchTool
{
    Select = 0,
    Hand = 1,
    Pen = 2,
    Marker = 3,
    Eraser = 4,
    Rectangle = 5,
    Ellipse = 6,
    Diamond = 7,
    Triangle = 8,
    Star = 9,
    Bubble = 10,
    Line = 11,
    Arrow = 12,
    Text = 13,
    Sticky = 14,
    Laser = 15,
    Step = 16,
    Highlight = 17,
    Spotlight = 18,
    Pixelate = 19,
    Blur = 20,
    Measure = 21,
}
