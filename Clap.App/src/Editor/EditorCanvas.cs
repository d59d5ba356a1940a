using System.Diagnostics;
using Clap.App.Frame;
using Clap.Core;
using Clap.Overlay.Scratch;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Clap.App.Editor;

/// The editor's drawing surface, made on entering the session. Input goes either to the platform-neutral <see cref="Clap.Core.AnnotationCanvasModel" /> or to the Board; WinUI only translates coordinates and pointer state.
public sealed partial class EditorCanvas : UserControl
{
    /// <summary>
    /// Read only for the pixel redactions and the picture itself; the canvas never disposes it.
    /// </summary>
    private readonly SourceImage _source;
    private readonly BackgroundLibrary _backgrounds;
    private readonly RedactionCache _redactions;
    /// <summary>
    /// Cached picture drawn at _alphaMaskMapping, rebuilt only when that mapping changes, and
    /// disposed in TearDown.
    /// </summary>
    private CanvasCommandList? _alphaMask;
    private Mapping _alphaMaskMapping;
    private TextBox? _textBox;
    /// <summary>
    /// True only while EndText removes the box, so the LostFocus that removal raises does not
    /// commit a second time.
    /// </summary>
    private bool _endingText;
    /// <summary>
    /// The button whose press this control captured; PointerCaptureLost resets it to None so later
    /// moves count as hover.
    /// </summary>
    private PointerButton _pressed;
    /// <summary>
    /// Which side took the left press, kept so drag and release go to the same receiver even if
    /// ModelTakes changes mid-drag.
    /// </summary>
    private Press _press;
    private long _lastClickTicks;
    private CGPoint _lastClickAt;
    private int _clickCount;

    /// <summary>
    /// Draws the picture; the crop layer above it ignores hits, so input reaches this control
    /// rather than the Win2D surfaces.
    /// </summary>
    private readonly CanvasControl _canvas = new() { ClearColor = Ink.C(AnnotationCanvasModel.Background), IsTabStop = false };
    private readonly CanvasControl _cropLayer = new() { ClearColor = Windows.UI.Color.FromArgb(0, 0, 0, 0), IsTabStop = false, IsHitTestVisible = false };
    private readonly Canvas _overlay = new();

    public AnnotationCanvasModel Model { get; }

    public ShotBoard Board { get; }

    public BoardPanel BoardLayer { get; }

    public Windows.UI.Color Accent { get; set; } = Windows.UI.Color.FromArgb(255, 10, 132, 255);

    private double RasterScale => XamlRoot?.RasterizationScale ?? 1;

    public EditorCanvas(AnnotationCanvasModel model, ShotBoard board, SourceImage source, BackgroundLibrary backgrounds)
    {
        Model = model;
        Board = board;
        _source = source;
        _backgrounds = backgrounds;
        _redactions = new(source);
        IsTabStop = true;
        UseSystemFocusVisuals = false;

        // Children draw in this order: picture, Board, crop chrome, then the text field on top.
        var grid = new Grid();
        grid.Children.Add(_canvas);
        BoardLayer = new BoardPanel(board) { OnCursor = ApplyCursor };
        grid.Children.Add(BoardLayer);
        grid.Children.Add(_cropLayer);
        grid.Children.Add(_overlay);
        Content = grid;
        AutomationProperties.SetAutomationId(this, "editor.canvas");
        AutomationProperties.SetName(this, "Canvas");

        _canvas.Draw += (_, e) => Draw(e.DrawingSession);
        _cropLayer.Draw += (_, e) => DrawCropLayer(e.DrawingSession);
        SizeChanged += (_, e) =>
        {
            // The model works in a y-up space the size of the view, so ToModel flips against
            // ActualHeight.
            Model.ViewSize = new CGSize(e.NewSize.Width, e.NewSize.Height);
            Board.Canvas.SetSize(new CGSize(e.NewSize.Width, e.NewSize.Height));
            Board.SyncViewport();
        };
        Model.Invalidated += () =>
        {
            _canvas.Invalidate();
            _cropLayer.Invalidate();
            // Keep the Board in step with the same picture.
            Board.SyncViewport();
            BoardLayer.Invalidate();
        };
        Model.GlideStarted += StartGlide;
        Model.CursorChanged += SetCursor;
        Model.TextBegan += BeginText;
        Model.TextStyleChanged += StyleText;
        Model.TextEnded += EndText;
        Model.MeasureTick += Clap.App.Feedback.Feedback.MeasureTick;

        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        PointerCaptureLost += (_, _) => _pressed = PointerButton.None;
        PointerWheelChanged += OnWheel;
        LostFocus += (_, _) => Model.LostFocus();
        Unloaded += (_, _) => StopGlide();
    }

