using System.Collections.Concurrent;
using System.Numerics;
using Clap.Core;
using Clap.Platform;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Clap.Media.Editing;

/// <summary>
/// Draws one recording frame at a time, for everything that is not the live preview, through its
/// own VideoCompositor. It takes the recorded frame with its pointer patch painted back over it,
/// blends it with the next frame when the recipe asks, and adds marks, ripples, the pointer, the
/// frame and the camera bubble.
///
/// It is NOT thread-safe and does not try to be. Its device contexts -- its own one and
/// VideoCompositor's -- are immediate. Hand each thread its own renderer.
/// </summary>
public sealed class RecordingFrameRenderer : IDisposable
{
    // Mark pictures by mark and scale, shared by every renderer. An entry is reused while its mark
    // is unchanged; once the budget is passed the least recently used go.
    private static readonly Lock MarkLock = new();
    private static readonly Dictionary<(Guid Id, double Scale), (ScratchItem Item, BgraImage? Image, Matrix3x2 Placement, long Bytes, long Use)> MarkCache = new();
    private static long _markBudget = 384 * 1024 * 1024;
    /// <summary>The ceiling, in bytes, on what the mark pictures may occupy.</summary>
    public static long MarkCacheBudget
    {
        get => _markBudget;
        // Lowering the budget trims at once, under the same lock that guards the cost.
        set { lock (MarkLock) { _markBudget = value; TrimMarks(); } }
    }

    private static void TrimMarks((Guid Id, double Scale)? keep = null)
    {
        // Nothing is dropped until the budget is passed. After that, entries go until the cost
        // falls to three quarters of the budget, so trimming does not run again on every new
        // picture.
        if (_markCost <= _markBudget) return;
        // Entries are taken oldest first, by tick. ToList copies them, because removing entries
        // while enumerating the dictionary would throw.
        foreach (var (key, (_, _, _, bytes, _)) in MarkCache.OrderBy(static e => e.Value.Use).ToList())
        {
            if (_markCost <= _markBudget * 3L / 4) break;
            // The picture that was just stored is kept even when it alone is over the budget.
            if (keep.HasValue && key.Id == keep.Value.Id && key.Scale == keep.Value.Scale) continue;
            MarkCache.Remove(key);
            _markCost -= bytes;
        }
    }

    /// <summary>How many mark pictures have been made.</summary>
    public static int MarkPicturesMade { get; private set; }
    /// <summary>The pictures kept for marks, and what they cost.</summary>
    public static (int Pictures, long Bytes) MarkPicturesKept { get { lock (MarkLock) return (MarkCache.Count, _markCost); } }

    /// <summary>How mark pictures are made.</summary>
    public static Func<ScratchItem, CGRect, double, BgraImage>? MarkPictures { get; set; } // item, rect, pixels per point

    /// <summary>
    /// Makes the showcase layer for a frame's settings, output size, content area and unit; null
    /// leaves the frame's own fill.
    /// </summary>
    public static Func<FrameSettings, CGSize, CGRect, double, FrameLayer?>? ShowcaseLayers { get; set; }
    private static readonly Lock LayerLock = new();
    private static ((FrameSettings, CGSize, CGRect, double), FrameLayer?)? _lastLayer;
    public const double MarkOversample = 2;
    private const double MarkPixelsMost = 16e6; // what one picture may take
    private static long _markCost;
    private static long _markTick;

    private readonly VideoCompositor _compositor;
    private readonly ID2D1DeviceContext _dc;
    // The surface a blend or a beneath is drawn into, and its bitmap.
    private (int W, int H, ID3D11Texture2D shown, ID2D1Bitmap1 bitmap)? _prepared;
    public int Width => _compositor.Width;
    public int Height => _compositor.Height;
    public ID3D11Texture2D Output => _compositor.Output;
    /// <summary>The recipe the last Render drew -- what a test inspects instead of pixels.</summary>
    public FrameRecipe? LastRecipe { get; private set; }
    // One cleaned surface per slot: the frame and the one it blends with.
    private readonly ID3D11Texture2D?[] _cleaned = new ID3D11Texture2D[2];

