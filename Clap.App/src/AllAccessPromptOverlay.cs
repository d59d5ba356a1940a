/*
 * Shows a small card in a window that never takes focus, offering the actions for a licensed
 * feature the user doesn't have. Show records an "upgrade shown" event, builds the content from
 * the account, and queues work on the UI thread that closes any earlier card and presents a new
 * one. The constructor measures the text and lays out the buttons once. Present places the card
 * and slides it in, and an idle timer closes it. Mouse handlers track hover and press over the
 * button frames, and Press fades the card out before Perform records "upgrade clicked" and runs
 * the action.
 */
using Clap.Core;
using Clap.Overlay;
using Clap.Overlay.Notices;
using Clap.Overlay.Cards;
using Clap.Platform;
using Vortice.DirectWrite;
using Microsoft.UI.Dispatching;
using Action = Clap.Core.AllAccessPrompt.Action;
using Content = Clap.Core.AllAccessPrompt.Content;

namespace Clap.App;

// A feature’s full pitch in one small card, for someone who reached the feature but doesn’t have it.
public sealed class AllAccessPromptOverlay : OverlayWindow
{
    /// <summary>
    /// The one card on screen. Only the queued UI-thread work in Show sets it, and Close clears it
    /// only when the card closing is still this one.
    /// </summary>
    public static AllAccessPromptOverlay? Current { get; private set; }
    /// <summary>
    /// When set, it replaces the top-right corner of the work area as the window's top-left
    /// position, in the same units as the work area.
    /// </summary>
    public static CGPoint? PlaceAt { get; set; }
    /// <summary>
    /// Read only when a window is constructed, so a change affects later cards only.
    /// </summary>
    public static bool ExcludeFromCapture { get; set; } = true;

    /// <summary>
    /// Height is the card height when the detail fits on one line. Margin is the space around the
    /// card inside the window, which holds the shadow.
    /// </summary>
    public const double Height = 60, Icon = 32, ButtonHeight = 28, Shadow = 16, Margin = 16;

    public Content Content { get; }
    public LicenceFeature Feature { get; }
    /// <summary>
    /// Frames are relative to the card's top-left corner, not the window's, so ButtonAt and Draw
    /// shift them before use.
    /// </summary>
    public IReadOnlyList<(Action Action, CGRect Frame, string Label, bool Primary)> Buttons => _buttons;
    public CGSize PillSize => _pill;

    /// <summary>
    /// These are properties, so each read calls Format again.
    /// </summary>
    private static IDWriteTextFormat TitleFormat =>
        Overlay.Draw.Format(13f, FontWeight.SemiBold, "Segoe UI Variable Text", TextAlignment.Leading);
    private static IDWriteTextFormat DetailFormat =>
        Overlay.Draw.Format(11f, FontWeight.Normal, "Segoe UI Variable Text", TextAlignment.Leading);
    private static IDWriteTextFormat ButtonFormat =>
        Overlay.Draw.Format(12f, FontWeight.SemiBold, "Segoe UI Variable Text", TextAlignment.Center);

    private readonly List<(Action Action, CGRect Frame, string Label, bool Primary)> _buttons = [];
    private readonly CGSize _pill;
    private readonly double _textWidth;
    /// <summary>
    /// Set only when the detail wraps past one line. When it is null, the detail is drawn as a
    /// single clipped line.
    /// </summary>
    private readonly (double Width, double Height)? _wrapped;
    /// <summary>
    /// Index into _buttons, or -1 when the pointer is over no button.
    /// </summary>
    private int _hover = -1;
    /// <summary>
    /// Set on mouse down, so a release acts only when the press began over a button.
    /// </summary>
    private bool _pressed;
    private float _opacity;
    private DispatcherQueueTimer? _idle, _animation;
    private DateTime _animationStart;
    /// <summary>
    /// The window's final top-left position at the end of the slide-in.
    /// </summary>
    private CGPoint _target;
    /// <summary>
    /// OnMouseLeave checks this so a card that is fading out doesn't restart its idle countdown.
    /// </summary>
    private bool _leaving;

