/*
 * Keeps one capture's picture and its animations (slide position, hover dim, blur radius and
 * picture fade-in) as tweens read at a given frame time. Hit testing and drawing both work in the
 * tile's own 220×140 space: PartFrame gives each control's rectangle, and PartAt and the draw
 * helpers share it. Draw moves to the tile's origin and may wrap everything in an opacity layer.
 * DrawBody then clips to the rounded card and stacks the picture, the hover dim, the length tag
 * and the controls before stroking the outline. The tile owns its bitmap and a lazily built blur
 * effect; SetPicture and Dispose release them.
 */
using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Cards;
using CD2D1 = Clap.Overlay.Draw;
using Icon = Clap.Overlay.Cards.CardGraphics.Icon;
using static Clap.Core.CapturesDrawerMaths;

namespace Clap.Overlay.Drawer;

/// <summary>
/// One card in the drawer. Hover blurs the picture (r=6), dims it, and fades
/// in the frosted controls.
/// </summary>
public sealed class DrawerTile : IDisposable
{
    public string Path { get; }
    public bool IsVideo { get; }
    public bool CanEdit { get; }
    public double X { get; private set; }
    public bool Hovered { get; private set; }
    /// <summary>Any surface (host or child) currently has the pointer over
    /// this slot.</summary>
    public bool PointerInside { get; set; }

    /// <summary>
    /// NegativeInfinity means "no fade". PictureEnd is then also −∞, so DrawBody's now &lt;
    /// PictureEnd test fails and the picture draws at full opacity.
    /// </summary>
    private double _pictureSince = double.NegativeInfinity;
    private bool _hoverPaused;
    private double _pictureScale = 1;
    private GaussianBlur? _blurEffect;
    /// <summary>
    /// Static, so a single measured width is shared by every tile. PillWidth fills it on first
    /// read.
    /// </summary>
    private static double? _pillWidth;

    /// <summary>
    /// Animates the drawn position toward X. X itself is always the target.
    /// </summary>
    private Tween _slide;
    private Tween _hover = Tween.At(0);
    private Tween _blur = Tween.At(0);

    public Tween Fade { get; set; } = Tween.At(0);
    /// <summary>An external pause drops the hover; resuming under the pointer
    /// brings it back.</summary>
    public bool HoverPaused
    {
        get => _hoverPaused;
        set
        {
            // Skipping repeated values keeps a redundant set from calling SetHover again.
            if (_hoverPaused == value) return;
            _hoverPaused = value;
            double now = FrameClock.Now;
            // Pausing only clears a hover that is on. Resuming re-hovers only while PointerInside
            // is still true.
            if (value) { if (Hovered) SetHover(false, now); }
            // Resumed under a still-inside pointer: the hover timing fires
            // once on entry and nothing after, so restore it here.
            else if (PointerInside) SetHover(true, now);
        }
    }

    public ID2D1Bitmap1? Picture { get; private set; }
    public BgraImage? PictureImage { get; private set; }

    public string? Length { get; set; }
    public double CopiedUntil { get; set; }
    public double? ShareProgress { get; set; }
    /// <summary>Briefly shows a check after the handoff puts a real path on the clipboard.</summary>
    public double ShareCheckUntil { get; set; }
    public bool Sharing { get; set; }

    public TilePart Hot { get; set; }
    public TilePart Pressed { get; set; }

    public DrawerTile(string path, bool canEdit, double x)
    {
        Path = path;
        IsVideo = Thumbnails.IsVideo(path);
        CanEdit = canEdit;
        X = x;
        _slide = Tween.At(x);
    }

    public double DrawnX(double now) => _slide.Value(now);

    /// <summary>First show appears where it belongs; a reorder then glides.</summary>
    public void MoveTo(double x, double now, bool animated)
    {
        X = x;
        // When not animated, or when motion is reduced, the tile snaps straight to x with no
        // glide.
        _slide = animated && !Motion.Reduced
            ? _slide.Retarget(now, x, 0.32, RearrangeCurve)
            : Tween.At(x);
    }

    public double SlideEnd => _slide.End;
    /// <summary>
    /// The later end time of the dim and blur tweens, so both have settled after it.
    /// </summary>
    public double HoverEnd => Math.Max(_hover.End, _blur.End);
    public bool HasBlur => _blurEffect is not null;

