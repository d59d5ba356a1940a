/*
 * Turns a capture request into work: Perform refreshes the shared state from the recorder and
 * scrolling hooks, asks the capture rules for the steps that apply, and runs each one, while Start
 * sends a single kind to the callbacks the UI layer installs on the settable properties. Selection
 * and grab flows finish later, inside those callbacks, so the flow in progress is kept in the
 * static _state record, which is replaced rather than changed in place and is what IsBusy reads.
 * The app's own UI is hidden through a hold taken when a selection or grab begins and released
 * when the flow ends or is cancelled.
 */
using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Dispatching;
using System;
using System.Threading.Tasks;
using static Clap.Core.CaptureRules;
using static Clap.Core.OwnUI;

namespace Clap.App;

/// <summary>The product flows: a capture intent → rules → steps → subsystems.</summary>
public static class Coordinator
{
    /// <summary>
    /// An immutable record that is swapped out with `with`. Selecting and Grabbing describe the
    /// flow in progress, and Perform fills in the recorder and scrolling fields just before it
    /// computes steps.
    /// </summary>
    static State _state = new();

    /// <summary>
    /// The hold that spans an asynchronous flow. At most one is kept, because Select and Grab only
    /// hide the UI when this is null, and Release clears it so the next flow hides again.
    /// </summary>
    static Hold? _hold;

    /// <summary>The region overlay is the UI's; the coordinator only sequences it.</summary>
    public static Action<CaptureKind, RegionChosen>? BeginRegion { get; set; }
    public static Action<CaptureKind, Action<PickedWindow?>>? BeginWindowPick { get; set; }
    public static Action? CancelSelectionUI { get; set; }
    public static Action<CGRect, Action>? GrabText { get; set; }
    public static Action? ToggleDrawer { get; set; }
    public static Action? DismissDrawer { get; set; }
    public static Action<string>? ToggleScratchPad { get; set; }
    /// <summary>How the scratch pad entry was reached, taken once by the next toggle.</summary>
    public static string? ScratchPadVia { get; set; }
    /// <summary>
    /// Reads the value and clears it, so a via value set for one toggle does not carry over into a
    /// later one. When none is set, Start falls back to "shortcut".
    /// </summary>
    static string? TakeScratchPadVia()
    {
        var via = ScratchPadVia;
        ScratchPadVia = null;
        return via;
    }
    public static Action<CaptureKind>? StartScrolling { get; set; }
    public static Action? CancelScrolling { get; set; }
    public static Func<bool>? ScrollingBusy { get; set; }
    public static IRecorderControl? Recorder { get; set; }

    /// <summary>True while a recording is running or still starting.</summary>
    public static bool IsRecordingOrStarting => Recorder is { } r && (r.IsRecording || r.IsStarting);

    /// <summary>Whether a capture flow is in flight, for surfaces that must not stack flows.</summary>
    public static bool IsBusy => _state.Selecting != null || _state.Grabbing || IsRecordingOrStarting || ScrollingBusy?.Invoke() == true;

    public static bool IsStartingRecording => Recorder?.IsStarting == true;
    public static bool IsPaused => Recorder?.IsPaused == true;
    public static void TogglePause() => Recorder?.TogglePause();
    public static void DiscardRecording() => Recorder?.Discard();

    /// <summary>Hold + fresh state → steps → act.</summary>
    public static void Perform(CaptureKind kind)
    {
        // The recorder is reduced to one of three states, with recording taking precedence over
        // starting. This way the rules see the live situation rather than whatever was stored at
        // the last call.
        _state = _state with
        {
            Recorder = Recorder?.IsRecording == true ? CaptureRules.Recorder.Recording : Recorder?.IsStarting == true ? CaptureRules.Recorder.Starting : CaptureRules.Recorder.Idle,
            ScrollingBusy = ScrollingBusy?.Invoke() == true,
        };

        // This hold is local and covers only the loop below. It is released in finally even if a
        // step throws, and it is separate from _hold, which outlives this call.
        var hold = _state.Selecting is { } ? Services.OwnUI.Hide() : null;  // selecting, not grabbing

        try
        {
            foreach (var step in Steps(kind, _state))
            {
                switch (step)
                {
                    case CaptureStep.Start s:
                        if (GateNames.Feature(s.Kind) is { } f)
                        {
                            // A locked feature breaks out of the switch, which skips Start for
                            // this step while later steps still run.
                            if (!Services.Gate.Check(f)) { break; }
                        }
                        Start(s.Kind);
                        break;
                    case CaptureStep.StopRecording:
                        Recorder?.Stop();
                        break;
                    case CaptureStep.CancelRecordingStart:
                        Recorder?.CancelStart();
                        break;
                    case CaptureStep.CancelScrolling:
                        CancelScrolling?.Invoke();
                        break;
                    case CaptureStep.CancelSelection:
                        CancelSelectionUI?.Invoke();
                        break;
                }
            }
        }
        finally
        {
            hold?.Release();
        }
    }

