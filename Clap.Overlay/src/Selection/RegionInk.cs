using Clap.Core;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Clap.Overlay.Selection;

/// Holds the brushes and the label layout for drawing a selection: the dimming,
/// the labels, the pointer, the window's guide lines.
internal sealed class RegionInk(ID2D1DeviceContext dc) : IDisposable
{
    private ID2D1SolidColorBrush? _dim, _halo, _white, _guide, _labelFill, _labelStroke, _pointerOuter;
    private string? _labelText;
    private IDWriteTextLayout? _label;
    private CGSize _labelSize;

    /// <summary>
    /// The brush is made on first use and kept in the field, so each colour is created once per
    /// device context.
    /// </summary>
    private ID2D1SolidColorBrush Brush(ref ID2D1SolidColorBrush? brush, Color4 colour)
        => brush ?? (brush = dc.CreateSolidColorBrush(colour));

    public ID2D1SolidColorBrush Dim => Brush(ref _dim, Draw.Black(0.28f));
    public ID2D1SolidColorBrush Halo => Brush(ref _halo, Draw.Black(0.6f));
    public ID2D1SolidColorBrush White => Brush(ref _white, Draw.White(1f));
    public ID2D1SolidColorBrush Guide => Brush(ref _guide, Draw.White(0.55f));
    public ID2D1SolidColorBrush LabelFill => Brush(ref _labelFill, Draw.Black(0.78f));
    public ID2D1SolidColorBrush LabelStroke => Brush(ref _labelStroke, Draw.White(0.18f));
    public ID2D1SolidColorBrush PointerOuter => Brush(ref _pointerOuter, Draw.Black(0.7f));

    /// A measured label. The supplier tracks the cursor many times a second,
    /// so the same string should not lay out twice.
    public (IDWriteTextLayout Layout, CGSize Size) LabelLayout(string text)
    {
        // A new string disposes the old layout before making its replacement; the same string
        // reuses the measured size.
        if (_label is null || text != _labelText)
        {
            _label?.Dispose();
            // The 10000 by 10000 box only bounds the layout, so a one-line label is measured at
            // its natural width.
            _label = OverlayGraphics.Write.CreateTextLayout(text, Draw.Format(12f, FontWeight.SemiBold, "Segoe UI Variable Text"), 10000, 10000);
            var m = _label.Metrics;
            // The width counts trailing spaces, so a label ending in a space keeps its room.
            _labelSize = new CGSize(m.WidthIncludingTrailingWhitespace, m.Height);
            _labelText = text;
        }
        return (_label, _labelSize);
    }

    public void Dispose()
    {
        foreach (var b in new[] { _dim, _halo, _white, _guide, _labelFill, _labelStroke, _pointerOuter })
            b?.Dispose();
        _label?.Dispose();
        // Cleared so a later property read makes fresh brushes instead of returning disposed ones.
        _dim = _halo = _white = _guide = _labelFill = _labelStroke = _pointerOuter = null;
        _label = null;
    }
}