    /// <summary>
    /// The window starts off-screen at a placeholder size, and Present gives it its real frame.
    /// </summary>
    private AllAccessPromptOverlay(Content content, LicenceFeature feature)
        : base(new CGRect(-32000, -32000, 10, 10),
              OverlayStyle.NoActivate | (ExcludeFromCapture ? OverlayStyle.ExcludeFromCapture : 0),
              "Clap Studio")
    {
        Content = content;
        Feature = feature;
        var title = Overlay.Draw.Measure(content.Title, TitleFormat).Width;
        // The detail is laid out at most 400 wide, with the title width passed in. The second item
        // of the result is the height.
        var wrapped = NoticeLayout.DetailField(content.Detail, DetailFormat, 400, title);
        // A wrapped height of 16 or less counts as a single line.
        _wrapped = wrapped.Item2 > 16 ? wrapped : null;
        // The text column takes the wider of the title and the detail, capped at 400. A wrapped
        // detail counts as its width less 4. For example, a title of 180 and an unwrapped detail
        // of 250 give 250, while a 600-wide detail is capped at 400 and later cut short by Clip.
        _textWidth = Math.Min(400, Math.Max(title, _wrapped?.Width - 4 ?? Overlay.Draw.Measure(content.Detail, DetailFormat).Width));
        // Each button is its label width rounded up, plus ButtonHeight, which leaves 14 points of
        // padding on each side.
        var widths = content.Actions.Select(a => Math.Ceiling(Overlay.Draw.Measure(Clap.Core.AllAccessPrompt.Label(a), ButtonFormat).Width) + ButtonHeight).ToList();
        // The button row's total width includes 8-point gaps: widths of 80 and 100 give 188.
        var gap = widths.Sum() + Math.Max(0, widths.Count - 1) * 8;
        // From left to right: a 14 inset, the icon, a 12 gap, the text column, a 20 gap, the
        // button row and a 16 inset. With a text column of 250 and a row of 188, the width is 532.
        var width = 14 + Icon + 12 + _textWidth + 20 + gap + 16;
        // The card grows by however much the wrapped detail exceeds one 16-point line, so a
        // wrapped height of 30 gives 74.
        var height = Height + (_wrapped?.Height ?? 16) - 16;
        _pill = new CGSize(width, height);
        // This left edge ends the row 16 points from the right edge: 532 − 16 − 188 gives 328.
        var x = width - 16 - gap;
        // Buttons are centred vertically, and only the last action is marked primary.
        for (var i = 0; i < content.Actions.Count; i++)
        { _buttons.Add((content.Actions[i], new CGRect(x, (height - ButtonHeight) / 2, widths[i], ButtonHeight), Clap.Core.AllAccessPrompt.Label(content.Actions[i]), i == content.Actions.Count - 1)); x += widths[i] + 8; }
    }

    // The one place every caller leaves from; the showing is recorded in analytics before the prompt appears.
    public static void Show(LicenceFeature feature, string? name = null, string? moment = null)
    {
        var properties = new Dictionary<string, object?> { ["feature"] = SwiftRawValue.Of(feature) };
        if (moment != null) properties["moment"] = moment;
        var account = AccountFeature.Account;
        // trial_variant is added only when a signed-in account offers a positive number of trial
        // days.
        if (account?.TrialDaysOnOffer > 0) properties["trial_variant"] = SwiftRawValue.Of(account.TrialVariantOnOffer);
        AnalyticsFeature.Capture("upgrade shown", properties);
        // Without an account, the content is built as signed out, with no email or licence, zero
        // trial days and the NoCard variant.
        Show(Content.Make(feature, account?.IsSignedIn == true, account?.Email, account?.Licence,
            null, account?.TrialDaysOnOffer ?? 0, name, account?.TrialVariantOnOffer ?? TrialVariant.NoCard), feature);
    }

    /// <summary>
    /// All the work is queued on the UI dispatcher, so any thread can call this, while the window
    /// and Current are touched only there.
    /// </summary>
    public static void Show(Content content, LicenceFeature feature) =>
        AppController.Shared.UI.TryEnqueue(() =>
        {
            Log.Info("prompt", content.Title + " [" +
                string.Join(", ", content.Actions.Select(Clap.Core.AllAccessPrompt.Label)) + "]");
            // The earlier card is removed at once with no fade, so two cards never overlap.
            Current?.Close(animated: false);
            // Only window, COM and SharpGen exceptions are caught and logged here. Any other
            // exception escapes the queued callback.
            try { Current = new AllAccessPromptOverlay(content, feature); Current.Present(); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception
                                       or System.Runtime.InteropServices.COMException
                                       or SharpGen.Runtime.SharpGenException)
            { Log.Error("prompt", "couldn’t show the prompt", e); }
        });