    public RecordingFrameRenderer(int width, int height)
    {
        _compositor = new VideoCompositor(width, height);
        _dc = VideoCompositor.Device2D.CreateDeviceContext(DeviceContextOptions.None);
        _dc.UnitMode = UnitMode.Pixels;
    }

    /// <summary>
    /// Tell the renderer a frame is gone, so what the compositor made from it can follow.
    /// </summary>
    public void Forget(ID3D11Texture2D texture) => _compositor.ForgetSource(texture);

    /// <summary>Draw the recording at <paramref name="t"/> -- the recorded frame and its words at that instant.</summary>
    public void Render(RecordingRenderPlan plan, double t, FrameSources sources)
    {
        // The compositor's output is fixed at construction, so a plan of another size cannot be
        // drawn by this renderer.
        if ((int)plan.OutputSize.Width != Width || (int)plan.OutputSize.Height != Height)
            throw new ArgumentException("the plan's size differs from the renderer's");
        var recipe = RecordingFrame.Render(plan, t,
            hasNext: sources.Next != null || sources.Between != null, sources.Phase,
            sources.Webcam != null);
        // The frame that is shown: cleaned of its pointer patch, and blended with the next frame
        // when the recipe asks for it.
        var frame = Prepare(plan, recipe, sources);
        LastRecipe = Recipe(plan, recipe, frame, sources);
        _compositor.Render(LastRecipe);
    }