    public void SetPicture(ID2D1Bitmap1? bitmap, BgraImage? image, double scale, double now, bool fade)
    {
        // The tile owns Picture and disposes the old bitmap here. PictureImage is only replaced.
        Picture?.Dispose();
        Picture = bitmap;
        PictureImage = image;
        _pictureScale = scale;
        // With fade on, the start time is recorded so DrawBody ramps opacity over the next 0.22 s.
        _pictureSince = fade && !Motion.Reduced ? now : double.NegativeInfinity;
        // The level hasn't changed but the source has: the next blur pass
        // must not draw yesterday's frame.
        _blurEffect?.Dispose();
        _blurEffect = null;
    }

    /// <summary>
    /// For example, a picture set at now = 10 finishes fading in at 10.22.
    /// </summary>
    public double PictureEnd => _pictureSince + 0.22;

    public void SetHover(bool on, double now)
    {
        if (on == Hovered) return;
        Hovered = on;
        // Ease-in-out rather than an overshooting curve: an overshoot puts
        // values past 1 into the dimming math.
        _hover = _hover.Retarget(now, on ? 1 : 0, on ? 0.20 : 0.25, TimingCurve.EaseInEaseOut);
        // Under reduced motion the blur tween is left as it is, so a tile that never blurred stays
        // sharp on hover.
        _blur = Motion.Reduced ? _blur
            : _blur.Retarget(now, on ? 6 : 0, on ? 0.45 : 0.35, new TimingCurve(0.22, 1, 0.36, 1));
        // Leaving clears Hot and Pressed so no control keeps a highlight once the controls fade
        // out.
        if (!on) { Hot = TilePart.None; Pressed = TilePart.None; }
    }

    public double HoverValue(double now) => _hover.Value(now);

    // ————————————————————————————— Geometry —————————————————————————————

    /// <summary>The pills take their width from their widest word.</summary>
    public static double PillWidth
    {
        get
        {
            if (_pillWidth is { } cached) return cached;
            IDWriteTextFormat format = CD2D1.Format(12, FontWeight.Medium, "Segoe UI Variable Text", TextAlignment.Leading);
            // Measured with a 10000-wide box so no word wraps. Edit, Copy and Copied are the only
            // labels the pills ever show.
            double widest = new[] { "Edit", "Copy", "Copied" }
                .Max(s => CD2D1.Measure(s, format, 10000f).Width);
            _pillWidth = CardLayout.PillWidth(widest);
            return _pillWidth.Value;
        }
    }

    public static CGRect PartFrame(TilePart part, bool canEdit)
    {
        switch (part)
        {
            case TilePart.Reveal: return CardLayout.ButtonFrame(CardLayout.CornerButton.Reveal);
            case TilePart.Share: return CardLayout.ButtonFrame(CardLayout.CornerButton.Share);
            case TilePart.Trash: return CardLayout.ButtonFrame(CardLayout.CornerButton.Trash);
            // Non-editing tiles hide Edit and center Copy – one action, smack
            // in the middle, not a lonely pill in the left half.
            case TilePart.Edit:
            case TilePart.Copy:
                IReadOnlyList<CGRect> frames = CardLayout.PillFrames(canEdit ? 2 : 1, PillWidth);
                // Edit takes the first frame only on editing tiles, and CGRect.Null otherwise.
                // Copy always takes the last frame, which is the single centred frame when canEdit
                // is false.
                return part == TilePart.Edit ? (canEdit ? frames[0] : CGRect.Null) : frames[^1];
            // Any other part, Picture included, maps to the whole tile.
            default: return new CGRect(0, 0, 220, 140);
        }
    }

    public TilePart PartAt(CGPoint p)
    {
        // p is in tile-local points. Anything outside the card is None.
        if (!new CGRect(0, 0, 220, 140).Contains(p)) return TilePart.None;
        if (Hovered)
        {
            foreach (TilePart part in new[] { TilePart.Reveal, TilePart.Share, TilePart.Trash })
            {
                CGRect r = PartFrame(part, CanEdit);
                // Round buttons are tested by distance from the centre, so the corners of their
                // square frame fall through to Picture.
                if (p.DistanceTo(r.Center) <= r.Width / 2) return part;
            }
            foreach (TilePart part in new[] { TilePart.Edit, TilePart.Copy })
            {
                CGRect r = PartFrame(part, CanEdit);
                // IsNull skips the hidden Edit pill on tiles that cannot edit.
                if (!r.IsNull && r.Contains(p)) return part;
            }
        }
        // The controls only respond while Hovered; otherwise every point inside the card is
        // Picture.
        return TilePart.Picture;
    }

