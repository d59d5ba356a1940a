using System.Runtime.InteropServices;

namespace Clap.Core;

/// Decides what one record tick draws: the moments the shutter samples, where the source sits in
/// the output, the click ripples, the pointer and the marks, so every consumer reads one answer.
public static class RecordingFrame
{
    /// How far the source may slide before it stops counting as one still.
    public const double StillThreshold = 1.0;

    /// How many pixels of travel one extra shutter sample covers.
    public const double PixelsPerSample = 2.0;

    /// A click's ripple and where it is drawn: its centre, scale, opacity and the transform that
    /// places the ripple image.
    public readonly record struct RippleDraw(CGPoint Center, double Scale, double Opacity, CGAffineTransform Transform);

    /// The pointer's picture, where it is, and how opaque it is.
    public readonly record struct PointerDraw(int Cursor, PointerImage Image, CGAffineTransform Transform, double Scale, double Opacity);

    /// The whole picture one exposure is prepared from: where the source sits inside it and what
    /// is drawn over it.
    public sealed record MomentRecipe(
        double Time,
        CGAffineTransform SourceTransform,
        bool Lanczos,
        IReadOnlyList<RippleDraw> Ripples,
        PointerDraw? Pointer
    );

    /// Everything one record tick draws: the moments the shutter samples, the blend phase into
    /// the next frame, the frame settings, the webcam layer and the output bounds.
    ///
    /// `MomentWeight` is `1 / Moments.Count`, carried rather than recomputed.
    public sealed record FrameRecipe(
        double Time,
        double? BlendPhase,
        IReadOnlyList<MomentRecipe> Moments,
        double MomentWeight,
        FrameSettings? Frame,
        WebcamLayer? Webcam,
        CGRect Bounds
    );

    /// One redaction, decided: `Rect` the span it covers, `Reads` the span it samples (wider when
    /// the blur spreads).
    public readonly record struct MarkRedaction(CGRect Rect, CGRect Reads, bool Pixelate, double Strength);

    /// One spotlight, decided: the area it dims, the hole it leaves, its radius and how strongly
    /// it dims.
    public readonly record struct MarkDim(CGRect Area, CGRect Hole, double Radius, double Opacity);

    /// One tick's marks, decided: the redactions, the spotlights, and the pictures drawn with
    /// their opacity.
    public sealed record MomentMarks(
        IReadOnlyList<MarkRedaction> Redactions,
        IReadOnlyList<MarkDim> Dims,
        IReadOnlyList<(VideoMark Mark, double Opacity)> Pictures
    );

    /// Decides one record tick: its blend phase, the moments it samples and what each of them draws.
    public static RecordingFrame.FrameRecipe Render(RecordingRenderPlan plan, double t, bool hasNext = false, double? phase = null, bool hasWebcam = false)
    {
        // A phase is kept only when there is a next frame to blend into; an explicit phase
        // overrides the plan's own.
        double? blendPhase = hasNext ? phase ?? plan.SmoothFrame(t)?.Blend : null;
        var picture = Moments(plan, t);
        // Ripples from before the clip this tick falls in are not drawn.
        double since = plan.Sequence.Index(t) is int frame ? plan.Sequence.ContinuousStart(frame) : 0;
        var moments = picture.Select(tt => Moment(plan, tt, since)).ToList();
        var bounds = new CGRect(CGPoint.Zero, plan.OutputSize);
        var webcam = hasWebcam && plan.ShowsWebcam(t) ? plan.WebcamLayerAt(t) : null;
        // Moments always returns at least one time, so the weight never divides by zero.
        return new FrameRecipe(t, blendPhase, moments, 1.0 / picture.Count, plan.Frame, webcam, bounds);
    }

    /// The source times one record tick draws: one inside a still, or one per shutter sub-frame
    /// while the source is moving (`MotionBlur` = the shutter).
    public static List<double> Moments(RecordingRenderPlan plan, double t)
    {
        // A tick outside every placed clip has no clip to map through, so the record time itself
        // stands in as the one moment.
        if (plan.Sequence.Index(t) is not int index) return [t];
        var clip = plan.Sequence.Placed[index];
        double source = clip.SourceTime(t);
        if (plan.MotionBlur <= 0) return [source];
        const double dt = 1.0 / 120.0;
        double speed = Movement(plan, clip.SourceTime(t - dt), clip.SourceTime(t + dt));
        // Speed is measured over 2 * dt, a single 1/60 second, so multiplying by MotionBlur gives
        // the travel over the shutter's length.
        double frames = speed * plan.MotionBlur; // the movement's length across the shutter interval
        // Either test alone returns one moment, so a short shutter on a fast move still draws as a
        // still.
        if (speed < StillThreshold || frames < StillThreshold) return [source];
        // Roughly one sample per two points of travel, never fewer than two and never more than
        // MaxBlurSamples; 9 points of travel give ceil(4.5) + 1 = 6 samples.
        int samples = Math.Min(plan.MaxBlurSamples, Math.Max(2, (int)Math.Ceiling(frames / 2) + 1));
        // Samples spread evenly across the shutter, centred on t, spanning MotionBlur / 60
        // seconds; with two samples, k = 0 and k = 1 fall at t minus and plus half the span.
        return Enumerable.Range(0, samples)
            .Select(k => clip.SourceTime(t + (k / (double)(samples - 1) - 0.5) * plan.MotionBlur / 60))
            .ToList();
    }