    /// <summary>
    /// The frame the recipe works on: the weighted blend when the recipe asked for one and both
    /// frames are here, with what lies beneath drawn over its area -- each frame cleaned of its
    /// pointer patch. The in-between frame is taken as it is.
    /// </summary>
    private ID3D11Texture2D Prepare(RecordingRenderPlan plan, RecordingFrame.FrameRecipe recipe, FrameSources s)
    {
        // An in-between frame rules out a blend, even when the recipe gives a phase.
        var blend = s.Between == null && s.Next != null && recipe.BlendPhase is double phase
            ? RecordingFrame.BlendWeights(phase) : ((double, double)?)null;
        // A weight of zero on the next frame means the first frame alone, so no surface needs
        // drawing for it.
        if (blend is { Item2: 0 }) blend = null;          // all on the first frame: not a blend
        // A weight of zero on the first frame means the next frame is shown by itself, cleaned
        // into slot 1, and no blend is drawn.
        var onlyNext = blend is { Item1: 0 };             // all on the next frame: that frame alone
        if (onlyNext) blend = null;
        var frame = s.Between ?? (onlyNext ? Clean(s.Next!, s.NextPointerPatch, 1) : Clean(s.Source, s.PointerPatch, 0));
        var other = blend.HasValue ? Clean(s.Next!, s.NextPointerPatch, 1) : null;
        var beneath = s.Beneath != null && plan.Beneath.HasValue ? s.Beneath : null;
        // With no blend and nothing beneath, the cleaned frame, or the source itself, goes
        // straight to the compositor.
        if (!blend.HasValue && beneath == null) return frame;   // most recordings have neither: no surfaces at all
        int width, height;
        {
            var description = frame.Description;
            width = (int)description.Width;
            height = (int)description.Height;
        }
        // The surface is remade only when the frame size changes. Its contents are overwritten on
        // every call.
        if (_prepared is not { } p || p.W != width || p.H != height)
        {
            // The old surface is forgotten in the compositor before it is disposed, in the same
            // way as the cleaned surfaces.
            if (_prepared is { } old) { _compositor.ForgetSource(old.shown); old.bitmap.Dispose(); old.shown.Dispose(); }
            var device = GraphicsDevice.Shared.Device;
            var shown = device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            });
            using var surface = shown.QueryInterface<IDXGISurface>();
            _prepared = (width, height, shown, _dc.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), 96, 96, BitmapOptions.Target)));
        }
        // The lock is held across the whole draw, since the shared immediate context is used by
        // Direct2D underneath.
        using var _ = GraphicsDevice.Shared.ContextLock.EnterScope();
        _dc.Target = _prepared.Value.bitmap;
        _dc.BeginDraw();
        // The surface is cleared to transparent, so nothing from the last frame shows through the
        // blend.
        _dc.Clear(new Color4(0, 0, 0, 0));
        using (var mine = Bitmap(frame))
            _dc.DrawBitmap(mine, null, 1f, InterpolationMode.NearestNeighbor, null, null);
        if (blend is { } weights)                             // the other frame, over it, weighted
        {
            using var theirs = Bitmap(other!);
            // Only the second frame carries its weight. The first is drawn opaque beneath it.
            _dc.DrawBitmap(theirs, null, (float)weights.Item2, InterpolationMode.NearestNeighbor, null, null);
        }
        // What lies beneath, clipped to its area.
        if (beneath != null)
        {
            // The plan's area has y pointing up, so its top edge becomes SourceSize.Height minus
            // MaxY. For example, on a 1080-high source an area with MinY 100 and height 200 starts
            // at y 780.
            var area = plan.Beneath!.Value; // flipped into the drawn frame's own axis (y down)
            var areaInDrawn = new Vortice.Mathematics.Rect(
                (float)area.MinX, (float)(plan.SourceSize.Height - area.MaxY),
                (float)area.Width, (float)area.Height);
            _dc.PushAxisAlignedClip(areaInDrawn, AntialiasMode.Aliased);
            using (var surface = Bitmap(beneath))
                _dc.DrawBitmap(surface,
                    new Vortice.Mathematics.Rect(areaInDrawn.Left, areaInDrawn.Top, surface.PixelSize.Width, surface.PixelSize.Height),
                    1f, InterpolationMode.NearestNeighbor, null, null);
            _dc.PopAxisAlignedClip();
        }
        var hr = _dc.EndDraw();
        hr.CheckError();
        // The target is released so that the bitmap is not left bound to this context between
        // frames.
        _dc.Target = null;
        return _prepared.Value.shown;
    }

    /// <summary>The area a pointer patch covers, read back from its label (null when the patch bears none).</summary>
    public static CGRect? PatchArea(ID3D11Texture2D patch)
    {
        int width, height;
        {
            var description = patch.Description;
            width = (int)description.Width;
            height = (int)description.Height;
        }
        // Only a surface of exactly 256 by 272 is read as a patch. Any other size has no label and
        // gives null.
        if (width != 256 || height != 272) return null;
        // Only the top 16 rows are read back, because that is where the label is. This is a
        // GPU-to-CPU read on every call.
        var image = GraphicsDevice.Shared.ReadBack(patch, new Box(0, 0, 0, 256, 16, 1));
        return PointerPatch.ReadLabel(image.Pixels, image.Stride);
    }

    /// <summary>
    /// The recording's frame with its pointer patch painted back over it -- or the frame itself
    /// when there is no patch. The clean surface belongs to the slot -- the same one the result
    /// is returned from until the next call.
    /// </summary>
    public ID3D11Texture2D Clean(ID3D11Texture2D frame, ID3D11Texture2D? patch, int slot)
    {
        // A frame with no patch, or a patch whose label cannot be read, is returned as it is, so
        // the caller never gets a slot surface in that case.
        CGRect area; if (patch == null || PatchArea(patch) is not CGRect a) return frame; area = a;
        int width, height; Texture2DDescription description = frame.Description; width = (int)description.Width; height = (int)description.Height;
        // The patch area is cut to the frame's own edges. For example, a 100-wide area at x 1880
        // on a 1920-wide frame copies only 40 columns.
        var x = (int)area.MinX; var y = (int)area.MinY; var w = Math.Min((int)area.Width, width - x); var h = Math.Min((int)area.Height, height - y);
        // An area that lies wholly outside the frame copies nothing, so the frame is returned
        // unchanged.
        if (w <= 0 || h <= 0) return frame;
        var gd = GraphicsDevice.Shared;
        // One surface per slot, so a frame and the one it blends with never share one.
        var cs = slot;
        var cleaned = _cleaned[cs];
        if (cleaned == null || cleaned.Description.Width != description.Width || cleaned.Description.Height != description.Height)
        {
            // The compositor is told first, so that nothing it made from the old surface outlives
            // the surface.
            if (cleaned != null) { _compositor.ForgetSource(cleaned); cleaned.Dispose(); }
            cleaned = gd.Device.CreateTexture2D(new Texture2DDescription
            {
                Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
            });
            _cleaned[cs] = cleaned;
        }
        using (gd.ContextLock.EnterScope())
        {
            // The whole frame is copied before the patch goes over it. Without that copy, the
            // surface would still hold the previous frame outside the patch area.
            TextureCopy.Whole(gd.Context, cleaned, frame, 0, width, height);
            // Rows 0 to 15 of the patch hold its label, so the picture is read from row 16 down, h
            // rows in all.
            gd.Context.CopySubresourceRegion(cleaned, 0, (uint)x, (uint)y, 0, patch,
                0, new Box(0, 16, 0, w, 16 + h, 1));
        }
        return cleaned;
    }

    /// <summary>A BGRA8-premultiplied bitmap over a texture, drawable by the renderer's device context.</summary>
    private ID2D1Bitmap1 Bitmap(ID3D11Texture2D texture)
    {
        using var surface = texture.QueryInterface<IDXGISurface>();
        return _dc.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
            new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), 96, 96,
            BitmapOptions.None));
    }

    /// <summary>
    /// The same motion as a matrix in the compositor's own axis (y down, origin at the top left):
    /// the source is flipped within <paramref name="fromHeight"/>, moved, and flipped back within
    /// <paramref name="toHeight"/>.
    /// </summary>
    public static Matrix3x2 Flipped(CGAffineTransform t, double fromHeight, double toHeight)
    {
        var inner = new CGAffineTransform(1, 0, 0, -1, 0, fromHeight).Concatenating(t);
        var m = inner.Concatenating(new CGAffineTransform(1, 0, 0, -1, 0, toHeight));
        return new Matrix3x2((float)m.A, (float)m.B, (float)m.C, (float)m.D, (float)m.Tx, (float)m.Ty);
    }

    public static CGRect Flipped(CGRect r, double height) => new(r.MinX, height - r.MaxY, r.Width, r.Height);

    private FrameRecipe Recipe(RecordingRenderPlan plan, RecordingFrame.FrameRecipe recipe, ID3D11Texture2D source, FrameSources s)
    {
        var output = plan.OutputSize;
        var height = output.Height;
        var masterHeight = source.Description.Height;
        var linear = plan.UprightTransform; // the track's own axis (y up)
        var moments = new List<SourceMoment>(recipe.Moments.Count);
        // The track's axis has y up, so it is flipped within the prepared frame's height and
        // flipped back within the source size.
        var uprightSpace = Flipped(linear, masterHeight, plan.SourceSize.Height); // the track's axis -> source pixels
        foreach (var moment in recipe.Moments)
        {
            var sprites = new List<Sprite>();
            // The moment's own marks, part of the moment, so a cross-fade carries each frame's own.
            var marks = RecordingFrame.Marks(plan, moment.Time);
            var markSpace = Flipped(moment.SourceTransform, plan.SourceSize.Height, height); // the moment's, into the output's axis
            foreach (var (item, draw) in marks?.Pictures ?? Array.Empty<(VideoMark, double)>())
                if (MarkPicture(item.Item, plan.PixelsPerPoint) is var (image, master))
                    sprites.Add(new Sprite(image, master * markSpace, draw, true));
            foreach (var ripple in moment.Ripples)
                sprites.Add(new Sprite(EditorSprites.RippleRing, Flipped(ripple.Transform, 256, height), ripple.Opacity, false));
            if (moment.Pointer is { } pointer)
            {
                var image = EditorSprites.Image(pointer.Image);
                sprites.Add(new Sprite(image, Flipped(pointer.Transform, image.Height, height), pointer.Opacity, false));
            }
            // The moment's own picture, with the track's upright transform before its own motion.
            var uprightMatrix = linear.Concatenating(moment.SourceTransform);
            moments.Add(new SourceMoment(source,
                Flipped(uprightMatrix, masterHeight, height), recipe.MomentWeight, sprites)
            {
                // Where the track's points land in the source, and where the moment's marks land
                // in the frame.
                Upright = uprightSpace,
                MarkSpace = markSpace,
                Redactions = marks?.Redactions ?? Array.Empty<RecordingFrame.MarkRedaction>(),
                Dims = marks?.Dims ?? Array.Empty<RecordingFrame.MarkDim>(),
            });
        }
        // The content area and its frame: a showcase hands its layer over, otherwise the frame's
        // fill, corner radius and shadow.
        BackgroundFill? background = null;
        ShadowSpec? contentShadow = null;
        FrameLayer? layer = null;
        double radius = 0;
        var content = Flipped(plan.Content, height);
        if (plan.Frame is { } showcaseFrame && showcaseFrame.Showcase != FrameSettings.ShowcaseKind.None)
        {
            layer = ShowcaseLayer(showcaseFrame, plan.OutputSize, plan.Content, plan.Unit);
            if (layer == null) background = FrameBackgrounds.Fill(showcaseFrame); // no layer: the frame's own fill
        }
        else if (plan.Frame is { } settings)
        {
            background = FrameBackgrounds.Fill(settings);
            var unit2 = plan.Unit;
            // The radius is capped at half the shorter side of the content, so the corners never
            // overlap.
            radius = Math.Min(settings.Radius * unit2, Math.Min(content.Width, content.Height) / 2);
            if (settings.ShadowOpacity > 0)
                contentShadow = new(settings.ShadowOpacity, settings.ShadowBlur * unit2, settings.ShadowSpread * unit2,
                    new CGPoint(settings.ShadowOffset.Width * unit2, -settings.ShadowOffset.Height * unit2));
        }
        // The camera bubble, when the recipe has one and its texture is here.
        CameraBubble? bubble = null;
        if (recipe.Webcam is { } wc && s.Webcam is { } webcamTexture)
        {
            var rect = Flipped(wc.Rect, height);
            var descriptor = webcamTexture.Description;
            var drawnSize = new CGSize(descriptor.Width, descriptor.Height);
            // Line width and blur are given in the bubble's drawn size and are scaled to its size
            // on output.
            var radiusScale = wc.Rect.Width / wc.DrawnSize.Width;
            var stretchy = wc.Rect.Height / wc.DrawnSize.Height;
            var (offset, blur) = wc.ShadowParameters;
            bubble = new CameraBubble(webcamTexture, rect, wc.Shape == WebcamShape.Circle, 0, wc.Mirrored,
                wc.Border ? wc.RingLineWidth * radiusScale : 0, new Color4(1, 1, 1, 0.9f),
                wc.Shadow ? new ShadowSpec(0.38, blur * radiusScale, 0, new CGPoint(0, offset * stretchy)) : null, 1)
            {
                Shape = wc.Shape,
                CameraTransform = Flipped(wc.CameraTransform(drawnSize), drawnSize.Height, height),
                ShadowOutsideOnly = true,
                // The person mask only for a pop-out, and the region it covers in the output's axis.
                PersonMask = wc.PopOut != null ? s.PersonMask : null,
                PersonRegion = wc.PersonRegion is { } mr ? Flipped(mr, height) : null,
            };
        }
        return new FrameRecipe
        {
            Width = Width, Height = Height, Background = background,
            Content = content, ContentRadius = radius, ContentShadow = contentShadow,
            Moments = moments, HighQuality = plan.HighQuality, Bubble = bubble, Layer = layer,
        };
    }

    /// <summary>
    /// The showcase's layer for these settings, or null to use the frame's own fill. The last
    /// answer is kept while the settings, output, content and unit are unchanged.
    /// </summary>
    private static FrameLayer? ShowcaseLayer(FrameSettings s, CGSize output, CGRect content, double unit)
    {
        if (ShowcaseLayers == null) return null;
        var key = (s, output, content, unit);
        // Only the last key is kept. Settings that alternate call the maker again each time.
        lock (LayerLock) if (_lastLayer is var (k, layer) && k == key) return layer;
        FrameLayer? made = null;
        try { made = ShowcaseLayers(s, output, content, unit); }
        catch (Exception e) when (e is not OutOfMemoryException) { Log.Warn("editor", "showcase: " + e.Message); }
        lock (LayerLock) _lastLayer = (key, made);
        return made;
    }

    /// <summary>
    /// A picture of a mark, made at no less than <paramref name="pixelsPerPoint"/> times its points,
    /// and where it is placed -- or null when none can be made. Pictures are kept in the cache.
    /// </summary>
    private static (BgraImage Image, Matrix3x2 Placement)? MarkPicture(ScratchItem item, double pixelsPerPoint)
    {
        if (MarkPictures == null) return null;
        // The pixels per point value is clamped to 0.01 or more, so a zero or negative value
        // cannot give an empty picture or a division by zero. The clamped value is the cache key.
        var pixelsPerPoint2 = Math.Max(pixelsPerPoint, 0.01);
        lock (MarkLock)
            if (MarkCache.TryGetValue((item.Id, pixelsPerPoint2), out var cached) && cached.Item1.Equals(item))
            {
                // The tick is refreshed, so a picture that was used stays clear of trimming. A
                // null image is cached too, so a mark that failed is not retried while it is
                // unchanged.
                MarkCache[(item.Id, pixelsPerPoint2)] = (cached.Item1, cached.Image, cached.Placement, cached.Bytes, ++_markTick);
                return cached.Image == null ? null : (cached.Image, cached.Placement);
            }
        var bounds = item.Bounds.InsetBy(-4, -4).Integral;
        // Pictures are oversampled up to twice the asked scale, but capped near MarkPixelsMost
        // pixels, and never below the asked scale. For example, with 2 pixels per point and 1000
        // by 1000 bounds, the square root of 16 comes to 4, so the scale is 4.
        var scale = Math.Max(pixelsPerPoint2, Math.Min(pixelsPerPoint2 * MarkOversample, Math.Sqrt(MarkPixelsMost / Math.Max(bounds.Width * bounds.Height, 1))));
        BgraImage? image = null;
        try { image = MarkPictures(item, bounds, scale); }
        catch (Exception e) when (e is not OutOfMemoryException) { Log.Warn("editor", "mark picture: " + e.Message); } // a drawing that cannot be made this frame is nothing on it, not a dead recording
        // The picture's own scale may differ from the one asked for, so the placement scales it
        // back to the asked pixels per point.
        var returned = image == null ? 1 : image.Width / Math.Max(bounds.Width * pixelsPerPoint2, 1); // returned pixels per asked pixel
        var placement = Matrix3x2.CreateScale((float)(1 / returned)) * Matrix3x2.CreateTranslation((float)(bounds.MinX * pixelsPerPoint2), (float)(bounds.MinY * pixelsPerPoint2));
        lock (MarkLock)
        {
            MarkPicturesMade++;
            var key = (item.Id, pixelsPerPoint2);
            // The cost counts the picture's pixel array length. A failed picture costs nothing.
            var cost = image != null ? image.Pixels.LongLength : 0;
            // A replaced entry's bytes are taken off first, so the running cost counts each key
            // once.
            if (MarkCache.TryGetValue(key, out var old)) _markCost -= old.Bytes;
            MarkCache[key] = (item, image, placement, cost, ++_markTick);
            _markCost += cost;
            TrimMarks(key);
        }
        return image == null ? null : (image, placement);
    }

    public void Dispose()
    {
        // The cleaned surfaces and the prepared surface are owned by this renderer, so they are
        // disposed here before the contexts.
        if (_prepared is { } p) { p.bitmap.Dispose(); p.shown.Dispose(); }
        foreach (var cleaned in _cleaned) cleaned?.Dispose();
        _dc.Dispose();
        _compositor.Dispose();
    }
}