    public static string LabelOf(TilePart part) => part switch
    {
        TilePart.Reveal => "Show in Explorer",
        TilePart.Share => "Share",
        TilePart.Trash => "Move to Recycle Bin",
        TilePart.Edit => "Edit",
        TilePart.Copy => "Copy",
        _ => "",
    };

    // ———————————————————————————————— Draw ————————————————————————————————

    public void Draw(ID2D1DeviceContext dc, CGPoint origin, double now, double scale)
    {
        double fade = Fade.Value(now);
        // A tile that is all but invisible is skipped entirely.
        if (fade <= 0.002) return;
        CGRect rect = new(origin.X, origin.Y, 220, 140);

        // A layer is only made while partly faded. Its bounds are padded 4 points per side so
        // drawing just past the card edge still falls inside it.
        ID2D1Layer? layer = fade < 0.998 ? dc.CreateLayer(null) : null;
        try
        {
            if (layer is not null)
                dc.PushLayer(new LayerParameters1
                {
                    ContentBounds = CD2D1.R(rect.InsetBy(-4, -4)),
                    MaskTransform = Matrix3x2.Identity,
                    Opacity = (float)fade,
                }, layer);

            Matrix3x2 saved = dc.Transform;
            // The translation is applied before the saved transform, so DrawBody can draw at 0,0
            // while still honouring any outer scaling.
            dc.Transform = Matrix3x2.CreateTranslation((float)rect.X, (float)rect.Y) * saved;
            try { DrawBody(dc, now, scale); }
            finally { dc.Transform = saved; if (layer is not null) dc.PopLayer(); }
        }
        finally { layer?.Dispose(); }
    }

    private void DrawBody(ID2D1DeviceContext dc, double now, double scale)
    {
        CGRect rect = new(0, 0, 220, 140);
        double radius = 18;
        using ID2D1RoundedRectangleGeometry body =
            OverlayGraphics.Factory.CreateRoundedRectangleGeometry(
                new RoundedRectangle(CD2D1.RF(rect), (float)radius, (float)radius));

        // Everything inside is clipped to the rounded corners.
        using ID2D1Layer clip = dc.CreateLayer(null);
        dc.PushLayer(new LayerParameters1
        {
            ContentBounds = CD2D1.R(rect),
            GeometricMask = body,
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = Matrix3x2.Identity,
            Opacity = 1,
        }, clip);

        // A 20% black base shows under a missing or still-fading picture.
        CD2D1.Fill(dc, rect, 0, CD2D1.Black(0.2f));

        if (Picture is not null)
        {
            // Linear ramp. For example, with _pictureSince = 10 and now = 10.11, opacity is 0.5.
            float tileFade = now < PictureEnd ? (float)TimingCurve.Linear.Evaluate((now - _pictureSince) / 0.22) : 1;
            DrawPicture(dc, _blur.Value(now), tileFade);
        }

        double hover = _hover.Value(now);
        // The dim reaches 60% black at full hover.
        if (hover > 0.001) CD2D1.Fill(dc, rect, 0, CD2D1.Black((float)(0.6 * hover)));

        if (Length is { } length) DrawTag(dc, "▶\uFE0E " + length);

        // Clamped to 0–1 because it is used as an alpha.
        float shown = (float)Math.Clamp(hover, 0, 1);
        if (shown > 0.002) DrawControls(dc, now, shown, scale);

        // Pops the rounded clip pushed at the top of this method.
        dc.PopLayer();

        // The hairline stays outside the clip.
        CD2D1.Stroke(dc, rect.InsetBy(0.25, 0.25), radius - 0.25, CD2D1.White(0.25f), 0.5f);
    }