    /// How far the source moves between two times, in output points, at the worst place: under
    /// the content's corners and at the pointer. A rotating view reaches that answer from its
    /// corners instead of its own centre, which does not move at all.
    public static double Movement(RecordingRenderPlan plan, double t0, double t1)
    {
        var a = Transform(plan, t0);
        var b = Transform(plan, t1);
        // Mapping a corner back through the first transform and forward through the second moves
        // it from the first picture to where the second draws it.
        var back = a.Inverted();
        var content = plan.Content;
        double worst = 0;
        foreach (var corner in new[]
        {
            new CGPoint(content.MinX, content.MinY), new CGPoint(content.MaxX, content.MinY),
            new CGPoint(content.MinX, content.MaxY), new CGPoint(content.MaxX, content.MaxY),
        })
        {
            // Where each says the corner is; the difference is its travel between the two times.
            var mapped = corner.Applying(back).Applying(b);
            // Only the largest corner travel counts, so a zoom about the centre still shows motion
            // at the edges.
            worst = Math.Max(worst, Hypot(mapped.X - corner.X, mapped.Y - corner.Y));
        }
        // The pointer is a point, not part of the picture, so the corner walk above never sees it.
        if (plan.Pointer is { } pointer &&
            pointer.Position(t0) is { } from && pointer.Position(t1) is { } to)
        {
            var fromImage = SourcePoint(from, plan).Applying(a);
            var toImage = SourcePoint(to, plan).Applying(b);
            worst = Math.Max(worst, Hypot(toImage.X - fromImage.X, toImage.Y - fromImage.Y));
        }
        return worst;
    }