    /// <summary>
    /// Unlike a replacement, dismissing fades the card out.
    /// </summary>
    public static void Dismiss() => AppController.Shared.UI.TryEnqueue(() => Current?.Close(animated: true));

    // The current prompt is replaced rather than stacked, and settles out of the way if nobody acts.
    private void Animate(bool leaving)
    {
        _leaving = leaving;
        _animationStart = DateTime.UtcNow;
        // Slide-in and fade-out share one timer, so starting either one stops the other.
        _animation?.Stop();
        _animation = AppController.Shared.UI.CreateTimer();
        // Ticks come about every 8 ms, and Step works out progress from the elapsed time, not from
        // a tick count.
        _animation.Interval = TimeSpan.FromMilliseconds(8);
        _animation.Tick += (_, _) => Step();
        _animation.Start();
    }

    private void Step()
    {
        // The fade-out takes 0.2 s and the slide-in 0.28 s.
        var duration = _leaving ? 0.2 : 0.28;
        var t = Math.Min(1, (DateTime.UtcNow - _animationStart).TotalSeconds / duration);
        // This cubic ease-out gives 0.875 at t = 0.5.
        var eased = 1 - Math.Pow(1 - t, 3);
        if (_leaving)
        {
            // The fade-out is linear and redraws without moving the window.
            _opacity = (float)(1 - t);
            Render();
            // When the fade finishes, the window is hidden and disposed from inside the tick.
            if (t >= 1) { _animation?.Stop(); Hide(); Dispose(); }
        }
        else
        {
            _opacity = (float)eased;
            // The window slides from 24 points (scaled) right of the target to the target. At
            // eased 0.875, 3 points × Scale remain.
            var x = _target.X + 24 * Scale * (1 - eased);
            SetFrame(new CGRect(Math.Round(x), Math.Round(_target.Y), Frame.Width, Frame.Height));
            if (t >= 1) _animation?.Stop();
        }
    }

    private void Close(bool animated)
    {
        // The idle timer is stopped first so it can't fire on a card that is closing.
        _idle?.Stop();
        // A card shown since this one keeps its place as Current.
        if (Current == this) Current = null;
        // The card fades only when it is visible, and Step disposes it at the end of the fade.
        // Otherwise it goes at once.
        if (animated && IsVisible) { Animate(leaving: true); return; }
        _animation?.Stop();
        Hide();
        Dispose();
    }

    private void StartIdle(double seconds)
    {
        // Any earlier countdown is replaced, and the new one fires only once.
        _idle?.Stop();
        _idle = AppController.Shared.UI.CreateTimer();
        _idle.Interval = TimeSpan.FromSeconds(seconds);
        _idle.IsRepeating = false;
        // A card that is no longer current is left alone by its own timer.
        _idle.Tick += (_, _) => { if (Current == this) Close(animated: true); };
        _idle.Start();
    }

    // The button owns its own consequence: it names its event and where it leads.
    public void Press(Action action)
    {
        // The card starts fading before the action runs, so it leaves while, for example, the
        // browser opens.
        Close(animated: true);
        Perform(action, Feature);
    }

    private static void Perform(Action action, LicenceFeature feature)
    {
        var billing = Clap.Core.AllAccessPrompt.Billing(action);
        var properties = new Dictionary<string, object?>
            { ["feature"] = SwiftRawValue.Of(feature), ["action"] = Clap.Core.AllAccessPrompt.EventName(action) };
        // Billing is recorded only when Billing returns a period.
        if (billing is { } b) properties["billing"] = StudioPrices.Name(b);
        AnalyticsFeature.Capture("upgrade clicked", properties);
        switch (action)
        {
            // Both ways to buy need a billing period from Billing; a null there throws.
            case Action.GetMonthly or Action.GetYearly: AccountFeature.GetStudio(billing!.Value); break;
            case Action.SignIn: AccountFeature.SignInInBrowser(); break;
            // The returned task isn't awaited, so the refresh runs on its own.
            case Action.CheckAgain: CheckAgain(feature); break;
            case Action.StartTrial: AccountFeature.StartTrial("prompt"); break;
            case Action.Manage: AccountFeature.ManageSubscription(); break;
        }
    }

