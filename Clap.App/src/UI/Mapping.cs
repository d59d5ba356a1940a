using System.Numerics;
using Clap.Core;
using Windows.Foundation;

namespace Clap.App.Editor;

/// <summary>
/// Document space (y up, in points) to a drawing session's (y down, in its own units): a point
/// goes to <c>(X + x·Scale, Top − y·Scale)</c>. <c>new Mapping(1, 0, height)</c> is a plain y-flip
/// of a view that tall.
/// </summary>
/// <param name="Scale">Drawing units per document unit.</param>
/// <param name="X">Where document x = 0 lands.</param>
/// <param name="Top">Where document y = 0 lands.</param>
public readonly record struct Mapping(double Scale, double X, double Top)
{
    public Vector2 P(double x, double y) => new((float)(X + x * Scale), (float)(Top - y * Scale));

    public Vector2 P(CGPoint p) => P(p.X, p.Y);

    /// <summary>A length, such as a line width or a corner radius.</summary>
    public float L(double length) => (float)(length * Scale);

    /// <summary>A rectangle: its top edge is the document rect's MaxY.</summary>
    public Rect R(CGRect r) => new(X + r.MinX * Scale, Top - r.MaxY * Scale, r.Width * Scale, r.Height * Scale);
}
