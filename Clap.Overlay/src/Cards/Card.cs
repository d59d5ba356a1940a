using System.Numerics;
using Clap.Core;
using Clap.Media;
using Clap.Platform;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Windows.Win32;

namespace Clap.Overlay.Cards;

/// A single screenshot card: a transparent, always-on-top window that fades its thumbnail
/// into blur and zoom on hover and draws its buttons over it as it cross-fades in.
public sealed class Card : AnimatedOverlay
{
    public CardItem Item { get; private set; }
    public bool Hovering => _hovering;
    /// The element under the pointer.
    public Element HoveredElement => _hovered;
    public string CopyTitle => _copyTitle;
    public int PictureVersion { get; private set; }
    public double? SavingProgress => _savingProgress;
    public double? ShareProgress => _shareProgress;
    public double ControlsOpacity => _controls.Value(FrameClock.Now);
    public double ThumbnailZoom => _zoom.Value(FrameClock.Now);
    public double ThumbnailBlur => _blur.Value(FrameClock.Now);

    private readonly AnimatedValue _dim = new(0);
    private readonly AnimatedValue _controls = new(0);
    private readonly AnimatedValue _zoom = new(1);
    private readonly AnimatedValue _blur = new(0);

    private readonly Dictionary<Element, AnimatedValue> _scales = new();
    private readonly List<(Element Element, CGRect Frame)> _pills = [];
    private double _pillWidth;
    private Element _hovered = Element.None;
    private Element _pressed = Element.None;
    private bool _hovering;
    private CGPoint? _dragOrigin;
    private int _downClicks;
    private IDisposable? _pendingOpen;
    private IDisposable? _copiedReset;
    private IDisposable? _shareReset;
    private bool _sharing;
    private bool _shareDone;
    private double? _shareProgress;
    private double? _savingProgress;
    private string _copyTitle = "Copy";
    private double _spinStart;

    private ID2D1Bitmap1? _thumb;
    private BgraImage? _thumbImage;
    private Vortice.Direct2D1.Effects.GaussianBlur? _blurEffect;
    private FileSystemWatcher? _watcher;
    private IDisposable? _refresh;

    internal Card(CardItem item, CGPoint topLeft, double scale) : base(topLeft, CardLayout.Size, scale, CardStack.Style, "Clap card")
    {
        Item = item;
        _thumbImage = item.Image;
        // Every Element, None included, gets a scale so _scales[e] lookups in hover, press and
        // draw never miss.
        foreach (var e in Enum.GetValues<Element>()) _scales[e] = new AnimatedValue(1);
        _spinStart = FrameClock.Now;

        // A saving card starts dimmed and gets no pills, so Buttons and ElementAt stay empty until
        // it lands.
        if (item.Saving)
        {
            _dim.Set(1);
            return;
        }

        var labelFormat = Overlay.Draw.Format(12f, FontWeight.Medium);
        // The pill is sized to the widest of its possible labels so swapping "Copy" for "Copied"
        // never changes its width.
        var labelWidth = Enumerable.Max(["Edit", "Copy", "Copied"],
            t => Overlay.Draw.Measure(t, labelFormat).Width);
        _pillWidth = CardLayout.PillWidth(labelWidth);

        // Edit comes first when present, so the pill order follows this array.
        var pills = item.Editable ? new[] { Element.Edit, Element.Copy } : [Element.Copy];
        var frames = CardLayout.PillFrames(pills.Length, _pillWidth);
        for (var i = 0; i < pills.Length; i++) _pills.Add((pills[i], frames[i]));
    }

    // Whether the card currently has business to do. The host stops driving it when this is false.
    public override bool IsAnimating(double now) =>
        base.IsAnimating(now) || _dim.IsAnimating(now) || _controls.IsAnimating(now) ||
        _zoom.IsAnimating(now) || _blur.IsAnimating(now) ||
        _scales.Values.Any(v => v.IsAnimating(now)) || SpinsNow;

    /// Whether the progress spacer still needs to turn — it must not keep the host awake once hidden.
    private bool SpinsNow => Item.Saving && _savingProgress is null && !Motion.Reduced && !IsClosed && IsVisible;