    /// Called by the window when the session leaves the image: stops any glide, detaches the Win2D controls and frees the cached alpha mask.
    public void TearDown()
    {
        StopGlide();
        _canvas.RemoveFromVisualTree();
        _cropLayer.RemoveFromVisualTree();
        _alphaMask?.Dispose();
    }

    public void Invalidate()
    {
        _canvas.Invalidate();
        _cropLayer.Invalidate();
        BoardLayer.Invalidate();
    }

    /// <summary>
    /// Model space has its origin at the bottom left; for example, with ActualHeight 600 the point
    /// (10, 100) becomes (10, 500).
    /// </summary>
    private CGPoint ToModel(Windows.Foundation.Point p) => new(p.X, ActualHeight - p.Y);

    /// <summary>
    /// The Board uses the Xaml y-down space unchanged.
    /// </summary>
    private static CGPoint ToBoard(Windows.Foundation.Point p) => new(p.X, p.Y);

    /// The view has no zoom and a single fitted rect, so its Mapping is a y-flip.
    private Mapping ViewMapping => new(1, 0, ActualHeight);

    /// Crop, hand and freeze claim the whole panel: <see cref="ShotBoard" /> doesn't re-check an <see cref="AnnotationCanvasModel" /> state, so the test lives here.
    private bool ModelTakes => Model.IsCropping || Model.IsSpaceDown || Model.IsFrozen;

    private static CanvasModifiers Modifiers(VirtualKeyModifiers k)
    {
        var m = CanvasModifiers.None;
        if (k.HasFlag(VirtualKeyModifiers.Shift)) { m |= CanvasModifiers.Shift; }
        // Xaml calls Alt "Menu"; Control becomes the canvas's Ctrl modifier.
        if (k.HasFlag(VirtualKeyModifiers.Menu)) { m |= CanvasModifiers.Alt; }
        if (k.HasFlag(VirtualKeyModifiers.Control)) { m |= CanvasModifiers.Ctrl; }
        return m;
    }

    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        var p = ToModel(point.Position);
        // Keyboard focus lets key handling and the model's LostFocus follow the click.
        Focus(FocusState.Keyboard);
        // The middle button is checked first, so a middle press always pans through the model even
        // if other buttons are down.
        if (point.Properties.IsMiddleButtonPressed)
        {
            _pressed = PointerButton.Middle;
            CapturePointer(e.Pointer);
            Model.MiddleDown(p);
            e.Handled = true;
            return;
        }
        // The context menu is left out while crop, hand or freeze holds the panel, and a right
        // press takes no capture.
        if (point.Properties.IsRightButtonPressed && !ModelTakes)
        {
            Board.Chrome.CloseMenus();
            Board.ShowContextMenu(ToBoard(point.Position));
            e.Handled = true;
            return;
        }
        if (!point.Properties.IsLeftButtonPressed) { return; }