    /// <summary>Cover: the picture fills the tile, cropping its long axis.
    /// The card's rounded clip is pushed by the caller.</summary>
    private void DrawPicture(ID2D1DeviceContext dc, double sigma, float opacity)
    {
        ID2D1Bitmap1 pic = Picture!;
        Size s = pic.Size;
        // A zero-sized bitmap would make cover divide by zero.
        if (s.Width <= 0 || s.Height <= 0) return;
        // For example, a 1920×1080 bitmap gives max(0.1146, 0.1296) = 0.1296. It scales to about
        // 249×140, and the clip crops about 14 points from each side.
        double cover = Math.Max(220 / s.Width, 140 / s.Height);

        Matrix3x2 saved = dc.Transform;
        // Read left to right: centre the bitmap on 0,0, scale it by cover, then move it to the
        // tile centre (110, 70).
        dc.Transform = Matrix3x2.CreateTranslation(-s.Width / 2, -s.Height / 2)
            * Matrix3x2.CreateScale((float)cover)
            * Matrix3x2.CreateTranslation(110f, 70f)
            * saved;
        ID2D1Layer? layer = opacity < 0.998 ? dc.CreateLayer(null) : null;
        try
        {
            if (layer is not null)
                dc.PushLayer(new LayerParameters1
                {
                    ContentBounds = new Rect(0, 0, s.Width, s.Height),
                    MaskTransform = Matrix3x2.Identity,
                    Opacity = opacity,
                }, layer);
            try
            {
                // Below 0.05 the blur would not show, so the bitmap is drawn directly.
                if (sigma < 0.05)
                    dc.DrawImage(pic, Vector2.Zero, null, InterpolationMode.HighQualityCubic);
                else
                {
                    // Built once and reused across frames. SetPicture drops it when the bitmap
                    // changes.
                    if (_blurEffect is null)
                    {
                        _blurEffect = new GaussianBlur(dc) { BorderMode = BorderMode.Hard, Optimization = GaussianBlurOptimization.Balanced };
                        _blurEffect.SetInput(0, pic, true);
                    }
                    // Per-pixel sigma: cover above maps pic pixels to glass points.
                    _blurEffect.StandardDeviation = (float)(sigma / cover);
                    ID2D1Image output = _blurEffect.Output;
                    // The source rectangle limits the drawn output to the bitmap's own bounds.
                    // With the hard border mode, edges are not blended toward transparency.
                    try { dc.DrawImage(output, Vector2.Zero, new Rect(0, 0, s.Width, s.Height), InterpolationMode.HighQualityCubic); }
                    finally { output.Dispose(); }
                }
            }
            finally { if (layer is not null) dc.PopLayer(); dc.Transform = saved; }
        }
        finally { layer?.Dispose(); }
    }

    /// <summary>Hovered: the corner circles and the Edit / Copy pills.</summary>
    private void DrawControls(ID2D1DeviceContext dc, double now, float shown, double scale)
    {
        Circle(dc, TilePart.Reveal, shown, Icon.Folder);
        CGRect share = PartFrame(TilePart.Share, CanEdit);
        // The share circle shows a check until ShareCheckUntil passes.
        Circle(dc, TilePart.Share, shown, now < ShareCheckUntil ? Icon.Check : Icon.Share);
        // While a share is in progress, the ring is drawn over the share circle.
        if (ShareProgress is { } progress) Ring(dc, share, progress, shown);
        Circle(dc, TilePart.Trash, shown, Icon.Trash);

        if (CanEdit) Pill(dc, TilePart.Edit, "Edit", shown, scale);
        Pill(dc, TilePart.Copy, now < CopiedUntil ? "Copied" : "Copy", shown, scale);
    }

    private void Circle(ID2D1DeviceContext dc, TilePart part, float alpha, Icon icon)
    {
        CGRect r = PartFrame(part, CanEdit);
        // The background brightens from 0.1 to 0.2 when hot, and to 0.28 when it is also pressed.
        float fill = Hot == part ? (Pressed == part ? 0.28f : 0.2f) : 0.1f;
        CD2D1.Circle(dc, r.Center, r.Width / 2, new Color4(fill, fill, fill, alpha));
        // A faint hairline just inside the circle edge.
        CD2D1.Stroke(dc, r.InsetBy(0.25, 0.25), r.Width / 2 - 0.25, CD2D1.White(0.3f * alpha), 0.5f);
        CardGraphics.DrawIcon(dc, icon, r.Center, CD2D1.White(alpha));
    }