    // MARK: Behaviour

    /// Where the card appears, sliding toward its resolved spot.
    internal void Appear(CGPoint at)
    {
        var now = FrameClock.Now;
        if (Motion.Reduced)
        {
            PlaceAt(at);
            Alpha.Set(1);
            ShowFront();
            return;
        }

        // Starts 24 points left of its spot, scaled to the display, and slides right while fading
        // in.
        X.Set(at.X - 24 * LayoutScale);
        Y.Set(at.Y);
        Alpha.Set(0);
        ShowFront();
        X.Animate(at.X, 0.28, Curve.EaseOut, now);
        Alpha.Animate(1, 0.28, Curve.EaseOut, now);
        Animate();
    }

    /// Re-place a card (catchup moving a card after its neighbour resizes or leaves).
    internal void Move(CGPoint to, bool animated)
    {
        if (!animated || Motion.Reduced)
        {
            X.Set(to.X);
            Y.Set(to.Y);
            if (IsVisible) PlaceAt(to);
            return;
        }
        // A move to the spot it is already heading for would restart the 0.3 s animation from the
        // current point and visibly stutter.
        if (X.Target == to.X && Y.Target == to.Y) return;

        var now = FrameClock.Now;
        X.Animate(to.X, 0.3, Curve.Default, now);
        Y.Animate(to.Y, 0.3, Curve.Default, now);
        Animate();
    }

    public void Dismiss(bool animated = true)
    {
        // Removing from the stack first makes a second Dismiss a no-op, so Close and the fade are
        // never scheduled twice.
        if (!CardStack.Contains(this)) return;
        CardStack.Remove(this);

        // A hidden card has nothing to fade, so it closes at once.
        if (!animated || !IsVisible) { Close(); return; }

        var now = FrameClock.Now;
        Alpha.Animate(0, 0.22, Curve.EaseIn, now);
        // Slides 260 points left as it fades, measured from where it is now rather than its
        // target.
        if (!Motion.Reduced) X.Animate(X.Value(now) - 260 * LayoutScale, 0.22, Curve.EaseIn, now);
        Schedule(0.22, Close);
        CardStack.ShadowsChanged();
    }

    /// The window has closed: release what rides on it and let the next card catch up.
    protected override void OnClosing()
    {
        _pendingOpen?.Dispose();
        _copiedReset?.Dispose();
        _shareReset?.Dispose();
        _refresh?.Dispose();
        _watcher?.Dispose();
        _blurEffect?.Dispose();
        // Both Direct2D resources are nulled after disposal so a late draw rebuilds them instead
        // of using freed objects.
        _thumb?.Dispose();
        _blurEffect = null;
        _thumb = null;
        CardStack.Closed(this);
        CardStack.ShadowsChanged();
    }

    internal void FadeOutAndClose(double duration)
    {
        // A zero or negative duration closes immediately rather than scheduling an empty fade.
        if (duration <= 0) { Close(); return; }
        Alpha.Animate(0, duration, Curve.Default, FrameClock.Now);
        Schedule(duration, Close);
    }

    // MARK: Actions

    public void Open()
    {
        if (Item.Saving) return;
        CardStack.OpenFile(Item.File);
    }

    public void Reveal()
    {
        if (Item.Saving) return;
        CardStack.RevealFile(Item.File);
    }

    public void Edit()
    {
        if (Item.Saving) return;
        WatchForEdits();
        // With an editor supplied, Edit hands the card over; otherwise the file's own app takes it.
        if (CardStack.EditFile is not { } open) { CardStack.OpenFile(Item.File); return; }
        open(this);
    }

