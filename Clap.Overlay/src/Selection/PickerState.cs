using System.Collections.Generic;
using Clap.Core;

namespace Clap.Overlay.Selection;

/// <summary>
/// Resolved, pane-agnostic snapshot of a capture-area picker state.
/// </summary>
public sealed record PickerState(
    bool Live,
    CGPoint Mouse,
    nint? Hovered,
    CGRect? Frame,
    string App,
    CGRect? Viewport,
    bool ViewportMode,
    bool NoShadow,
    string Pill,
    IReadOnlyList<nint> Overlays);
