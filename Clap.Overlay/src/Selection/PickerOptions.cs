using System;
using System.Collections.Generic;
using Clap.Core;

namespace Clap.Overlay.Selection;

/// <summary>Everything that parameterizes a picker's behavior, so Clap.Core stays free of Windows-desktop types (a picker's purpose rides as the Core-native PickerPurpose).</summary>
public sealed class PickerOptions
{
    /// <summary>What the commit is for: a whole-window pick or a Rect pick.</summary>
    public PickerPurpose Purpose { get; init; } = new PickerPurpose.Window();

    /// <summary>Whether the shadow beat is offered, and how that commit resolves.</summary>
    public ShadowChoice Shadow { get; init; } = new ShadowChoice.NotOffered();

    /// <summary>How the viewport rung answers at the cursor point; default nothing.</summary>
    public IViewportFinder Viewports { get; init; } = NoViewports.Instance;

    /// <summary>
    /// Builds the picker's label from a string, two ints and the viewport, purpose and shadow
    /// hints; defaults to PickerPill.Make.
    /// </summary>
    public Func<string, int, int, ViewportHint, PickerPurpose, ShadowHint, PickerPill> Pill { get; init; } = PickerPill.Make;

    /// <summary>Whether a z-order window is the picker's own chrome; default none.</summary>
    public Func<WindowChoice, bool> IsChrome { get; init; } = _ => false;

    /// <summary>The statement for the "nothing scrolls here" terminal.</summary>
    public string NoScrollAreaMessage { get; init; } = "Nothing to scroll here";

    /// <summary>
    /// Called to list the windows the picker offers; defaults to WindowList.OnScreen, and tests or
    /// callers can supply their own list.
    /// </summary>
    public Func<IReadOnlyList<WindowChoice>> Windows { get; init; } = WindowList.OnScreen;
}
