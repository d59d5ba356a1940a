/*
 * Holds the editor's core state: the annotation list, selection, tool, style, applied and draft
 * crop, and the undo history behind the depth and can-undo queries. Setting Annotations always
 * raises Edited, and setting Selected always redraws and reports the selected mark, or null when
 * the index is out of range.
 */
namespace Clap.Core;

using System.Numerics;

public sealed partial class AnnotationCanvasModel // Model
{
    readonly List<Action> _deferred = [];
    ValueArray<Annotation> _annotations = [];
    int? _selected;
    public SrgbColor Color { get; private set; } = EditorPalette.Colors[0];
    public ValueArray<Annotation> Annotations
    {
        get => _annotations; private set { _annotations = value; Edited?.Invoke(); }
    }
    readonly EditHistory<EditState> _history = new(200);
    public int UndoDepth => _history.UndoStack.Count;
    public int RedoDepth => _history.RedoStack.Count;
    /// <summary>
    /// Counts as marked with annotations, typed text, an applied crop, or a draft that differs from
    /// the full image.
    /// </summary>
    public bool HasMarks => Annotations.IsEmpty is false || TextField?.Text.Length > 0 || Crop is not null || CropDraft is { } d && d != FullRect;
    /// <summary>
    /// Undo stays available during crop or text editing even with empty history, because Undo then
    /// cancels that mode.
    /// </summary>
    public bool CanUndo => _history.CanUndo || TextField != null || IsCropping;
    public bool CanRedo => _history.CanRedo;
    public bool IsFrozen { get; set; }
    public AnnotationTool Tool { get; private set; }
    public CGRect? Crop { get; private set; }
    public CGRect? CropDraft { get; private set; }
    /// <summary>True while the crop box is out, between BeginCrop and Apply/CancelCrop.</summary>
    public bool IsCropping => CropDraft != null;
    public CropAspect CropAspect { get; private set; }
    public CGRect FullRect => new(CGPoint.Zero, ImageSize);
    /// <summary>
    /// While cropping, the whole image is shown so the box can be widened again.
    /// </summary>
    public CGRect Shown => IsCropping ? FullRect : Crop ?? FullRect;
    public CGSize KeptPixelSize
    {
        get
        {
            var kept = PixelRect(Crop ?? FullRect);
            return new CGSize(kept.Width, kept.Height);
        }
    }
    public Annotation? Current { get; private set; }
    public int? Selected
    {
        get => _selected;
        private set
        {
            _selected = value;
            NeedsDisplay();
            SelectionChanged?.Invoke(value is { } i && i < Annotations.Count ? Annotations[i] : null);
        }
    }
    public Annotation? SelectedMark => Selected is { } i && i < Annotations.Count ? Annotations[i] : null;
    public TextSession? TextField { get; private set; }
}