    static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);

    /// The place a moment's source is drawn in the output picture: the camera's view scaled into
    /// the content rect, with the view's top edge measured from the source's bottom.
    public static CGAffineTransform Transform(RecordingRenderPlan plan, double t)
    {
        var view = plan.Camera.View(t);
        // Scale uses widths only, so the view is taken to share the content's aspect ratio.
        double scale = plan.Content.Width / view.Width;          // the camera, in output terms
        // The camera's view uses y-down coordinates while the output is bottom-left, so the view's
        // top edge is measured up from the source's bottom.
        double origin = plan.SourceSize.Height - view.MaxY;      // the view's top edge, from the bottom
        return CGAffineTransform.MakeTranslation(-view.MinX, -origin)
            .Concatenating(CGAffineTransform.MakeScale(scale, scale))
            .Concatenating(CGAffineTransform.MakeTranslation(plan.Content.MinX, plan.Content.MinY));
    }

    /// A point on the source picture flipped between top-left y-down and bottom-left coordinates.
    public static CGPoint SourcePoint(CGPoint p, RecordingRenderPlan plan) => new(p.X, plan.SourceSize.Height - p.Y);

    /// Everything one instant draws: the source's transform, whether it is resampled with Lanczos,
    /// the click ripples still alive at it and the pointer.
    public static MomentRecipe Moment(RecordingRenderPlan plan, double t, double since = 0)
    {
        var transform = Transform(plan, t);
        // With no rotation or shear, A is the uniform scale set in Transform, which is the zoom
        // relative to the source.
        double source = transform.A;
        // Lanczos is asked for only when the source is actually resampled; at a scale of exactly
        // one it would do nothing.
        bool lanczos = plan.HighQuality && Math.Abs(source - 1) > 1e-6;
        var ripples = new List<RippleDraw>();
        if (plan.Ripples.Count > 0)
        {
            double rippleSize = plan.RippleSize;
            // Only ones inside their own life.
            int first = 0;
            while (first < plan.Ripples.Count && !(plan.Ripples[first].T > t - 0.45)) first++;
            // The loop stops at the first ripple later than t, so future clicks are never drawn.
            for (int i = first; i < plan.Ripples.Count && plan.Ripples[i].T <= t; i++)
            {
                var click = plan.Ripples[i];
                // The 1e-9 slack keeps a click exactly at the clip's start from being dropped by
                // rounding.
                if (click.T < since - 1e-9) continue;
                // Ripple.At returning no value ends that ripple here even if it is younger than
                // 0.45 seconds.
                if (Ripple.At(t - click.T) is not (var radius, var opacity)) continue;
                var center = SourcePoint(click.Point, plan).Applying(transform);
                // The ripple picture is 256 pixels square, recentred by the -128 shifts below, so
                // its scale divides by a fixed base; source carries the camera's zoom into the
                // ripple's size.
                double scale = 2 * radius * plan.PointerPixelsPerPoint * rippleSize * source / 230.4;
                var xform = CGAffineTransform.MakeTranslation(-128, -128)
                    .Concatenating(CGAffineTransform.MakeScale(scale, scale))
                    .Concatenating(CGAffineTransform.MakeTranslation(center.X, center.Y));
                ripples.Add(new(center, scale, opacity, xform));
            }
        }
        // The pointer image, falling back to the default cursor; a missing image draws no pointer.
        PointerDraw? pointerDraw = null;
        // PointerFrom is compared with a 1e-6 slack so a pointer starting on this tick is not lost
        // to rounding.
        if (plan.Pointer is { } pointer && t >= plan.PointerFrom - 1e-6 &&
            pointer.StateAt(t) is { } state && state.Opacity > 0.001 &&
            (plan.Cursors.GetValueOrDefault(state.Cursor) ?? plan.Cursors.GetValueOrDefault(-1)) is { } pointerImage)
        {
            // Dividing by the image's own scale turns a high-density cursor image into points
            // before the style, state and zoom factors apply.
            double scale = plan.PointerPixelsPerPoint * pointer.Style.Size * state.Scale * source / pointerImage.Scale;
            var xform = PointerTransform(pointerImage, SourcePoint(state.Point, plan).Applying(transform), scale);
            pointerDraw = new(state.Cursor, pointerImage, xform, scale,
                state.Opacity < 0.999 ? state.Opacity : 1);
        }
        return new(t, transform, lanczos, ripples, pointerDraw);
    }

    /// The image the pointer's transform is assembled over: hotspot over the origin, scale, then
    /// where the cursor should be.
    public static CGAffineTransform PointerTransform(PointerImage cursor, CGPoint at, double f) => CGAffineTransform
        .MakeTranslation(-cursor.Hotspot.X, -cursor.Hotspot.Y)
        .Concatenating(CGAffineTransform.MakeScale(f, f))
        .Concatenating(CGAffineTransform.MakeTranslation(at.X, at.Y));

    /// The marks drawn at source time `s`: redactions, spotlights and pictures, each with its
    /// opacity; null when none draws.
    public static MomentMarks? Marks(RecordingRenderPlan plan, double s)
    {
        if (plan.Marks.Count == 0) return null;
        // A drawn point is a fixed pixel size, so its width tracks the backing's scale.
        double backing = Math.Max(plan.PixelsPerPoint, 0.01);
        var frame = new CGRect(CGPoint.Zero, plan.SourceSize);
        var redactions = new List<MarkRedaction>();
        var dims = new List<MarkDim>();
        var pictures = new List<(VideoMark Mark, double Opacity)>();
        foreach (var mark in plan.Marks)
        {
            double opacity = mark.Opacity(s);
            if (opacity <= 0.001) continue;
            var item = mark.Item;
            switch (item.Kind)
            {
                case var kind when kind.IsRedaction:
                    {
                        // In output pixels, aligned to whole pixels.
                        var rect = Redaction.PixelAligned(item.Box.Standardized, backing);
                        // Integral rounds outward, so the covered area only grows, never shrinks
                        // past the mark.
                        var scaled = new CGRect(rect.MinX * backing, rect.MinY * backing,
                            rect.Width * backing, rect.Height * backing).Integral;
                        // A redaction clipped to less than one pixel on either side draws nothing
                        // and is dropped.
                        if (scaled.Intersection(frame) is not { IsNull: false, Width: >= 1, Height: >= 1 } bounds)
                            continue;
                        bool pixelate = item.Kind == ScratchKind.Pixelate;
                        double strength = pixelate
                            ? Redaction.PixellateScale(rect, backing)
                            : Redaction.BlurRadius(rect, backing);
                        // Blur reads three times its radius beyond the covered span so edge pixels
                        // blend with real neighbours; the read area is clipped back to the source.
                        var reads = pixelate ? bounds
                            : bounds.InsetBy(-strength * 3, -strength * 3).Intersection(frame);
                        redactions.Add(new(bounds, reads, pixelate, strength));
                        break;
                    }
                case ScratchKind.Spotlight:
                    {
                        var box = item.Box.Standardized;
                        // An empty spotlight box would leave no hole, so it is skipped.
                        if (box.Width <= 0 || box.Height <= 0) continue;
                        dims.Add(new(plan.Picture,
                            new CGRect(box.MinX * backing, box.MinY * backing, box.Width * backing, box.Height * backing),
                            ScratchPicture.SpotlightRadius(box) * backing, opacity));
                        break;
                    }
                default:
                    pictures.Add((mark, opacity));
                    break;
            }
        }
        // Null is returned when every mark faded out or was clipped away, the same as having no
        // marks.
        return redactions.Count + dims.Count + pictures.Count > 0
            ? new MomentMarks(redactions, dims, pictures) : null;
    }

    /// The two weights one two-frame record tick blends by its phase.
    public static (double newer, double older) BlendWeights(double phase)
    {
        // Phases within 0.005 of either end snap to a single frame so a near-invisible second
        // frame is not blended.
        if (phase < 0.005) return (1, 0);
        if (phase > 0.995) return (0, 1);
        return (1 - phase, phase);
    }
}