        // Multi-click counting: within the system's double-click time and a few pixels of the last click.
        var now = Stopwatch.GetTimestamp();
        // GetDoubleClickTime is in milliseconds; it is scaled to Stopwatch ticks. For example, 500
        // ms at a frequency of 10,000,000 gives 5,000,000 ticks.
        var slop = Stopwatch.Frequency * Windows.Win32.PInvoke.GetDoubleClickTime() / 1000;
        // The distance is measured in model units, and a click outside the time or the 4-unit
        // radius starts the count again at 1.
        _clickCount = now - _lastClickTicks <= slop && Annotation.Hypot(p.X - _lastClickAt.X, p.Y - _lastClickAt.Y) <= 4 ? _clickCount + 1 : 1;
        _lastClickTicks = now;
        _lastClickAt = p;
        _pressed = PointerButton.Left;
        // Capture keeps moves and the release coming here after the pointer leaves the control.
        CapturePointer(e.Pointer);
        PressAt(point.Position, e.KeyModifiers, _clickCount);
        e.Handled = true;
    }

    /// The input half of the pointer-down path, split out of the pointer-event glue so a test can drive it with plain values.
    internal void PressAt(Windows.Foundation.Point p, VirtualKeyModifiers keys, int clicks)
    {
        var bp = ToBoard(p);
        // Crop, hand and freeze take the model's MouseDown; everything else goes to the Board.
        if (ModelTakes)
        {
            _press = Press.Model;
            Model.MouseDown(ToModel(p), clicks, Modifiers(keys));
        }
        else
        {
            _press = Press.Board;
            BoardLayer.PressAt(bp, keys, clicks);
        }
    }

    /// <param name="pressed">the left button is down; the caller reads it from the point's properties (or a simulator).</param>
    internal void MoveTo(Windows.Foundation.Point p, VirtualKeyModifiers keys, bool pressed)
    {
        var bp = ToBoard(p);
        if (pressed)
        {
            if (_press == Press.Model) { Model.MouseDragged(ToModel(p), Modifiers(keys)); }
            else { BoardLayer.DragTo(bp, keys); }
        }
        else if (ModelTakes)
        {
            Model.PointerMoved(ToModel(p));
        }
        else
        {
            BoardLayer.HoverAt(bp, keys);
        }
    }

    internal void ReleaseAt(Windows.Foundation.Point p, VirtualKeyModifiers keys)
    {
        var bp = ToBoard(p);
        if (_press == Press.Model) { Model.MouseUp(ToModel(p)); }
        else { BoardLayer.ReleaseAt(bp, keys); }
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(this).Position;
        // Middle drags go straight to the model; Left and None share MoveTo, which picks the
        // receiver.
        switch (_pressed)
        {
            case PointerButton.Left: MoveTo(p, e.KeyModifiers, true); break;
            case PointerButton.Middle: Model.MiddleDragged(ToModel(p)); break;
            default: MoveTo(p, e.KeyModifiers, false); break;
        }
        // Restore a non-standard Board cursor after every move.
        ReapplyCursor();
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(this).Position;
        // The state is cleared before the capture is released, because releasing can raise
        // PointerCaptureLost.
        var was = _pressed;
        _pressed = PointerButton.None;
        ReleasePointerCapture(e.Pointer);
        if (was == PointerButton.Left) { ReleaseAt(p, e.KeyModifiers); }
        else if (was == PointerButton.Middle) { Model.MiddleUp(ToModel(p)); }
        ReapplyCursor();
    }

    private void OnWheel(object sender, PointerRoutedEventArgs e)
    {
        var prop = e.GetCurrentPoint(this);
        Model.Wheel(
            prop.Properties.MouseWheelDelta,
            ToModel(prop.Position),
            e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Touchpad,
            e.KeyModifiers.HasFlag(VirtualKeyModifiers.Control),
            prop.Properties.IsHorizontalMouseWheel);
        // Handled so a parent ScrollViewer does not scroll as well.
        e.Handled = true;
    }

    /// The host's tick source: Xaml's frame event, started only while a glide is running.
    private readonly System.Diagnostics.Stopwatch _glideClock = new();
    private bool _gliding;

    private void StartGlide()
    {
        // Guards against adding the Rendering handler twice, which would step the glide twice per
        // frame.
        if (_gliding) { return; }
        _gliding = true;
        _glideClock.Restart();
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += OnRendering;
    }

    private void StopGlide()
    {
        if (!_gliding) { return; }
        _gliding = false;
        Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= OnRendering;
    }

    private void OnRendering(object? sender, object e)
    {
        // The real time since the last frame, so the glide speed does not depend on the frame
        // rate; the first step measures from StartGlide.
        var dt = _glideClock.Elapsed.TotalSeconds;
        _glideClock.Restart();
        // Stops once StepGlide reports that the glide has finished, or that none is running.
        if (!Model.StepGlide(dt)) { StopGlide(); }
    }

    private nint _boardCursor;

    private void ApplyCursor(nint cursor)
    {
        // Stored even while the model takes the panel, so ReapplyCursor can restore it afterwards.
        _boardCursor = cursor;
        // The model's session cursor wins; otherwise the platform's standard IDC_* handles map to InputSystemCursor, and only a cursor handle that isn't standard is set on the thread directly.
        if (ModelTakes) { return; }
        if (BoardPanel.StandardShape(cursor) is { } shape) { ProtectedCursor = InputSystemCursor.Create(shape); }
        else { SetWin32Cursor(cursor); }
    }

    /// Restores the last Board cursor after a move. No-op while the model takes input or when the cursor is a standard shape, since those go through ProtectedCursor.
    private void ReapplyCursor()
    {
        // A zero handle means the Board has not set a cursor yet.
        if (ModelTakes || _boardCursor == 0 || BoardPanel.StandardShape(_boardCursor) is not null) { return; }
        SetWin32Cursor(_boardCursor);
    }

    /// Xaml's ProtectedCursor only takes InputCursor objects, so a Board cursor that is a raw HCURSOR sets the thread's cursor directly.
    [System.Runtime.InteropServices.LibraryImport("user32.dll", EntryPoint = "SetCursor")]
    private static partial nint SetWin32Cursor(nint cursor);

    private void SetCursor(EditorCursor c)
    {
        var shape = c switch
        {
            EditorCursor.Crosshair => InputSystemCursorShape.Cross,
            EditorCursor.OpenHand or EditorCursor.ClosedHand => InputSystemCursorShape.SizeAll,
            EditorCursor.IBeam => InputSystemCursorShape.IBeam,
            EditorCursor.ResizeTopLeft or EditorCursor.ResizeBottomRight => InputSystemCursorShape.SizeNorthwestSoutheast,
            EditorCursor.ResizeTopRight or EditorCursor.ResizeBottomLeft => InputSystemCursorShape.SizeNortheastSouthwest,
            EditorCursor.ResizeLeft or EditorCursor.ResizeRight => InputSystemCursorShape.SizeWestEast,
            EditorCursor.ResizeTop or EditorCursor.ResizeBottom => InputSystemCursorShape.SizeNorthSouth,
            _ => InputSystemCursorShape.Arrow,
        };
        ProtectedCursor = InputSystemCursor.Create(shape);
    }

    private void BeginText(TextSession session)
    {
        _textBox = new()
        {
            Text = session.Text,
            PlaceholderText = "Type…",
            // A transparent surface over the picture with a thin 1px outline.
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new(1),
            CornerRadius = new(3),
            Padding = new(2, 0, 2, 0),
            MinHeight = 0,
            MinWidth = 120,
            AcceptsReturn = false,
            IsSpellCheckEnabled = false,
        };
        AutomationProperties.SetAutomationId(_textBox, "editor.text");
        AutomationProperties.SetName(_textBox, "Text");
        // The focused and hover surfaces stay transparent too, so the style doesn't repaint over the picture on pointer moves.
        // Resources are set before the style first applies, so the visual tree builds with them.
        foreach (var key in new[] { "TextControlBackgroundFocused", "TextControlBackgroundPointerOver", "TextControlBackground" })
        {
            _textBox.Resources[key] = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        }
        _textBox.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
        StyleText();
        // Every edit is pushed into the session as it happens.
        _textBox.TextChanged += (_, _) => { if (Model.TextField is { } t && _textBox is { } tb) { t.Text = tb.Text; } };
        _textBox.KeyDown += (_, e) =>
        {
            // Enter and Escape both commit; Handled stops the key from reaching the canvas's own
            // key handling.
            if (e.Key is VirtualKey.Enter or VirtualKey.Escape)
            {
                e.Handled = true;
                SyncText();
                Model.CommitText();
            }
        };
        // A click elsewhere or a tab away commits the text; the focus loss from removing the box is skipped.
        _textBox.LostFocus += (_, _) => { if (!_endingText && Model.TextField is not null) { SyncText(); Model.CommitText(); } };
        _overlay.Children.Add(_textBox);
        PlaceText();
        // Puts the caret at the end of any existing text.
        _textBox.SelectionStart = _textBox.Text.Length;
        _textBox.Focus(FocusState.Programmatic);
    }

    /// Pushes the TextBox's text into the session.
    internal void SyncText()
    {
        if (Model.TextField is { } t && _textBox is { } tb) { t.Text = tb.Text; }
    }

    private void StyleText()
    {
        if (_textBox is not { } tb || Model.TextField is not { } t) { return; }
        // At least 1, since a zero or negative FontSize is invalid in Xaml.
        tb.FontSize = Math.Max(1, t.ScreenFontSize(Model.Scale));
        tb.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        // The text mark's own font family, so the field matches the drawn text.
        tb.FontFamily = new(MarkFonts.Format(12, MarkFonts.Kind.Text).FontFamily);
        var ink = new SolidColorBrush(Ink.C(t.Color));
        tb.Foreground = ink;
        tb.Resources["TextControlForegroundFocused"] = ink;
        tb.Resources["TextControlForegroundPointerOver"] = ink;
        // The outline is the accent colour at about 70% alpha.
        var edge = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)178, Accent.R, Accent.G, Accent.B));
        tb.BorderBrush = edge;
        tb.Resources["TextControlBorderBrushFocused"] = edge;
        tb.Resources["TextControlBorderBrushPointerOver"] = edge;
        PlaceText();
    }

    private void PlaceText()
    {
        if (_textBox is not { } tb || Model.TextField is not { } t) { return; }
        // One line tall plus 2 for the 1px top and bottom border.
        var height = Annotation.Measurer.LineHeight(t.ScreenFontSize(Model.Scale)) + 2;
        tb.Height = height;
        // Moves the box back by its 2px padding and 1px border, so the text's first glyph sits on
        // Origin.X.
        Canvas.SetLeft(tb, t.Origin.X - 2 - 1);
        // Origin is y-up; the box's bottom goes at the flipped baseline row, shifted by the 1px
        // border.
        Canvas.SetTop(tb, ActualHeight - t.Origin.Y - height + 1);
    }

    private void EndText()
    {
        if (_textBox is not { } tb) { return; }
        _endingText = true;
        // Cleared before the removal, so handlers that fire during it see no box.
        _textBox = null;
        _overlay.Children.Remove(tb);
        _endingText = false;
        // Focus left with the box, so hand it back to the canvas.
        Focus(FocusState.Programmatic);
    }

    public TextBox? TextBox => _textBox;

    private enum PointerButton { None, Left, Middle }
    private enum Press { Model, Board }
}