    private static async Task CheckAgain(LicenceFeature feature)
    {
        // With no account, nothing happens.
        if (AccountFeature.Account is not { } account) return;
        var result = await account.RefreshLicenceAsync();
        // The refreshed licence is published before the gate is asked about the feature.
        Services.CurrentLicence = account.Licence;
        // A notice appears only when CheckAgainNotice returns a value.
        if (Clap.Core.AllAccessPrompt.CheckAgainNotice(feature, Services.Gate.Allows(feature), result,
            account.IsSignedIn) is (var icon, var message, var tint))
            Say.Notice(icon, message, tint);
    }

    private string Clip(string text, Vortice.DirectWrite.IDWriteTextFormat format)
    {
        // The 0.5 allowance absorbs measurement rounding for text that fits as it is.
        if (Overlay.Draw.Measure(text, format).Width <= _textWidth + 0.5) return text;
        // One character at a time is dropped from the end, trailing spaces are trimmed, and an
        // ellipsis is added until the text fits. That costs one measurement per step.
        for (var n = text.Length - 1; n > 0; n--)
        { var cut = text[..n].TrimEnd() + "…"; if (Overlay.Draw.Measure(cut, format).Width <= _textWidth) return cut; }
        // A lone ellipsis is returned when no prefix fits.
        return "…";
    }

    private int ButtonAt(CGPoint p)
    {
        for (var i = 0; i < _buttons.Count; i++)
            if (_buttons[i].Frame.OffsetBy(16, 16).Contains(p)) return i;
        return -1;
    }

    protected override void OnMouseMove(OverlayMouse m)
    {
        // Any movement over the card stops the countdown, so the card stays while the pointer is
        // on it.
        _idle?.Stop();
        var over = ButtonAt(m.Point);
        // The card is redrawn only when the hovered button changes.
        if (over == _hover) return;
        _hover = over;
        Render();
    }

    protected override void OnMouseLeave()
    {
        _hover = -1;
        Render();
        // Leaving the card starts a fresh 4-second countdown.
        if (Current == this && !_leaving) StartIdle(4);
    }

    /// <summary>
    /// Button 0 is the primary mouse button.
    /// </summary>
    protected override void OnMouseDown(OverlayMouse m) => _pressed = m.Button == 0 && ButtonAt(m.Point) >= 0;

    protected override void OnMouseUp(OverlayMouse m)
    {
        if (!_pressed || m.Button != 0) return;
        _pressed = false;
        var i = ButtonAt(m.Point);
        // A release over any button presses that button, even if it isn't the one pressed down.
        if (i >= 0) Press(_buttons[i].Action);
    }

    /// <summary>The card inside the window, in points; the margin around it is the shadow's.</summary>
    public CGRect PillFrame => new(Margin, Margin, _pill.Width, _pill.Height);

    /// <summary>
    /// Puts the card at <see cref="PlaceAt"/>, or in the top right corner of the work area under
    /// the pointer, slides it in and leaves it up for <see cref="Clap.Core.AllAccessPrompt.Seconds"/>.
    /// </summary>
    private void Present()
    {
        // The card appears on the monitor under the pointer.
        var monitor = Monitors.UnderPointer();
        var scale = monitor.Scale;
        // The window size in pixels is the card plus the margin on both sides, times the scale,
        // rounded up: (532 + 32) × 1.5 gives 846.
        var size = new CGSize(Math.Ceiling((_pill.Width + 2 * Margin) * scale), Math.Ceiling((_pill.Height + 2 * Margin) * scale));
        var work = monitor.WorkArea;
        // By default the window sits flush with the top-right corner of the work area, with the
        // shadow margin inside it.
        _target = PlaceAt ?? new CGPoint(work.X + work.Width - size.Width, work.Y);
        // Opacity starts at 0 so the first frame shows nothing.
        _opacity = 0;
        // The window starts 24 scaled points right of the target, where the slide-in begins.
        SetFrame(new CGRect(Math.Round(_target.X + 24 * scale), Math.Round(_target.Y), size.Width, size.Height));
        Show();
        Animate(leaving: false);
        // The countdown runs from the moment the card appears, including the slide-in.
        StartIdle(Clap.Core.AllAccessPrompt.Seconds);
    }

