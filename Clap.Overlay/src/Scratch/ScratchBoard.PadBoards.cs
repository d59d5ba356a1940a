using Clap.Media;
using Clap.Platform;

namespace Clap.Overlay.Scratch;

/// <summary>
/// The system clipboard, behind the small surface scratch actually uses.
/// </summary>
public sealed class SystemBoard : IPadBoard
{
    public bool WriteItems(string itemsJson, byte[]? png, BgraImage image, string? spansJson = null)
        => ScratchClipboard.WriteItems(itemsJson, png, image, spansJson);
    public bool WritePicture(byte[] png, BgraImage image) => ScratchClipboard.WritePicture(png, image);
    public bool WriteText(string text) => ClipboardService.SetText(text);
    public ScratchClipboardContents Read() => ScratchClipboard.Read();
    public bool CanPaste() => ScratchClipboard.CanPaste();
    public string? ReadSpans() => ScratchClipboard.ReadSpans();
}

/// A board that lives and dies with the test.
public sealed class MemoryBoard : IPadBoard
{
    public string? ItemsJson { get; set; }
    public string? SpansJson { get; set; }
    public byte[]? Png { get; set; }
    public string? Text { get; set; }
    public List<string> Files { get; } = [];
    public List<string> Urls { get; } = [];

    /// <summary>
    /// Every write starts with Clear, so a board holds only what the last write put on it, as a
    /// real clipboard replaces its contents.
    /// </summary>
    public void Clear() { ItemsJson = null; SpansJson = null; Png = null; Text = null; Files.Clear(); Urls.Clear(); }

    public bool WriteItems(string itemsJson, byte[]? png, BgraImage image, string? spansJson = null)
    { Clear(); ItemsJson = itemsJson; SpansJson = spansJson; Png = png; return true; }
    public bool WritePicture(byte[] png, BgraImage image) { Clear(); Png = png; return true; }
    public bool WriteText(string text) { Clear(); Text = text; return true; }
    public ScratchClipboardContents Read()
        => new(ItemsJson, Files.ToArray(), Png, Text, Urls.ToArray());
    public bool CanPaste() => ItemsJson is not null || Png is not null || Text is not null
                              || Files.Count > 0 || Urls.Count > 0;
    public string? ReadSpans() => SpansJson;
}
