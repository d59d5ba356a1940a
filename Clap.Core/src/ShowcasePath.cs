/*
 * Defines shape records, each holding a rectangle and, for the rounded variants, a radius, plus a
 * composite that pairs an outer shape with a hole shape. The Bounds switch matches each record
 * through its Deconstruct, and a composite takes its outer shape's bounds, recursing through
 * nested composites down to a plain shape.
 */
namespace Clap.Core;

/// <summary>
/// Platform-neutral hole shape.
/// </summary>
public abstract record ShowcasePath
{
    /// <summary>Bounding rect; the outer shape's bounds for <see cref="WithHole"/>, otherwise <see cref="CGRect.Null"/> for unknown shapes.</summary>
    public CGRect Bounds => this switch
    {
        Rect(var R)                   => R,
        RoundedRect(var R, _)         => R,
        Oval(var R)                   => R,
        RoundedTop(var R, _)          => R,
        RoundedBottom(var R, _)       => R,
        WithHole(var Outer, _)        => Outer.Bounds,
        _                             => CGRect.Null,
    };

    // ── Shapes ─────────────────────────────────────────────────────────

    public sealed record Rect(CGRect R) : ShowcasePath
    {
        /// <summary>
        /// Bounds matches a Rect as Rect(var R) through this method.
        /// </summary>
        public void Deconstruct(out CGRect R) => R = this.R;
    }

    /// <summary>
    /// Radius is stored as given; nothing here checks it or limits it to the size of R.
    /// </summary>
    public sealed record RoundedRect(CGRect R, double Radius) : ShowcasePath
    {
        public void Deconstruct(out CGRect R, out double Radius) =>
            (R, Radius) = (this.R, this.Radius);
    }

    public sealed record Oval(CGRect R) : ShowcasePath
    {
        public void Deconstruct(out CGRect R) => R = this.R;
    }

    public sealed record RoundedTop(CGRect R, double Radius) : ShowcasePath
    {
        public void Deconstruct(out CGRect R, out double Radius) =>
            (R, Radius) = (this.R, this.Radius);
    }

    public sealed record RoundedBottom(CGRect R, double Radius) : ShowcasePath
    {
        public void Deconstruct(out CGRect R, out double Radius) =>
            (R, Radius) = (this.R, this.Radius);
    }

    /// <summary>
    /// Bounds ignores Hole entirely, so a hole reaching past Outer does not widen the reported
    /// bounds.
    /// </summary>
    public sealed record WithHole(ShowcasePath Outer, ShowcasePath Hole) : ShowcasePath
    {
        public void Deconstruct(out ShowcasePath Outer, out ShowcasePath Hole) =>
            (Outer, Hole) = (this.Outer, this.Hole);
    }
}
