/*
 * Applies tool, colour and line-width choices, describes the selection frame, and picks the
 * pointer cursor. The style setters first update an open text field, then restyle the selected
 * mark, taking an undo snapshot before they replace it in the list. Every cursor change passes
 * through UpdateCursor, so CursorChanged always reports the same shape that Cursor holds.
 */
namespace Clap.Core;

using System.Numerics;

public sealed partial class AnnotationCanvasModel // Decoration
{
    public double LineWidth { get; private set; } = 2f;

    public void SetTool(AnnotationTool t, bool keepSelection = false)
    {
        // Any open text is committed and any crop draft is applied first, so switching tools
        // leaves no text field or crop box open.
        CommitText();
        ApplyCrop();
        // The previous tool is remembered only when entering Text from another tool, so Text to
        // Text keeps the tool that LeaveTextTool later hands back.
        if (t == AnnotationTool.Text && Tool != AnnotationTool.Text)
        {
            _toolBeforeText = Tool;
        }

        Tool = t;
        if (!keepSelection)
        {
            Selected = null;
        }

        UpdateCursor(null);
    }

    public void SetColor(SrgbColor c)
    {
        Color = c;
        if (TextField is { } field)
        {
            field.Color = c;
            TextStyleChanged?.Invoke();
        }

        // An undo step is recorded only when a mark is selected and Restyled yields a new mark;
        // otherwise only the current colour changes.
        if (Selected is not { } i || Annotations[i].Restyled(c, null) is not { } restyled)
        {
            return;
        }

        Snapshot();
        Annotations = Annotations.SetItem(i, restyled);
        NeedsDisplay();
    }

    public void SetLineWidth(double w)
    {
        LineWidth = w;
        if (TextField is { } field)
        {
            field.LineWidth = w;
            // Clearing CustomSize drops any size set by a handle drag, so the field's size comes
            // from the line width again.
            field.CustomSize = null;
            TextStyleChanged?.Invoke();
        }

        if (Selected is not { } i || Annotations[i].Restyled(null, w) is not { } restyled)
        {
            return;
        }

        Snapshot();
        Annotations = Annotations.SetItem(i, restyled);
        NeedsDisplay();
    }

    public (CGRect, List<CGPoint>)? SelectionChrome
    {
        get
        {
            if (IsCropping || Selected is not { } i || i >= Annotations.Count)
            {
                return null;
            }

            var mark = Annotations[i];
            // The frame is the mark's bounds at the current scale, converted to view points and
            // grown by 4 points on each side.
            return (ToView(mark.Bounds(Scale)).InsetBy(-4, -4), Handles(mark).Select(p => ToView(p)).ToList());
        }
    }

    public EditorCursor Cursor { get; private set; }

    void SetCursor(EditorCursor c)
    {
        Cursor = c;
        CursorChanged?.Invoke(c);
    }

    public void PointerMoved(CGPoint v)
    {
        UpdateCursor(v);
    }

    /// <summary>
    /// The cursor for the pointer at <paramref name="v"/> (null when it is not known): a hand while
    /// panning or with space held; in crop mode the crop grip's cursor; over the selection's
    /// handles an arrow, over a mark an open hand (closed while moving it); elsewhere the tool's
    /// own, an I-beam for text and a crosshair for the rest.
    /// </summary>
    void UpdateCursor(CGPoint? v)
    {
        if (_panStart != null || _spaceDown)
        {
            SetCursor(_panStart != null ? EditorCursor.ClosedHand : EditorCursor.OpenHand);
            return;
        }

        if (IsCropping)
        {
            if (CropBoxPixels is not { } box)
            {
                return;
            }

            // During a crop drag the grip taken at the press is kept, so the cursor holds while
            // the pointer leaves it; with no known position there is no grip.
            var grip = _cropDrag is { } drag ? drag.Grip : v is { } at ? CropOverlay.GripAt(at, box, PixelToView) : null;
            // The crop overlay's cursor is converted to EditorCursor by member name, so both enums
            // must share those names.
            SetCursor(Enum.Parse<EditorCursor>(CropOverlay.Cursor(grip, box, PixelToView, _cropDrag != null).ToString()));
            return;
        }

        // The closed hand wins while moving, and handles are tested before marks, so the selected
        // mark's handles show an arrow even over another mark.
        if (_drag == DragKind.Move)
        {
            SetCursor(EditorCursor.ClosedHand);
        }
        else if (v is { } p && HandleHit(p) != null)
        {
            SetCursor(EditorCursor.Arrow);
        }
        else if (v is { } q && AnnotationHit(ToImage(q)) != null)
        {
            SetCursor(EditorCursor.OpenHand);
        }
        else
        {
            SetCursor(Tool == AnnotationTool.Text ? EditorCursor.IBeam : EditorCursor.Crosshair);
        }
    }
}