    static void Start(CaptureKind kind)
    {
        Log.Info("capture", "start " + kind.RawValue());

        switch (kind)
        {
            case CaptureKind.RecentCaptures:
                Run(ToggleDrawer, kind);
                break;

            case CaptureKind.ScratchPad:
                if (ToggleScratchPad is { } sp) { sp(TakeScratchPadVia() ?? "shortcut"); }
                else NotYet(kind);
                break;

            case CaptureKind.Screen:
                DismissDrawer?.Invoke();
                Grab(() => CaptureService.TakeScreenAsync(Monitors.UnderPointer()));
                break;

            case CaptureKind.Region:
            case CaptureKind.Text:
            case CaptureKind.RecordRegion:
                DismissDrawer?.Invoke();
                // Without the UI's overlay hook, nothing is selected and only a warning is logged.
                if (BeginRegion is not { } beginRegion) { NotYet(kind); break; }
                // Marks the selection before the overlay opens. While it is open, IsBusy is true,
                // and a further Perform hides the UI around its steps.
                Select(kind);
                beginRegion(kind, new RegionChosen(chosen =>
                {
                    // Clears Selecting only if it still names this kind, so a late callback cannot
                    // clear a newer selection of another kind.
                    SelectionEnded(kind);
                    if (chosen is not { } rect) { Release(); return; }   // cancelled
                    switch (kind)
                    {
                        case CaptureKind.Region:
                            Grab(() => CaptureService.TakeRegionAsync(rect));
                            break;

                        case CaptureKind.Text:
                            // Grabbing stays true until the text grabber calls back, and that
                            // callback is also what releases the hold.
                            _state = _state with { Grabbing = true };
                            if (GrabText is { } grab) { grab(rect, () => { _state = _state with { Grabbing = false }; Release(); }); }
                            else { _state = _state with { Grabbing = false }; Release(); NotYet(kind); }
                            break;

                        default:
                            // Recording kinds give up the hold before passing the rect to the
                            // recorder. Unlike a still take, nothing here waits for the recording
                            // to finish.
                            Release();
                            Recorder?.StartRegion(rect);
                            break;
                    }
                }));
                break;

            case CaptureKind.Window:
            case CaptureKind.RecordWindow:
                DismissDrawer?.Invoke();
                if (BeginWindowPick is not { } beginPick) { NotYet(kind); break; }
                Select(kind);
                beginPick(kind, picked =>
                {
                    SelectionEnded(kind);
                    if (picked is null) { Release(); return; }   // cancelled
                    if (kind == CaptureKind.Window)
                    {
                        Grab(() => CaptureService.TakeWindowAsync(picked));
                    }
                    else
                    {
                        Release();
                        Recorder?.StartWindow(picked);
                    }
                });
                break;

            case CaptureKind.RecordScreen:
                DismissDrawer?.Invoke();
                if (Recorder is null) { NotYet(kind); break; }
                Recorder.StartScreen(Monitors.UnderPointer());
                break;

            case CaptureKind.ScrollingArea:
            case CaptureKind.ScrollingVideo:
                DismissDrawer?.Invoke();
                if (StartScrolling is { } scroll) { scroll(kind); }
                else NotYet(kind);
                break;

            default:
                DismissDrawer?.Invoke();
                break;
        }
    }

    static void Run(Action? action, CaptureKind kind)
    {
        if (action is null) { NotYet(kind); } else action();
    }

    static void NotYet(CaptureKind kind) => Log.Warn("capture", kind.RawValue() + ": not available yet");

    static void Select(CaptureKind kind)
    {
        _state = _state with { Selecting = kind };
        // Reuses an existing hold, so a flow that is already hidden is not hidden a second time.
        _hold ??= Services.OwnUI.Hide();
    }

    static void SelectionEnded(CaptureKind kind)
    {
        if (_state.Selecting == kind) { _state = _state with { Selecting = null }; }
    }

    /// <summary>The region selector began on another surface, so its Esc can undo it too.</summary>
    public static void SelectionBegan(CaptureKind kind) => _state = _state with { Selecting = kind };

    /// <summary>The selector ended where it began, so its Esc can no longer be taken for this flow.</summary>
    public static void ExternalSelectionEnded(CaptureKind kind) => SelectionEnded(kind);

    /// <summary>A still take, hold released around the handoff, state cleared when it completes.</summary>
    static void Grab(Func<Task> take)
    {
        // Region and window takes arrive here with the hold from Select already set, while a
        // full-screen take gets its own hold here.
        _hold ??= Services.OwnUI.Hide();
        _state = _state with { Grabbing = true };

        // The take runs on the UI dispatcher. Whether it succeeds or throws, Grabbing is cleared
        // and the hold released, and a failure is only logged.
        AppController.Shared.UI.TryEnqueue(async () =>
        {
            try { await take(); }
            catch (Exception e) { Log.Error("capture", "screenshot failed", e); }
            finally { _state = _state with { Grabbing = false }; Release(); }
        });
    }

    static void Release()
    {
        // Nulling the field lets the next Select or Grab take a fresh hold.
        _hold?.Release();
        _hold = null;
    }
}
