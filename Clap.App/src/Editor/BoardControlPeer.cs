#nullable enable
using Clap.Overlay.Scratch;
using Micro = Microsoft.UI.Xaml.Automation;
using Micro_Peers = Microsoft.UI.Xaml.Automation.Peers;
using Micro_Provider = Microsoft.UI.Xaml.Automation.Provider;
using Win_Found = Windows.Foundation;

namespace Clap.App.Editor;

/// <summary>
/// The control facet of a Scratch board: one peer per tool / chrome control (eg the freeze
/// button). Its role is button, or radio button for a control whose role is radio. Its accessible
/// name is the label the user saw. Invoke / Toggle press the control exactly as a left click does.
/// </summary>
internal sealed class BoardControlPeer(
    BoardAutomationPeer parent, PadView view, string bar) :
    Micro_Peers.AutomationPeer,
    Micro_Provider.IInvokeProvider, Micro_Provider.IToggleProvider
{
    private BoardAutomationPeer Parent { get; } = parent;
    private PadView PadView { get; } = view;
    private string Bar { get; } = bar;

    // Only icon buttons carry an IsOn state, so test the type instead of casting.
    private PadIconButton? Toggleable => PadView as PadIconButton;

    protected override string GetNameCore() => PadView.Label;
    protected override string GetAutomationIdCore() => BoardAutomationPeer.Id(Bar, PadView.Label);
    protected override Micro_Peers.AutomationControlType GetAutomationControlTypeCore() =>
        PadView.Role == "radio"
            ? Micro_Peers.AutomationControlType.RadioButton
            : Micro_Peers.AutomationControlType.Button;
    protected override string GetClassNameCore() => PadView.GetType().Name;
    protected override bool IsContentElementCore() => true;
    protected override bool IsControlElementCore() => true;
    /// <summary>
    /// A frozen board disables every control, whatever each control's own Enabled says.
    /// </summary>
    protected override bool IsEnabledCore() => PadView.Enabled && !Parent.Board.IsFrozen;

    // No keyboard focus is exposed, so HasKeyboardFocus agrees with IsKeyboardFocusable.
    protected override bool IsKeyboardFocusableCore() => false;
    protected override bool HasKeyboardFocusCore() => false;

    // Hidden or transparent controls are reported as offscreen.
    protected override bool IsOffscreenCore() => PadView.Hidden || PadView.Alpha < 0.01;

    protected override Win_Found.Rect GetBoundingRectangleCore()
    {
        var panel = Parent.OwnBounds();
        var panelWidth = ((Microsoft.UI.Xaml.FrameworkElement)Parent.Panel).ActualWidth;
        var panelHeight = ((Microsoft.UI.Xaml.FrameworkElement)Parent.Panel).ActualHeight;
        // Written as !(x > 0) so NaN, zero and negative sizes all fall back to the whole panel
        // instead of dividing into infinite or NaN bounds.
        if (!(panelWidth > 0) || !(panelHeight > 0))
        {
            return panel;
        }
        // Scales map panel DIPs to the screen bounds. Eg panel 400 wide shown as 800 screen pixels
        // gives scaleX 2, so a control at MinX 10 lands at panel.X + 20.
        var scaleX = panel.Width / panelWidth;
        var scaleY = panel.Height / panelHeight;
        // Null asks for the frame in the top coordinate space, which the scale assumes matches the
        // panel's layout size.
        var frameUiPx = PadView.FrameIn(null);
        return new Win_Found.Rect(
            panel.X + frameUiPx.MinX * scaleX,
            panel.Y + frameUiPx.MinY * scaleY,
            frameUiPx.Width * scaleX,
            frameUiPx.Height * scaleY);
    }

    /// <summary>
    /// Toggle is offered only for icon buttons; others expose Invoke alone.
    /// </summary>
    protected override object? GetPatternCore(Micro_Peers.PatternInterface patternInterface) => patternInterface switch
    {
        Micro_Peers.PatternInterface.Invoke => this,
        Micro_Peers.PatternInterface.Toggle when Toggleable != null => this,
        _ => base.GetPatternCore(patternInterface),
    };

    protected override object? NavigateCore(Micro_Peers.AutomationNavigationDirection direction) => direction switch
    {
        Micro_Peers.AutomationNavigationDirection.Parent => Parent,
        _ => base.NavigateCore(direction),
    };

    // IInvokeProvider: press the control as a left mouse click would.
    public void Invoke()
    {
        // Mirrors IsEnabledCore: a disabled control or a frozen board ignores the press silently
        // rather than throwing.
        if (!PadView.Enabled || Parent.Board.IsFrozen)
        {
            return;
        }
        // The chrome and panel are redrawn after the click so the new state shows without waiting
        // for the next input.
        PadView.Click();
        ((ScratchBoard)Parent.Board).Chrome.Refresh();
        Parent.Panel.Invalidate();
    }

    // IToggleProvider: an icon button reports IsOn; toggling presses it like Invoke.
    public Micro.ToggleState ToggleState => Toggleable?.IsOn == true
        ? Micro.ToggleState.On
        : Micro.ToggleState.Off;

    /// <summary>
    /// Toggling is a plain press, so the control itself decides the new IsOn value.
    /// </summary>
    public void Toggle() => Invoke();
}
