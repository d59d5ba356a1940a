/*
 * Models a pointer gesture as one nested sealed record case of an abstract base, so each case
 * carries only its own fields and callers can switch on the case type.
 */
using System;
using System.Collections.Generic;
using Clap.Core;

namespace Clap.Overlay.Scratch;

/// <summary>Transient gesture state.</summary>
public abstract record CanvasGesture
{
    /// <summary>
    /// Records with no fields compare equal, so any two None values are equal.
    /// </summary>
    public sealed record None : CanvasGesture;

    public sealed record Pending(CGPoint View, CGPoint World, Guid? Hit, bool Additive,
        bool Duplicate, bool IsLasso, bool WasSelected, bool Alone) : CanvasGesture;

    public sealed record Panning(CGPoint View, CGPoint Origin) : CanvasGesture;

    public sealed record Drawing(Guid Id, List<ScratchPoint> Points) : CanvasGesture;

    public sealed record Creating(ScratchTool Tool, CGPoint Start, Guid Id, CGPoint View) : CanvasGesture;

    /// <summary>
    /// Record equality compares List and HashSet fields by reference, so two cases holding the same
    /// items are unequal unless they share the same collection instance.
    /// </summary>
    public sealed record Moving(CGPoint Start, List<ScratchItem> Originals, bool Alone) : CanvasGesture;

    public sealed record Resizing(ScratchHandle Handle, List<ScratchItem> Originals, CGRect Box) : CanvasGesture;

    public sealed record Rotating(CGPoint Center, double Start, List<ScratchItem> Originals) : CanvasGesture;

    public sealed record LineHandle(Guid Id, ScratchHandle Handle, ScratchItem Original) : CanvasGesture;

    public sealed record Marquee(CGPoint Start, HashSet<Guid> Base) : CanvasGesture;

    public sealed record Lasso(HashSet<Guid> Base) : CanvasGesture;

    public sealed record Erasing(bool Partial) : CanvasGesture;

    public sealed record Laser : CanvasGesture;

    public sealed record CopyArea : CanvasGesture;
}
