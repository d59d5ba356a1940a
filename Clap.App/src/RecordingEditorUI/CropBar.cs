/*
 * Builds the crop-mode bar: a horizontal row holding a segmented aspect control, a reset icon
 * button and Cancel and Done buttons, wrapped in a fixed-height panel exposed as View. Each
 * control's event only forwards to a settable callback, so a click does nothing until the owner
 * assigns OnAspect, OnReset, OnCancel or OnDone. Segment positions and aspects share the order of
 * CropAspects.AllCases in both directions: Chosen maps an index to an aspect, and the Aspect
 * setter maps an aspect back to its index.
 */
using Clap.App.Editor;
using Clap.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Clap.App.RecordingEditorUI;

/// <summary>The floating pill that appears over the preview in Crop mode—
/// the aspect segmented control, Reset, and Cancel/Done.</summary>
internal sealed class CropBar
{
    public Border View { get; }

    public Action<CropAspect>? OnAspect { get; set; }

    public Action? OnReset { get; set; }

    public Action? OnCancel { get; set; }

    public Action? OnDone { get; set; }

    /// <summary>The bar's fixed height.</summary>
    public const double Height = 48;

    /// <summary>
    /// Labels are built in CropAspects.AllCases order, which is what lets a segment index stand for
    /// an aspect.
    /// </summary>
    private readonly PanelKit.Segments _shapes = new(CropAspects.AllCases.Select(a => CropAspects.Label(a)).ToList(), "editor.cropShape");

    public CropBar()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        _shapes.View.Width = 300;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_shapes.View, "Crop shape");
        _shapes.Chosen += i => OnAspect?.Invoke(CropAspects.AllCases[i]);
        row.Children.Add(_shapes.View);

        var reset = PanelKit.IconButton("\uE72C", "Reset to the Whole Picture", "editor.cropReset");
        reset.Click += (_, _) => OnReset?.Invoke();
        row.Children.Add(reset);

        var cancel = PanelKit.TextButton("Cancel", "editor.cropCancel");
        cancel.Width = 72;
        cancel.Click += (_, _) => OnCancel?.Invoke();
        row.Children.Add(cancel);
        var done = PanelKit.TextButton("Done", "editor.cropDone");
        done.Width = 72;
        MacControls.AccentButton(done);
        done.Height = 28;
        done.Click += (_, _) => OnDone?.Invoke();
        row.Children.Add(done);

        View = PanelKit.Panel(row);
        View.Height = Height;
        View.Padding = new Thickness(10, 0, 10, 0);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(View, "editor.cropBar");
    }

    /// <summary>Show <paramref name="aspect"/> selected.</summary>
    public CropAspect Aspect { set => _shapes.Select(CropAspects.AllCases.ToList().IndexOf(value)); }
}