    /// <summary>
    /// The card: its shadow, a dark rounded panel, the Studio icon, the title over the detail
    /// (clipped to the text column, or wrapped when it was measured as wrapping) and the buttons,
    /// the primary one in the accent colour. Everything fades together with the card.
    /// </summary>
    protected override void Draw(Vortice.Direct2D1.ID2D1DeviceContext dc)
    {
        // A nearly transparent card is skipped entirely.
        if (_opacity <= 0.001f) return;
        var pill = PillFrame;
        // The corner radius is 14, or half the height if that is smaller.
        var corner = Math.Min(14, pill.Height / 2);
        // Drawing everything into one layer with _opacity fades the shadow, panel and text
        // together.
        var layer = dc.CreateLayer(default(Vortice.Mathematics.Size?));
        try
        {
            dc.PushLayer(new Vortice.Direct2D1.LayerParameters1
            {
                ContentBounds = new Vortice.Mathematics.Rect(0f, 0f, (float)SizeInPoints.Width, (float)SizeInPoints.Height),
                MaskAntialiasMode = Vortice.Direct2D1.AntialiasMode.PerPrimitive,
                MaskTransform = System.Numerics.Matrix3x2.Identity, Opacity = _opacity,
            }, layer);
            CardGraphics.DrawShadow(dc, pill, corner, Shadow, 0.35, new CGPoint(0, 4), Scale);
            Overlay.Draw.Fill(dc, pill, corner, new Vortice.Mathematics.Color4(0.1f, 0.1f, 0.1f, 0.96f));
            // The hairline border is inset a quarter point so it stays inside the filled edge.
            Overlay.Draw.Stroke(dc, pill.InsetBy(0.25, 0.25), corner - 0.25, Overlay.Draw.White(0.15f), 0.5f);

            var iconCentre = new CGPoint(pill.X + 14 + Icon / 2, pill.Y + pill.Height / 2);
            Overlay.Draw.Circle(dc, iconCentre, Icon / 2, Overlay.Draw.Rgba(0x3b, 0x82, 0xf6));
            Overlay.Draw.Icon(dc, '\uE734', 16, iconCentre, Overlay.Draw.White());

            var textX = pill.X + 14 + Icon + 12;
            var titleHeight = Overlay.Draw.Measure(Content.Title, TitleFormat).Height;
            var detailHeight = _wrapped?.Height ?? Overlay.Draw.Measure(Content.Detail, DetailFormat).Height;
            // The title and detail are centred together as one block.
            var top = pill.Y + (pill.Height - titleHeight - detailHeight) / 2;
            Overlay.Draw.Text(dc, Clip(Content.Title, TitleFormat), TitleFormat, new CGPoint(textX, top), Overlay.Draw.White());
            // The wrapped detail is laid out again at its stored width. If Wrapped returns
            // nothing, a clipped single line is drawn instead.
            if (_wrapped is { } wrapped && NoticeLayout.Wrapped(Content.Detail, DetailFormat, wrapped.Width) is { } layout)
                using (layout) CardGraphics.DrawLayout(dc, layout, new CGPoint(textX, top + titleHeight), Overlay.Draw.White(0.65f));
            else
                Overlay.Draw.Text(dc, Clip(Content.Detail, DetailFormat), DetailFormat, new CGPoint(textX, top + titleHeight), Overlay.Draw.White(0.65f));

            for (var i = 0; i < _buttons.Count; i++)
            {
                var (_, frame, label, primary) = _buttons[i];
                var box = frame.OffsetBy(pill.X, pill.Y);
                // Hover makes the primary fill slightly transparent and lightens the other
                // buttons.
                var fill = primary ? Overlay.Draw.Rgba(0x3b, 0x82, 0xf6, i == _hover ? 0.85f : 1f) : Overlay.Draw.White(i == _hover ? 0.2f : 0.12f);
                Overlay.Draw.Fill(dc, box, ButtonHeight / 2, fill);
                var labelHeight = Overlay.Draw.Measure(label, ButtonFormat).Height;
                // The box width is the layout width for the centred label.
                Overlay.Draw.Text(dc, label, ButtonFormat, new CGPoint(box.X, box.Y + (box.Height - labelHeight) / 2), Overlay.Draw.White(), (float)box.Width);
            }
            dc.PopLayer();
        }
        finally { layer?.Dispose(); }
    }
}
