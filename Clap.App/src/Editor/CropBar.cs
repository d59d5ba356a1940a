/*
 * Builds the crop toolbar: a pill-shaped group with one segment button per crop aspect, a round
 * reset button, and Cancel and Done pills, all inside a rounded card. The bar crops nothing
 * itself. Each button only raises its matching event: AspectChosen with that segment's aspect, or
 * ResetChosen, CancelChosen or DoneChosen. The Aspect property repaints the segments so the
 * current one stands out, and the constructor starts it at Free.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Clap.Core;
using Windows.UI;

namespace Clap.App.Editor;

/// <summary>
/// The crop's bar: the aspect segments, a reset to the whole picture and the
/// Cancel/Done pair.
/// </summary>
public sealed class CropBar : UserControl
{
    public const double BarHeight = 48;
    public const double Padding_ = 7;
    readonly Color _accent;
    CropAspect _aspect;
    public event Action<CropAspect>? AspectChosen;
    public event Action? ResetChosen;
    public event Action? CancelChosen;
    public event Action? DoneChosen;
    /// <summary>
    /// Segment buttons, stored in the same order as CropAspects.AllCases; the Aspect setter pairs
    /// them by index, so the two orders must stay matched.
    /// </summary>
    readonly List<Button> _shapes = new();

    public CropBar(Color accent)
    {
        _accent = accent;
        // Height of the segment group and the pills. Segments are h - 4 = 32 tall so they fit
        // inside the group's 2-pixel padding, and a radius of half the height makes their ends
        // fully round.
        const double h = 36;
        var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        var grp = new Border
        {
            Background = new SolidColorBrush(Ink.C(AnnotationCanvasModel.Background)),
            CornerRadius = new CornerRadius(h / 2), Height = h, Padding = new Thickness(2),
        };
        var seg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        foreach (var c in CropAspects.AllCases)
        {
            var aspect = c; // each segment's own value, before the loop reaches the next
            var b = PanelLook.PlainButton("editor.crop." + CropAspects.RawValue(c), CropAspects.Label(c));
            b.Height = h - 4;
            b.CornerRadius = new CornerRadius((h - 4) / 2);
            b.Padding = new Thickness(16, 0, 16, 0);
            b.Content = new TextBlock { Text = CropAspects.Label(c), FontSize = 13, FontWeight = FontWeights.Medium };
            // A click only raises AspectChosen; the highlight moves only when Aspect is set.
            b.Click += (_, _) => AspectChosen?.Invoke(aspect);
            _shapes.Add(b);
            seg.Children.Add(b);
        }
        grp.Child = seg;
        AutomationProperties.SetName(grp, "Crop shape");
        body.Children.Add(grp);
        // Reset to the whole picture.
        var reset = PanelLook.PlainButton("editor.crop.reset", "Reset to the Whole Picture");
        reset.Width = reset.Height = h;
        reset.CornerRadius = new CornerRadius(h / 2);
        reset.Background = new SolidColorBrush(PanelLook.White(.12));
        reset.Content = new FontIcon { Glyph = "\uE7A7", FontSize = 14 };
        PanelLook.Tip(reset, "Reset to the Whole Picture", null);
        reset.Click += (_, _) => ResetChosen?.Invoke();
        body.Children.Add(reset);
        body.Children.Add(Pill("editor.crop.cancel", "Cancel", "Leave the crop as it was (Esc)", false, h, () => CancelChosen?.Invoke()));
        body.Children.Add(Pill("editor.crop.done", "Done", "Crop (Enter)", true, h, () => DoneChosen?.Invoke()));
        var card = PanelLook.Card(BarHeight / 2);
        card.Height = BarHeight;
        card.Padding = new Thickness(6, 0, 6, 0);
        card.Child = body;
        Content = card;
        AutomationProperties.SetAutomationId(this, "editor.cropBar");
        AutomationProperties.SetName(this, "Crop");
        // Runs the Aspect setter so every segment gets its first colours and status. It must come
        // after the loop has filled _shapes.
        Aspect = CropAspect.Free;
    }
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
    Button Pill(string id, string title, string tip, bool prominent, double h, Action click)
    {
        var b = PanelLook.PlainButton(id, title);
        // Side padding of h / 2 (18 for the bar's 36) keeps the title clear of the round ends.
        b.Height = h; b.CornerRadius = new CornerRadius(h / 2); b.Padding = new Thickness(h / 2, 0, h / 2, 0);
        b.Background = new SolidColorBrush(prominent ? _accent : PanelLook.White(.12));
        b.Content = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.Medium };
        ToolTipService.SetToolTip(b, tip);
        b.Click += (_, _) => click();
        return b;
    }
    /// Lights the segment of the aspect being cropped to.
    public CropAspect Aspect
    {
        get => _aspect;
        set
        {
            _aspect = value;
            for (int i = 0; i < _shapes.Count; i++)
            {
                // Segment i stands for AllCases[i], which holds only while _shapes was filled in
                // AllCases order.
                bool sel = CropAspects.AllCases[i] == value;
                // The chosen segment gets an opaque dark grey; the others are fully transparent,
                // so the group's background shows through them.
                _shapes[i].Background = new SolidColorBrush(sel ? Color.FromArgb(255, 62, 62, 62) : Color.FromArgb(0, 0, 0, 0));
                ((TextBlock)_shapes[i].Content).Foreground = new SolidColorBrush(PanelLook.White(sel ? .95 : .55));
                ((TextBlock)_shapes[i].Content).FontWeight = sel ? FontWeights.SemiBold : FontWeights.Medium;
                // Reports which segment is chosen to accessibility tools as "on" or "off", since
                // colour alone doesn't convey it.
                AutomationProperties.SetItemStatus(_shapes[i], sel ? "on" : "off");
            }
        }
    }
}
