using Clap.Core;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Clap.App.RecordingEditorUI;

sealed partial class PreviewView
{
    /// <summary>The parts, bottom to top: the picture's panel, the editors' overlay, the message,
    /// and the save's progress (the veil, the bar and its cancel).</summary>
    public PreviewView()
    {
        // Left and top alignment leaves the panel's place to the margins LayoutPicture sets. The
        // live scale keeps its default centre of 0,0, so scaling pins the picture's top-left
        // corner to that margin.
        _panel = new SwapChainPanel
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = _liveScale,
        };
        _panel.Loaded += PanelLoaded;
        _panel.Unloaded += PanelUnloaded;

        // The cast gives an alpha of 0.6 × 255 = 153, matching the veil Present draws into the
        // frame. Because the veil is not hit-testable, presses on it reach the layers beneath.
        _veil = new Microsoft.UI.Xaml.Shapes.Path
        {
            Fill = new SolidColorBrush(Windows.UI.Color.FromArgb((byte)(VeilAlpha * 255), 0, 0, 0)),
            IsHitTestVisible = false,
        };

        _overlay = new CanvasControl { ClearColor = Colors.Transparent };
        _overlay.Draw += DrawOverlay;
        _overlay.PointerPressed += OverlayPressed;
        _overlay.PointerMoved += OverlayMoved;
        _overlay.PointerReleased += OverlayReleased;
        _overlay.PointerWheelChanged += OverlayWheel;
        _overlay.DoubleTapped += OverlayDoubleTapped;
        _overlay.PointerCaptureLost += OverlayCaptureLost;
        _overlay.PointerExited += OverlayExited;
        AutomationProperties.SetAutomationId(_overlay, "recordingEditor.preview");

        _message = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(0xB2, 0xFF, 0xFF, 0xFF)),
        };

        _bar = new ProgressBar { Minimum = 0, Maximum = 1, Width = 240 };
        _status = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, Text = "Saving…" };
        _cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Center };
        _cancel.Click += CancelClicked;
        AutomationProperties.SetAutomationId(_cancel, "recordingEditor.cancelSave");
        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(_status);
        stack.Children.Add(_bar);
        stack.Children.Add(_cancel);
        // The veil goes with the progress: it shows only while a save runs.
        _progress = new Grid { Visibility = Visibility.Collapsed };
        _progress.Children.Add(_veil);
        _progress.Children.Add(stack);

        Area = new ZoomAreaEditor();
        CropArea = new CropAreaEditor();
        WebcamArea = new WebcamArea();

        // Later children draw on top, so the progress covers the message, the overlay and the
        // panel, in that order.
        Children.Add(_panel);
        Children.Add(_overlay);
        Children.Add(_message);
        Children.Add(_progress);
        SizeChanged += ViewSizeChanged;
    }
}