    /// <summary>Share progress: a white ring filling clockwise from
    /// 12 o'clock.</summary>
    private static void Ring(ID2D1DeviceContext dc, CGRect r, double progress, float alpha)
    {
        double p = CGMath.Clamp(progress, 0, 1);
        // Zero or negative progress draws nothing.
        if (p <= 0) return;
        CGPoint c = r.Center;
        // The ring sits 1.5 points inside the circle edge.
        float radius = (float)(r.Width / 2 - 1.5);
        using ID2D1SolidColorBrush brush = dc.CreateSolidColorBrush(CD2D1.White(alpha));
        using ID2D1StrokeStyle round = OverlayGraphics.Factory.CreateStrokeStyle(
            new StrokeStyleProperties { StartCap = CapStyle.Round, EndCap = CapStyle.Round });
        // At full progress the arc's start and end points would coincide, so a whole ellipse is
        // drawn instead.
        if (p >= 0.9999) { dc.DrawEllipse(new Ellipse(new Vector2((float)c.X, (float)c.Y), radius, radius), brush, 2, round); return; }
        using ID2D1PathGeometry1 arc = OverlayGraphics.Factory.CreatePathGeometry();
        using (ID2D1GeometrySink sink = arc.Open())
        {
            // The arc starts at the top of the circle.
            sink.BeginFigure(new Vector2((float)c.X, (float)c.Y - radius), FigureBegin.Hollow);
            // Measured from 12 o'clock. For example, p = 0.25 gives angle 0, which is 3 o'clock;
            // with y pointing down, angles grow clockwise.
            double angle = p * 2 * Math.PI - Math.PI / 2;
            sink.AddArc(new ArcSegment(
                new Vector2((float)(c.X + radius * Math.Cos(angle)), (float)(c.Y + radius * Math.Sin(angle))),
                new Size(radius, radius), 0, SweepDirection.Clockwise,
                p > 0.5 ? ArcSize.Large : ArcSize.Small));
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }
        dc.DrawGeometry(arc, brush, 2, round);
    }

    /// <summary>Edit/Copy: a white pill with dark ink.</summary>
    private void Pill(ID2D1DeviceContext dc, TilePart part, string title, float alpha, double scale)
    {
        CGRect r = PartFrame(part, CanEdit);
        // The shadow only shows while the pill is hot.
        if (Hot == part) CardGraphics.DrawShadow(dc, r, r.Height / 2, 6, 0.3 * alpha, new CGPoint(0, 2), scale);
        // The pill only darkens while it is both pressed and still under the pointer.
        float fill = Pressed == part && Hot == part ? 0.86f : 1f;
        CD2D1.Fill(dc, r, r.Height / 2, new Color4(fill, fill, fill, alpha));
        IDWriteTextFormat ink = CD2D1.Format(12f, FontWeight.Medium, "Segoe UI Variable Text", TextAlignment.Center);
        using IDWriteTextLayout layout = OverlayGraphics.Write.CreateTextLayout(title, ink, (float)r.Width, (float)r.Height);
        float textH = layout.Metrics.Height;
        // The text layout's own height centres the text vertically in the pill.
        CardGraphics.DrawLayout(dc, layout, new CGPoint(r.X, r.Y + (r.Height - textH) / 2), new Color4(0.08f, 0.08f, 0.08f, alpha));
    }

    /// <summary>▶ m:ss on a black 55% pill (10.5pt semibold).</summary>
    private static void DrawTag(ID2D1DeviceContext dc, string text)
    {
        IDWriteTextFormat ink = CD2D1.Format(10.5f, FontWeight.SemiBold, "Segoe UI Variable Text", TextAlignment.Leading);
        CGSize label = CardGraphics.LabelSize(text, ink);
        // The badge frame comes from the label size capped at BadgeMaxWidth. The text then gets
        // the frame width less 8 points of padding on each side.
        CGRect frame = CardLayout.BadgeFrame(CardLayout.TagSize(label, CardLayout.BadgeMaxWidth));
        CD2D1.Fill(dc, frame, frame.Height / 2, CD2D1.Black(0.55f));
        using IDWriteTextLayout layout = CardGraphics.Line(text, ink, Math.Max(1, frame.Width - 16 + 0.5));
        // Text is inset 8 points from the left and 2 points from the top of the badge.
        CardGraphics.DrawLayout(dc, layout, new CGPoint(frame.X + 8, frame.Y + 2), CD2D1.White(1f));
    }

    /// <summary>The picture as a tile-sized, rounded image for drag and drop.</summary>
    public BgraImage? DragImage(double scale)
    {
        BgraImage? image = PictureImage;
        // Returns null while the tile has no decoded image.
        return image is null ? null : CardDrag.Picture(image, new CGSize(220, 140), 18, scale);
    }

    public void Dispose()
    {
        // Releases both resources the tile owns. Nulling them keeps a second Dispose from touching
        // freed objects.
        _blurEffect?.Dispose();
        _blurEffect = null;
        Picture?.Dispose();
        Picture = null;
    }
}
