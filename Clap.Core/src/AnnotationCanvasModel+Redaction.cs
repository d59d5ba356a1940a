/*
 * Adds pixelate or blur marks for boxes given in image pixels, and provides test hooks that place
 * marks and move the crop box. Each box is clipped to the image, flipped vertically into points,
 * and skipped when an existing mark of the same tool already contains it. All additions form one
 * undo step.
 */
namespace Clap.Core;

using System.Numerics;

public sealed partial class AnnotationCanvasModel // Redaction
{
    public int AddRedactions(IEnumerable<CGRect> pixelBoxes, AnnotationTool tool = AnnotationTool.Pixelate)
    {
        if (IsFrozen || tool is not (AnnotationTool.Pixelate or AnnotationTool.Blur))
        {
            return 0;
        }

        CommitText();
        var covered = Annotations.Where(a => a.Tool == tool).Select(a => a.Bounds(1)).ToList();
        var added = new List<Annotation>();
        foreach (var box in pixelBoxes)
        {
            var r = box.Intersection(new CGRect(0, 0, PixelWidth, PixelHeight));
            if (r.IsNull || r.Width < 1 || r.Height < 1)
            {
                continue;
            }

            // At pixel scale 2 and height 100, pixel box (10, 20, 30, 40) becomes points (5, 20,
            // 15, 20).
            var rect = new CGRect(r.X / PixelScale, (PixelHeight - r.MaxY) / PixelScale,
                           r.Width / PixelScale, r.Height / PixelScale);
            if (covered.Any(c => c.Contains(rect)))
            {
                continue;
            }

            CGPoint[] points = [new(rect.MinX, rect.MinY), new(rect.MaxX, rect.MaxY)];
            added.Add(new(tool, Color, ValueArray.Create(points), LineWidth, "", PixelScale));
        }

        // With nothing new to add, no snapshot is taken and 0 is returned.
        if (added.Count == 0)
        {
            return 0;
        }

        Snapshot();
        Annotations = Annotations.AddRange(added);
        Selected = null;
        NeedsDisplay();
        Edited?.Invoke();
        return added.Count;
    }

    public void PlaceForTests(IEnumerable<Annotation> marks)
    {
        Snapshot();
        Annotations = Annotations.AddRange(marks);
        NeedsDisplay();
    }

    public CGRect ImageRectForTests => ToView(FullRect);

    public void MoveCropBoxForTests(CGRect pixels)
    {
        if (!IsCropping)
        {
            return;
        }

        CropDraft = PointRect(pixels.Intersection(PixelBounds));
        NeedsDisplay();
        CropChanged?.Invoke();
    }
}
