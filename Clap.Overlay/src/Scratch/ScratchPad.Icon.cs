using System;
using System.Numerics;
using Clap.Core;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;

namespace Clap.Overlay.Scratch;

// A ring button's symbol, drawn centred on a given point. Three kinds.
//
// * Glyph is a font glyph from the icon font, by its codepoint.
// * Letters is text.
// * Drawn is anything else — a path, painted in the icon's own axes around the centre.
public abstract record PadIcon
{
    public abstract void Draw(ID2D1DeviceContext dc, CGPoint centre, Color4 colour);

    public sealed record Glyph(char Code, float Size = 16f) : PadIcon
    {
        public override void Draw(ID2D1DeviceContext dc, CGPoint centre, Color4 colour) =>
            global::Clap.Overlay.Draw.Icon(dc, Code, Size, centre, colour);
    }

    public sealed record Letters(string Text, IDWriteTextFormat Format) : PadIcon
    {
        public override void Draw(ID2D1DeviceContext dc, CGPoint centre, Color4 colour)
        {
            using var layout = OverlayGraphics.Write.CreateTextLayout(Text, Format, 100, 100);
            var overhang = layout.OverhangMetrics;
            // Width and height take in the overhang on each side; with no overhang both are 100,
            // so the origin sits 50 left of and above the centre.
            float w = -overhang.Left + 100 + overhang.Right;
            float h = -overhang.Top + 100 + overhang.Bottom;

            using var brush = dc.CreateSolidColorBrush(colour);
            dc.DrawTextLayout(
                new Vector2((float)centre.X - w / 2f, (float)centre.Y - h / 2f),
                layout, brush,
                DrawTextOptions.EnableColorFont);
        }
    }

    public sealed record Drawn(string Name, Action<ID2D1DeviceContext, ID2D1SolidColorBrush> Paint) : PadIcon
    {
        public override void Draw(ID2D1DeviceContext dc, CGPoint centre, Color4 colour)
        {
            var previous = dc.Transform;
            // Translation goes on the left so the centre is read in the caller's current space,
            // and Paint works in axes with the origin at the centre.
            dc.Transform = Matrix3x2.CreateTranslation((float)centre.X, (float)centre.Y) * previous;
            using var brush = dc.CreateSolidColorBrush(colour);
            // The finally puts the caller's transform back even if Paint throws.
            try { Paint(dc, brush); }
            finally { dc.Transform = previous; }
        }

        /// <summary>
        /// Two Drawn icons are equal when their names match, whatever their Paint delegates are.
        /// </summary>
        public bool Equals(Drawn? other) =>
            other is not null && other.Name == Name;

        /// <summary>
        /// Ordinal hashing matches the ordinal == in Equals, so equal names always hash alike.
        /// </summary>
        public override int GetHashCode() => Name.GetHashCode(StringComparison.Ordinal);
    }
}