    /// Re-reads the thumbnail whenever the file changes under the card.
    private void WatchForEdits()
    {
        // Only one watcher per card; a file that no longer exists is not watched.
        if (_watcher != null || !File.Exists(Item.File)) return;
        var ui = SynchronizationContext.Current;
        // Events arrive on a thread-pool thread and are posted back here, so without a UI context
        // there is nowhere to deliver them.
        if (ui is null) return;

        void OnFileChanged(object sender, FileSystemEventArgs e) => ui.Post(_ =>
        {
            if (IsClosed) return;
            // Each change restarts the 0.3 s wait, so a burst of writes causes one refresh after
            // the last of them.
            _refresh?.Dispose();
            _refresh = UiDelay.After(0.3, RefreshThumbnail); // let the editor finish writing
        }, null);

        try
        {
            _watcher = new FileSystemWatcher(Path.GetDirectoryName(Path.GetFullPath(Item.File))!, Path.GetFileName(Item.File))
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
            };
            _watcher.Changed += OnFileChanged;
            _watcher.Created += OnFileChanged;
            // Renamed is wrapped because its handler takes RenamedEventArgs; editors that save
            // through a temporary file and rename land here.
            _watcher.Renamed += (o, e) => OnFileChanged(o, e);
            _watcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            Log.Warn("cards", "watching for edits: " + ex.Message);
        }
    }

    public void Trash()
    {
        if (Item.Saving) return;
        if (!CardStack.TrashFile(Item.File))
        {
            Notices.Notice.Show("Couldn’t move it to the Recycle Bin", Path.GetFileName(Item.File), 2.2);
            return;
        }
        Dismiss();
    }

    public void Copy()
    {
        if (Item.Saving) return;
        if (Item.Copy is { } copyWithFlags) copyWithFlags();
        else CardStack.CopyFile(Item.File);
        _copyTitle = "Copied";
        Redraw();
        _copiedReset?.Dispose();
        // After 0.4 s showing "Copied", the card dismisses itself; a repeat copy restarts that
        // wait.
        _copiedReset = UiDelay.After(0.4, () => Dismiss());
    }

    /// Presents the configured destination's sheet and reports progress while the upload and link work.
    public async void Share(bool auto = false)
    {
        // _sharing blocks a second share while one is in flight.
        if (Item.Saving || _sharing || CardStack.ShareFile is not { } share) return;
        _sharing = true;
        // A card that already has a link has nothing to wait for — only the cold path shows progress.
        if (!(CardStack.HasLink?.Invoke(Item.File) ?? false)) _shareProgress = 0;
        Redraw();

        var shared = false;
        // Reported progress is clamped to 0–1 so the arc never sweeps past a full turn or
        // backwards.
        try { shared = await share(this, auto, p => { _shareProgress = Math.Clamp(p, 0, 1); Redraw(); }); }
        catch (Exception ex) { Log.Warn("cards", "share failed: " + ex.Message); } // a failure must end as a message, not a wedged button
        // These reset even after an exception, so the button always returns to its idle state.
        _sharing = false;
        _shareProgress = null;
        if (shared)
        {
            _shareDone = true;
            _shareReset?.Dispose();
            // The check icon shows for 1.5 s after a successful share, then reverts to the upload
            // icon.
            _shareReset = UiDelay.After(1.5, () => { _shareDone = false; Redraw(); });
        }
        Redraw();
    }

    /// While a screenshot is being saved the card shows that it's busy: the thumbnail dims, and a
    /// ring fills with `progress`. Null spins it, where no percentage is given.
    public void SetSavingProgress(double? progress)
    {
        if (!Item.Saving) return;
        // A known progress is floored at 0.02 so a ring is always visible, e.g. 0 draws as 2 %.
        _savingProgress = progress is double p ? Math.Clamp(p, 0.02, 1) : null;
        // Restarting the host loop only when the spinner actually turns avoids keeping it awake
        // for a determinate ring.
        if (SpinsNow) Animate(); // a spin only keeps the host running while it has a turn to show
        Redraw();
    }

    /// Swaps in a new thumbnail.
    public void SetThumbnail(BgraImage image)
    {
        _thumbImage = image;
        PictureVersion++;
        // Both cached bitmap and blur are tied to the old image, so they are dropped and rebuilt
        // on the next draw.
        _blurEffect?.Dispose();
        _blurEffect = null;
        _thumb?.Dispose();
        _thumb = null;
        Redraw();
    }

    /// Re-reads the thumbnail from the file off the UI thread.
    public async void RefreshThumbnail()
    {
        if (Item.Saving || !File.Exists(Item.File)) return;
        // The size is read here, on the UI thread, and the path copied, so the background task
        // touches no card state.
        var (w, h) = CardThumbnail.CardPixels(LayoutScale);
        var file = Item.File;
        try
        {
            var fresh = await Task.Run(() => CardThumbnail.FromFile(file, w, h));
            // The card may have closed while decoding; setting a thumbnail then would recreate
            // released resources.
            if (!IsClosed) SetThumbnail(fresh);
        }
        catch (Exception ex) { Log.Warn("cards", "refresh picture: " + ex.Message); }
    }

    // MARK: Hover & press

    private void SetHover(bool on)
    {
        if (_hovering == on) return;
        _hovering = on;
        var now = FrameClock.Now;
        _dim.Animate(on ? 1 : 0, on ? 0.3 : 0.35, Curve.EaseInEaseOut, now);
        _controls.Animate(on ? 1 : 0, on ? 0.3 : 0.35, Curve.EaseInEaseOut, now);
        if (!Motion.Reduced)
        {
            // Reduced motion skips zoom and blur, but the dim and controls fade still run.
            _zoom.Animate(on ? 1.1 : 1, on ? 0.9 : 0.6, Curve.Gentle, now);
            _blur.Animate(on ? 6 : 0, on ? 0.6 : 0.4, Curve.Gentle, now);
        }
        Animate();
    }

    private static bool IsPill(Element e) => e is Element.Edit or Element.Copy;

    private void HoverChanged(Element e, bool on)
    {
        if (e == Element.None) return;
        // Don't fight the pressed state.
        if (on || _pressed != e) _scales[e].Spring(on ? HoverScale(e) : 1, CardLayout.HoverSpring, FrameClock.Now);
        Animate();
    }

    private static double HoverScale(Element e) => IsPill(e) ? 1.05 : 1.08;

    // MARK: Buttons

    private CGRect FrameOf(Element e) => e switch
    {
        Element.Reveal => CardLayout.ButtonFrame(CardLayout.CornerButton.Reveal),
        Element.Close => CardLayout.ButtonFrame(CardLayout.CornerButton.Close),
        Element.Share => CardLayout.ButtonFrame(CardLayout.CornerButton.Share),
        Element.Trash => CardLayout.ButtonFrame(CardLayout.CornerButton.Trash),
        _ => _pills.FirstOrDefault(p => p.Element == e).Frame,
    };

    public IReadOnlyList<(Element Element, CGRect Frame)> Buttons
    {
        get
        {
            if (Item.Saving) return [];  // busy — there is nothing to do until it lands
            List<(Element, CGRect)> all = [];
            all.AddRange(Corners.Select(c => (c, FrameOf(c))));
            all.AddRange(_pills);
            return all;
        }
    }

    private static readonly Element[] Corners = [Element.Reveal, Element.Close, Element.Share, Element.Trash];

    private Element ElementAt(CGPoint p)
    {
        if (Item.Saving) return Element.None;
        foreach (var (element, frame) in Buttons)
        {
            // Pills hit-test by rectangle, corner buttons by their circle, so a point in a
            // corner's bounding box but outside the circle misses.
            if (IsPill(element) ? frame.Contains(p) : p.DistanceTo(frame.Center) <= frame.Width / 2) return element;
        }
        return Element.None;
    }

    private void Click(Element e)
    {
        switch (e)
        {
            case Element.Reveal: Reveal(); break;
            case Element.Close: Dismiss(); break;
            case Element.Share: Share(); break;
            case Element.Trash: Trash(); break;
            case Element.Edit: Edit(); break;
            case Element.Copy: Copy(); break;
        }
    }

    // MARK: Pointer

    /// Drives the card's pointer handlers without touching a device. `p` is in card points;
    /// the screen point is derived from the card's frame. `clicks` 2 is a double click.
    public void Simulate(string kind, CGPoint p, int clicks = 1)
    {
        // Derives the screen point from the card origin and scale, e.g. p (10, 5) at scale 2 on a
        // frame at (100, 50) gives (120, 60).
        var local = new CGPoint(Frame.X + p.X * Scale, Frame.Y + p.Y * Scale);
        var mouse = new OverlayMouse(p, local, 0, false, false, false, clicks, 0);
        switch (kind)
        {
            case "move": OnMouseMove(mouse); break;
            case "down": OnMouseDown(mouse); break;
            case "up": OnMouseUp(mouse); break;
            case "leave": OnMouseLeave(); break;
            default: throw new ArgumentException("unknown pointer event " + kind);
        }
    }

    protected override void OnMouseMove(OverlayMouse m)
    {
        if (IsClosed) return;
        if (!_hovering && !Item.Saving) SetHover(true);

        var element = ElementAt(m.Point);
        if (element != _hovered)
        {
            var was = _hovered;
            _hovered = element;
            HoverChanged(was, false);
            HoverChanged(element, true);
            Redraw(); // the hover wash on a corner button isn't an animation
        }
        if (element != Element.None) Chrome.HandCursor.Set();

        // Dropping the picture into another app: a drag that doesn't start on a button.
        if (_dragOrigin is { } origin && _pressed == Element.None &&
            m.Point.DistanceTo(origin) > 4 && (PInvoke.GetKeyState(0x01) & 0x8000) != 0)
        {
            // Cleared before DragOut so the moves that follow during the drag loop can't start a
            // second one.
            _dragOrigin = null;
            DragOut(origin);
        }
    }

    protected override void OnMouseLeave()
    {
        if (IsClosed) return;
        SetHover(false);
        if (_hovered != Element.None)
        {
            var was = _hovered;
            _hovered = Element.None;
            HoverChanged(was, false);
        }
    }

    protected override void OnMouseDown(OverlayMouse m)
    {
        if (IsClosed || m.Button != 0 || Item.Saving) return;
        var element = ElementAt(m.Point);
        if (element != Element.None)
        {
            _pressed = element;
            _scales[element].Animate(IsPill(element) ? 0.96 : 0.92, 0.08, Curve.EaseOut, FrameClock.Now);
            Animate();
            // A press on a button never arms a drag or a click on the picture.
            return; // the button owns its own presses; nothing goes to the picture.
        }
        // Pressing the card does nothing by itself — dragging, releasing, double-clicking do.
        _pendingOpen?.Dispose();
        _pendingOpen = null;
        _dragOrigin = m.Point;
        _downClicks = m.Clicks;
        if (m.Clicks == 2)
        {
            // The double click opens the card — let go, so a stray move can't turn it into a drag.
            _dragOrigin = null;
            if (Item.Editable) Edit(); else Reveal();
        }
    }

    protected override void OnMouseUp(OverlayMouse m)
    {
        if (IsClosed || m.Button != 0) return;

        if (_pressed != Element.None)
        {
            var element = _pressed;
            _pressed = Element.None;
            var hovering = _hovered == element;
            _scales[element].Spring(hovering ? HoverScale(element) : 1, CardLayout.ReleaseSpring, FrameClock.Now, initialVelocity: 2);
            Animate();
            // Only a release still over the pressed button clicks it; sliding off and letting go
            // cancels.
            if (ElementAt(m.Point) == element) Click(element);
            return;
        }

        // A single click opens the file once the double-click interval has passed.
        var wasClicked = _dragOrigin;
        _dragOrigin = null;
        // The second release of a double click has _downClicks 2 and its origin already cleared,
        // so it schedules nothing.
        if (wasClicked is { } && _downClicks == 1)
        {
            _pendingOpen?.Dispose();
            // GetDoubleClickTime is in milliseconds, e.g. 500 becomes a 0.5 s wait.
            _pendingOpen = UiDelay.After(PInvoke.GetDoubleClickTime() / 1000d, Open);
        }
    }

    // MARK: Dragging out

    /// Drags the file out to whatever accepts it. The card itself never moves.
    private void DragOut(CGPoint grabbedAt)
    {
        if (Item.Saving || !File.Exists(Item.File)) return;
        // Release the capture before the shell's modal drag loop takes over.
        PInvoke.ReleaseCapture();
        try { CardDrag.Run(Item.File, DragImage(), grabbedAt * Scale); }
        catch (Exception ex) { Log.Warn("cards", "drag out failed: " + ex.Message); }
    }

    /// <summary>
    /// 18 is passed with the card size and scale; with no thumbnail the drag runs without a
    /// picture.
    /// </summary>
    private BgraImage? DragImage() => _thumbImage is { } source
        ? CardDrag.Picture(source, CardLayout.Size, 18, Scale)
        : null;

    /// A fresh thumbnail's pixel size must come out right — re-uploaded by the next draw.
    protected override void OnScaleChanged()
    {
        _blurEffect?.Dispose();
        _blurEffect = null;
        _thumb?.Dispose();
        _thumb = null;
        base.OnScaleChanged();
    }

    // MARK: Drawing

    /// <summary>
    /// The card at this frame's time, faded with its window: the thumbnail inside the rounded
    /// corners, zooming and blurring on hover; the dim; the tag; the saving ring or, as the
    /// pointer comes over, the corner buttons and the pills; then the hairline edge.
    /// </summary>
    protected override void Draw(ID2D1DeviceContext dc)
    {
        var now = Now;
        var alpha = (float)Math.Clamp(Alpha.Value(now), 0, 1);
        if (alpha <= 0.001) return;
        var rect = new CGRect(0, 0, CardLayout.Size.Width, CardLayout.Size.Height);
        using var body = OverlayGraphics.Factory.CreateRoundedRectangleGeometry(
            new RoundedRectangle(Overlay.Draw.RF(rect), (float)CardLayout.Radius, (float)CardLayout.Radius));
        using var layer = dc.CreateLayer((Vortice.Mathematics.Size?)null);
        // One layer clips to the corners and carries the fade, so nothing shows through anything else.
        dc.PushLayer(new LayerParameters1
        {
            ContentBounds = Overlay.Draw.R(rect),
            GeometricMask = body,
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = Matrix3x2.Identity,
            Opacity = alpha,
        }, layer);
        try
        {
            // A dim base shows while there is no picture, or where the picture leaves the card uncovered.
            Overlay.Draw.Fill(dc, rect, 0, Overlay.Draw.Black(0.2f));
            DrawThumbnail(dc, _zoom.Value(now), _blur.Value(now));
            var dim = _dim.Value(now);
            if (dim > 0.001) Overlay.Draw.Fill(dc, rect, 0, Overlay.Draw.Black((float)(0.6 * dim)));
            if (Item.Badge is { Length: > 0 } badge) DrawTag(dc, badge, CardLayout.BadgeMaxWidth, CardLayout.BadgeFrame);
            if (Item.Saving) DrawSaving(dc, now);
            else
            {
                var shown = (float)Math.Clamp(_controls.Value(now), 0, 1);
                if (shown > 0.002)
                {
                    foreach (var e in Corners) DrawCircleButton(dc, e, shown, now);
                    foreach (var (e, frame) in _pills) DrawPill(dc, e, frame, shown, now);
                }
            }
        }
        finally { dc.PopLayer(); }
        // The hairline stays outside the clip, which would cut it.
        Overlay.Draw.Stroke(dc, rect.InsetBy(0.25, 0.25), CardLayout.Radius - 0.25, Overlay.Draw.White(0.25f * alpha), 0.5f);
    }

    /// <summary>The saving ring in the middle: a faint track, filled to the progress or, without
    /// one, a quarter arc turning once per SpinPeriod.</summary>
    private void DrawSaving(ID2D1DeviceContext dc, double now)
    {
        var centre = new CGPoint(CardLayout.Size.Width / 2, CardLayout.Size.Height / 2);
        var radius = CardLayout.SavingRingSide / 2 - 1.5;
        Overlay.Draw.Stroke(dc, new CGRect(centre.X - radius, centre.Y - radius, 2 * radius, 2 * radius), radius, Overlay.Draw.White(0.25f), 3);
        if (_savingProgress is { } p) { Arc(dc, centre, radius, -90, 360 * p, 3, Overlay.Draw.White()); return; }
        var turns = Motion.Reduced ? 0 : (now - _spinStart) / CardLayout.SpinPeriod;
        Arc(dc, centre, radius, -90 + 360 * (turns - Math.Floor(turns)), 90, 3, Overlay.Draw.White());
    }

    private void DrawThumbnail(ID2D1DeviceContext dc, double zoom, double blur)
    {
        if (_thumbImage is not { } source) return;
        // The bitmap is built lazily on the draw's device context and cached until the image or
        // scale changes.
        _thumb ??= CardGraphics.Bitmap(dc, source, Scale);
        var bitmap = _thumb;
        var bitmapSize = bitmap.Size;
        // An empty bitmap is skipped, so the fit division below never divides by zero.
        if (bitmapSize.Width <= 0 || bitmapSize.Height <= 0) return;

        var frame = CardLayout.Size;
        // Max makes the picture fill the card and crop, e.g. a 200×100 bitmap in a 100×100 card
        // scales by 1.
        var fit = Math.Max(frame.Width / bitmapSize.Width, frame.Height / bitmapSize.Height);
        // Centres the bitmap on the origin, scales by fit times zoom, then moves it to the card's
        // centre so zoom grows from the middle.
        var transform =
            Matrix3x2.CreateTranslation(-bitmapSize.Width / 2, -bitmapSize.Height / 2) *
            Matrix3x2.CreateScale((float)(fit * zoom)) *
            Matrix3x2.CreateTranslation((float)(frame.Width / 2), (float)(frame.Height / 2));

        var previous = dc.Transform;
        // The card's existing transform is applied after this one and restored in finally.
        dc.Transform = transform * previous;
        try
        {
            // Below 0.05 the blur is invisible, so the plain bitmap is drawn and the effect
            // skipped.
            if (blur < 0.05)
            {
                dc.DrawImage(bitmap, interpolationMode: InterpolationMode.HighQualityCubic);
            }
            else
            {
                // Blur radius is in bitmap pixels; divide out the fit scale.
                if (_blurEffect is null)
                {
                    _blurEffect = new Vortice.Direct2D1.Effects.GaussianBlur(dc)
                    {
                        BorderMode = BorderMode.Soft,
                        Optimization = GaussianBlurOptimization.Quality,
                    };
                    // The input is set only when the effect is made; every place that replaces
                    // _thumb also drops the effect, so they stay in step.
                    _blurEffect.SetInput(0, bitmap, true);
                }
                // The effect blurs before the transform scales it, e.g. blur 6 at fit 2 needs
                // deviation 3 to look like 6 points.
                _blurEffect.StandardDeviation = (float)(blur / fit);
                using (var output = _blurEffect.Output)
                    dc.DrawImage(output, interpolationMode: InterpolationMode.HighQualityCubic);
            }
        }
        finally { dc.Transform = previous; }
    }

    private static void DrawTag(ID2D1DeviceContext dc, string text, double maxWidth, Func<CGSize, CGRect> place)
    {
        var format = Overlay.Draw.Format(10.5f, FontWeight.SemiBold);
        var size = CardLayout.TagSize(CardGraphics.LabelSize(text, format), maxWidth);
        var frame = place(size);
        Overlay.Draw.Fill(dc, frame, frame.Height / 2, Overlay.Draw.Black(0.55f));
        // The 16 points match the 8-point inset on each side; the width never falls below 1 for a
        // very narrow tag.
        using var layout = CardGraphics.Line(text, format, Math.Max(1, frame.Width - 16 + 0.5));
        CardGraphics.DrawLayout(dc, layout, new CGPoint(frame.X + 8, frame.Y + 2), Overlay.Draw.White());
    }

    private static void Scaled(ID2D1DeviceContext dc, CGRect frame, double scale, Action draw)
    {
        var previous = dc.Transform;
        var centre = new Vector2((float)frame.MidX, (float)frame.MidY);
        // Scales about the frame's centre so a button grows and shrinks in place.
        dc.Transform = Matrix3x2.CreateScale((float)scale, centre) * previous;
        try { draw(); }
        finally { dc.Transform = previous; }
    }

    private void DrawCircleButton(ID2D1DeviceContext dc, Element e, float alpha, double now)
    {
        var frame = FrameOf(e);
        var hovering = _hovered == e;
        Scaled(dc, frame, _scales[e].Value(now), () =>
        {
            var washAlpha = hovering ? 0.2f : 0.1f;
            Overlay.Draw.Circle(dc, frame.Center, frame.Width / 2, new Color4(washAlpha, washAlpha, washAlpha, alpha));
            // A hairline edge.
            Overlay.Draw.Stroke(dc, frame.InsetBy(0.25, 0.25), frame.Width / 2 - 0.25, Overlay.Draw.White(0.3f * alpha), 0.5f);

            var icon = e switch
            {
                Element.Reveal => CardGraphics.Icon.Folder,
                Element.Close => CardGraphics.Icon.Close,
                Element.Trash => CardGraphics.Icon.Trash,
                _ => _shareDone ? CardGraphics.Icon.Check : CardGraphics.Icon.Upload,
            };
            CardGraphics.DrawIcon(dc, icon, frame.Center, Overlay.Draw.White(alpha));

            // The share button fills like a download ring while the link is made.
            if (e == Element.Share && _shareProgress is { } p)
                Arc(dc, frame.Center, frame.Width / 2 - 1.5, -90, 360 * p, 2, Overlay.Draw.White(alpha));
        });
    }

    private void DrawPill(ID2D1DeviceContext dc, Element e, CGRect f, float alpha, double now)
    {
        var hovering = _hovered == e;
        Scaled(dc, f, _scales[e].Value(now), () =>
        {
            if (hovering)
                CardGraphics.DrawShadow(dc, f, f.Height / 2, 6,
                    0.3 * alpha, new CGPoint(0, 2), Scale);
            Overlay.Draw.Fill(dc, f, f.Height / 2, Overlay.Draw.White(alpha));

            var title = e == Element.Edit ? "Edit" : _copyTitle;
            var format = Overlay.Draw.Format(12f, FontWeight.Medium, align: TextAlignment.Center);
            using var layout = OverlayGraphics.Write.CreateTextLayout(title, format, (float)f.Width, (float)f.Height);
            var h = layout.Metrics.Height;
            CardGraphics.DrawLayout(dc, layout, new CGPoint(f.X, f.Y + (f.Height - h) / 2), new Color4(0.08f, 0.08f, 0.08f, alpha));
        });
    }

    /// A round-capped arc from `startDegrees`, sweeping `sweepDegrees` clockwise.
    private static void Arc(ID2D1DeviceContext dc, CGPoint centre, double radius, double startDegrees, double sweepDegrees, float width, Color4 colour)
    {
        using var brush = dc.CreateSolidColorBrush(colour);
        Vector2 At(double deg)
        {
            var a = deg * Math.PI / 180;
            return new Vector2((float)centre.X, (float)centre.Y) + new Vector2((float)(radius * Math.Cos(a)), (float)(radius * Math.Sin(a)));
        }
        using var round = OverlayGraphics.Factory.CreateStrokeStyle(new() { StartCap = CapStyle.Round, EndCap = CapStyle.Round });
        var c = new Vector2((float)centre.X, (float)centre.Y);
        // A near-full sweep would start and end at the same point, which an arc segment cannot
        // draw, so a whole circle is drawn.
        if (sweepDegrees >= 359.99) { dc.DrawEllipse(new Ellipse(c, (float)radius, (float)radius), brush, width, round); return; }
        using var geom = OverlayGraphics.Factory.CreatePathGeometry();
        using (var sink = geom.Open())
        {
            sink.BeginFigure(At(startDegrees), FigureBegin.Hollow);
            sink.AddArc(new ArcSegment(At(startDegrees + sweepDegrees), new((float)radius, (float)radius), 0,
                SweepDirection.Clockwise, sweepDegrees > 180 ? ArcSize.Large : ArcSize.Small));
            sink.EndFigure(FigureEnd.Open);
            sink.Close();
        }
        dc.DrawGeometry(geom, brush, width, round);
    }

    public enum Element
    {
        None = 0,
        Reveal = 1,
        Close = 2,
        Share = 3,
        Trash = 4,
        Edit = 5,
        Copy = 6,
    }
}
