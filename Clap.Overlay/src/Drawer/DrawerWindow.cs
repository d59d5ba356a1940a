/*
 * Shows recent captures as a strip of thumbnail tiles in a window along the top edge of a monitor.
 * Reveal drives how far the strip is open, creates any deferred tiles and starts a one-off
 * entrance fade that spreads outward from the visible centre. Pointer input goes first to the
 * PadView tree through _input, then to tile buttons, then to presses on a tile's picture (which
 * become a click or a drag-out), and otherwise to the shelf itself, which reports ShelfPull events
 * to its owner. DrawSurface paints the shelf band and its soft edge, the clipped tiles (including
 * ones still fading out), an empty message and finally the view tree, all through a gradient mask
 * while the strip is only partly shown. Tile actions go through CapturesDrawer.Host, and when no
 * SynchronizationContext was captured, posted and delayed work runs at once and scrolling jumps
 * straight to its target.
 */
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Cards;
using Clap.Overlay.Scratch;
using Clap.Platform;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Win32;
using MathColor4 = Vortice.Mathematics.Color4;
using static Clap.Overlay.Scratch.PadReadback;

namespace Clap.Overlay.Drawer;

public sealed partial class DrawerWindow : DrawnOverlay, IPadHost
{
    /// <summary>
    /// Win32 message ids handled in OnMessage; MA_NOACTIVATE is the WM_MOUSEACTIVATE reply that
    /// lets the click through without activating the window.
    /// </summary>
    const uint WM_ACTIVATE = 0x0006;
    const uint WM_SETTINGCHANGE = 0x001A;
    const uint WM_MOUSEACTIVATE = 0x0021;
    const uint WM_DISPLAYCHANGE = 0x007E;
    const nint MA_NOACTIVATE = 3;

    /// <summary>
    /// Captured on the constructing thread. When it is null, Post, AfterClosing and UiLater run
    /// their work inline and CanAnimate is false.
    /// </summary>
    readonly System.Threading.SynchronizationContext? _ui = System.Threading.SynchronizationContext.Current;
    /// <summary>
    /// Root of the view tree; its frame covers the whole strip and the grabber and PAD controls are
    /// added to it, so _input can route pointer events to them before the tiles see them.
    /// </summary>
    readonly PadView _root = new(default) { PassesThrough = true };
    readonly PadViewInput _input;
    readonly List<DrawerTile> _tiles = new();
    readonly List<string> _files;
    /// <summary>
    /// Starts true, so hover is paused from the first frame until the owner clears Moving.
    /// </summary>
    bool _moving = true;
    bool _scrolling;
    Tween _scrollTween = Tween.At(0);
    /// <summary>
    /// Tiles already taken out of _tiles but still drawn while they fade; Remove disposes them
    /// later.
    /// </summary>
    readonly List<DrawerTile> _leaving = new();
    PadView? _padControls;
    double _padControlsAlpha;
    (CGPoint Origin, bool Moved, List<(double T, double Y)> Samples)? _shelfPress;
    (DrawerTile Tile, CGPoint At, bool Dragging)? _tilePress;
    /// <summary>
    /// Bumped by each Wheel call; a delayed completion only finishes the scroll if no later wheel
    /// move has replaced it.
    /// </summary>
    int _moves;

    /// <summary>
    /// With tilesLater set, no thumbnails are made here; MakeTiles builds them once Reveal is first
    /// called with a positive amount.
    /// </summary>
    public DrawerWindow(MonitorInfo monitor, IReadOnlyList<string> files, bool tilesLater)
        : base(FrameFor(monitor), OverlayStyle.None, "Recent captures")
    {
        Monitor = monitor;
        _files = files.ToList();
        _input = new PadViewInput(_root);
        _root.Host = this;
        // The root is laid out in points, while the window itself is sized in pixels by FrameFor.
        _root.Frame = new CGRect(0, 0, SizeInPoints.Width, CapturesDrawerMaths.Height);
        Grabber = new DrawerGrabber { Frame = CapturesDrawerMaths.GrabberFrame(SizeInPoints.Width), ToScreenPoints = ScreenPoints };
        // Forwards through the property rather than copying the delegate, so a handler assigned
        // after construction still receives pulls.
        Grabber.OnPull = p => OnShelfPull?.Invoke(p);
        // The grabber stays invisible until Reveal raises its alpha near the end of the opening.
        Grabber.SetAlpha(0);
        _root.Add(Grabber);
        TilesPending = tilesLater;
        if (!tilesLater) AddTiles();
        // Pushes the initial Moving state to any tiles just made, pausing their hover.
        PauseHover();
        Dark = PadTheme.IsDark;
    }

    /// <summary>
    /// Height in points is scaled to pixels and rounded up; for example a drawer 161 points tall at
    /// scale 1.25 is 201.25, giving a 202-pixel window.
    /// </summary>
    public static CGRect FrameFor(MonitorInfo m) => new(m.Bounds.X, m.Bounds.Y, m.Bounds.Width,
        Math.Ceiling(CapturesDrawerMaths.Height * m.Scale));

    public MonitorInfo Monitor { get; }
    public IReadOnlyList<string> Files => _files;
    public IReadOnlyList<DrawerTile> Tiles => _tiles;
    /// <summary>0 tucked away, 1 fully open.</summary>
    public double Shown { get; private set; }
    /// <summary>Tiles have run their entrance.</summary>
    public bool Bloomed { get; private set; }
    /// <summary>The strip opens before the thumbnails are made; they arrive once it starts to show.</summary>
    public bool TilesPending { get; private set; }

    public Action? OnClose { get; set; }
    public Action<ShelfPull>? OnShelfPull { get; set; }
    public Func<string, bool>? OnOpenCapture { get; set; }
    /// <summary>Points, in the drawer's own, that belong to the controls beneath and so pass through.</summary>
    public Func<CGPoint, bool>? PassesToPad { get; set; }
    /// <summary>True while typing goes on in another window, so a click here doesn't take activation from it.</summary>
    public Func<bool>? KeysElsewhere { get; set; }
    /// <summary>Whether a window belongs to the shelf itself.</summary>
    public Func<nint, bool>? IsOwnWindow { get; set; }
    public Action? OnDisplayChanged { get; set; }
    public Action<uint>? OnKey { get; set; }

    public bool IgnoresMouseEvents { get; set; }
    /// <summary>
    /// When false, MouseMoved never turns a shelf press into a pull, so presses end as clicks.
    /// </summary>
    public bool PadEnabled { get => !Grabber.Hidden; set => Grabber.Hidden = !value; }
    /// <summary>Off when PAD is turned off.</summary>
    public DrawerGrabber Grabber { get; }
    public bool Dark { get; private set; }
    public void SetDark(bool dark)
    {
        // Avoids redrawing when the theme notice didn't change the mode.
        if (Dark == dark) return;
        Dark = dark;
        Invalidate();
    }
    public ScratchColor ShelfColour => PadTheme.Shelf(Dark);
    /// <summary>Held by the window while it's dragged, so the cursor can pass over tiles without hovering them.</summary>
    public bool Moving
    {
        get => _moving;
        // Any change re-applies the pause to every tile and redraws.
        set { if (_moving == value) return; _moving = value; PauseHover(); }
    }
    /// <summary>True while a wheel's scroll is settling.</summary>
    public bool Scrolling
    {
        get => _scrolling;
        // Change-only, so OnScrolling fires once when scrolling starts and once when it settles.
        private set { if (_scrolling == value) return; _scrolling = value; PauseHover(); OnScrolling?.Invoke(value); }
    }
    public Action<bool>? OnScrolling { get; set; }
    /// <summary>Tiles slide under a still cursor too, so without this each touching one would show its part in turn.</summary>
    void PauseHover()
    {
        // Hover is paused while either the window is being moved or a wheel scroll is settling.
        var paused = _moving || _scrolling;
        foreach (var t in _tiles) t.HoverPaused = paused;
        Invalidate();
    }

    /// <summary>The shelf's PAD controls, drawn over the strip.</summary>
    public PadView? PadControls
    {
        get => _padControls;
        set
        {
            // Replacing the controls detaches the old ones only if they are still children of the
            // root.
            if (ReferenceEquals(_padControls, value)) return;
            if (_padControls != null && ReferenceEquals(_padControls.Parent, _root)) _root.Remove(_padControls);
            _padControls = value;
            if (value != null)
            {
                _root.Add(value);
                value.SetAlpha(_padControlsAlpha);
                // The same 0.01 threshold that PadControlsAlpha uses to hide them.
                value.Hidden = _padControlsAlpha < 0.01;
                // Places the new controls with PadControlsOrigin for the current width.
                LayoutNow();
            }
            Invalidate();
        }
    }
    /// <summary>The controls hide once they're all but transparent.</summary>
    public double PadControlsAlpha
    {
        get => _padControlsAlpha;
        set
        {
            if (_padControlsAlpha == value) return;
            _padControlsAlpha = value;
            // Only touches the controls while they are still parented to the root.
            if (_padControls is { } c && ReferenceEquals(c.Parent, _root)) { c.SetAlpha(value); c.Hidden = value < 0.01; }
        }
    }

    /// <summary>Creates the thumbnails held back when the window opened.</summary>
    public void MakeTiles()
    {
        // Runs once; later calls, including the one at the start of every Insert, return here.
        if (!TilesPending) return;
        TilesPending = false;
        AddTiles();
        PauseHover();
        LayoutNow();
        // If the entrance already ran on an empty list, tiles made afterwards show at full opacity
        // without their own entrance.
        if (Bloomed) foreach (var t in _tiles) t.Fade = Tween.At(1);
        Invalidate();
    }

    void AddTiles()
    {
        // One x position per file, indexed in the same order as _files, which is also the order of
        // _tiles.
        var positions = CapturesDrawerMaths.Positions(SizeInPoints.Width, _files.Count);
        for (var i = 0; i < _files.Count; i++) _tiles.Add(MakeTile(_files[i], positions[i]));
        // All tiles are in the list before any load starts; each Load runs on its own and may
        // finish in any order.
        foreach (var t in _tiles) Load(t);
    }

    DrawerTile MakeTile(string path, double x) =>
        new(path, CapturesDrawer.Host.CanEdit(path), x);

    /// <summary>
    /// Requests the thumbnail at the tile's 220 by 140 point size in pixels, so at scale 1.5 it
    /// asks for 330 by 210. Failures are logged rather than thrown, since nothing awaits this
    /// method.
    /// </summary>
    async void Load(DrawerTile tile)
    {
        var scale = Scale;
        var iw = (int)Math.Ceiling(220 * scale);
        var ih = (int)Math.Ceiling(140 * scale);
        try
        {
            if (tile.IsVideo)
                Thumbnails.LengthAsync(tile.Path).ContinueWith(t => { if (t.Result is { } s) Post(() => { tile.Length = CardLayout.Duration(s); Invalidate(); }); }, TaskScheduler.Default);
            var cached = Thumbnails.Cached(tile.Path, iw, ih);
            // A cached picture is used directly; otherwise the load is awaited, or blocked on when
            // there is no UI context to resume on.
            var image = cached ?? (_ui == null ? Thumbnails.LoadAsync(tile.Path, iw, ih).GetAwaiter().GetResult() : await Thumbnails.LoadAsync(tile.Path, iw, ih));
            // The window may have closed, or the tile been removed, while the load was in flight.
            if (image == null || IsDisposed || !_tiles.Contains(tile)) return;
            // The last argument tells the tile whether the picture was freshly loaded rather than
            // taken from the cache.
            tile.SetPicture(CardGraphics.Bitmap(PadBitmaps.Resources, image, scale), image, scale, FrameClock.Now, cached is null);
            // Keeps frames coming until the tile's picture transition ends.
            AnimateUntil(tile.PictureEnd);
        }
        catch (Exception ex)
        {
            Log.Warn("drawer", "tile picture: " + ex.Message);
        }
    }

    /// <summary>Runs on the UI thread, unless the window has gone by then.</summary>
    void Post(Action a)
    {
        // Drops the action if the window was disposed before the posted callback ran.
        if (_ui != null) _ui.Post(_ => { if (!IsDisposed) a(); }, null);
        else a();
    }

    /// <summary>Runs on the UI thread after the current message, so the window can close first.</summary>
    void AfterClosing(Action a)
    {
        // Unlike Post, this skips the disposal check, because it is meant to run after the window
        // has closed.
        if (_ui != null) _ui.Post(_ => a(), null);
        else a();
    }
    public void Remove(DrawerTile tile)
    {
        // _tiles and _files are kept index-aligned, so one index removes both entries.
        var i = _tiles.IndexOf(tile);
        if (i < 0) return;
        _tiles.RemoveAt(i);
        _files.RemoveAt(i);
        var now = FrameClock.Now;
        var pos = CapturesDrawerMaths.Positions(SizeInPoints.Width, _tiles.Count);
        // The remaining tiles slide into the positions for the smaller count.
        for (var k = 0; k < _tiles.Count; k++) _tiles[k].MoveTo(pos[k], now, true);
        // The removed tile stays drawable in _leaving while it fades out over 0.32 s (instantly
        // under reduced motion).
        _leaving.Add(tile);
        tile.Fade = tile.Fade.Retarget(now, 0, Motion.Reduced ? 0 : 0.32, CapturesDrawerMaths.RearrangeCurve);
        AnimateUntil(now + 0.32);
        // Disposal waits 0.37 s, just past the fade, and then clamps the scroll because the strip
        // is now narrower.
        UiLater(0.37, () =>
        {
            _leaving.Remove(tile);
            tile.Dispose();
            ClampScroll();
        });
    }

    /// <summary>A capture made while the shelf is open goes at the front, sliding the rest along.</summary>
    public void Insert(string path)
    {
        // Deferred tiles must be made from the old file list first; inserting the path before this
        // would make AddTiles create a tile for it as well.
        MakeTiles();
        var now = FrameClock.Now;
        _files.Insert(0, path);
        // Positions for the new count; the new tile takes position 0 and every existing tile moves
        // up by one index.
        var pos = CapturesDrawerMaths.Positions(SizeInPoints.Width, _files.Count);
        var tile = MakeTile(path, pos[0]);
        tile.Fade = Motion.Reduced ? Tween.At(1)
            : new Tween(0, 1, now, 0.32, CapturesDrawerMaths.RearrangeCurve);
        // PauseHover isn't called here, so the new tile copies the current pause state itself.
        tile.HoverPaused = _moving || _scrolling;
        _tiles.Insert(0, tile);
        Load(tile);
        // Starts at 1 because the new tile was already created at its position.
        for (var k = 1; k < _tiles.Count; k++) _tiles[k].MoveTo(pos[k], now, true);
        AnimateUntil(now + 0.32);
        Invalidate();
    }

    /// <summary>
    /// Re-applies every width-dependent frame after a size change, moving tiles with false where
    /// Remove and Insert pass true, then clamps the scroll to the new room.
    /// </summary>
    public void LayoutNow()
    {
        var w = SizeInPoints.Width;
        _root.Frame = new CGRect(0, 0, w, CapturesDrawerMaths.Height);
        Grabber.Frame = CapturesDrawerMaths.GrabberFrame(w);
        if (_padControls is { } c && ReferenceEquals(c.Parent, _root))
            c.Frame = new CGRect(CapturesDrawerMaths.PadControlsOrigin(w, c.Frame.Size), c.Frame.Size);
        var pos = CapturesDrawerMaths.Positions(w, _tiles.Count);
        for (var i = 0; i < _tiles.Count; i++) _tiles[i].MoveTo(pos[i], FrameClock.Now, false);
        ClampScroll();
        Invalidate();
    }

    /// <summary>
    /// p is the opening amount from 0 to 1. Once fully open and bloomed, further calls at 1 do
    /// nothing.
    /// </summary>
    public void Reveal(double p)
    {
        if (p >= 1 && Shown >= 1 && Bloomed) return;
        if (p > 0) MakeTiles();
        Shown = p;
        // The grabber is invisible below 0.75 and reaches full alpha at 1.
        Grabber.SetAlpha(CapturesDrawerMaths.Smoothstep(0.75, 1, p));
        // The entrance starts once the strip is a fifth open, and only once per opening.
        if (p >= 0.2 && !Bloomed) Bloom();
        // Closing to almost nothing re-arms the entrance, so the next opening blooms again.
        if (p <= 0.01 && Bloomed) Bloomed = false;
        Invalidate();
    }

    /// <summary>True while the strip is still being revealed, and so drawn through a mask.</summary>
    public bool Masked => Shown < 1;

    void Bloom()
    {
        Bloomed = true;
        var now = FrameClock.Now;
        // Centre of the visible part of the strip in strip coordinates, including the current
        // scroll.
        var centre = _scroll + SizeInPoints.Width / 2;
        var end = now;
        foreach (var t in _tiles)
        {
            // Delay comes from how far the tile's centre (X plus half its 220-point width) is from
            // the visible centre.
            var d = CapturesDrawerMaths.BloomDelay(t.X + 110, centre);
            t.Fade = Motion.Reduced ? Tween.At(1)
                : new Tween(0, 1, now + d, 0.38, CapturesDrawerMaths.BloomCurve);
            // Tracks the latest fade end so animation runs until the last tile has appeared.
            end = Math.Max(end, t.Fade.End);
        }
        AnimateUntil(end);
    }

    /// <summary>Each tile's fade start, for checking the wave passes from the centre outwards.</summary>
    public IReadOnlyList<double> BloomStarts => _tiles.Select(t => t.Fade.Start).ToArray();

    public void FadeOut()
    {
        var now = FrameClock.Now;
        // Retargets from each tile's current opacity, so a half-bloomed tile fades from where it
        // is.
        foreach (var t in _tiles) t.Fade = t.Fade.Retarget(now, 0, 0.14, TimingCurve.EaseIn);
        AnimateUntil(now + 0.14);
    }

    double _scroll;
    public double ScrollOffset => _scroll;
    /// <summary>
    /// How far the strip can scroll; zero when all tiles fit in the window.
    /// </summary>
    public double ScrollRoom => Math.Max(CapturesDrawerMaths.StripWidth(SizeInPoints.Width, _tiles.Count) - SizeInPoints.Width, 0);
    /// <summary>Wheel clicks land where stopped; the strip settles toward them rather than jumping a full stride per click.</summary>
    public double? Heading { get; private set; }

    /// <summary>
    /// WheelTarget returns null when the wheel can't move the strip. Successive clicks build on
    /// Heading, the previous target, rather than on the position partway through the animation.
    /// </summary>
    public void Wheel(double lines)
    {
        if (CapturesDrawerMaths.WheelTarget(Heading, _scroll, lines, ScrollRoom) is not { } to) return;
        Heading = to;
        var move = ++_moves;
        Scrolling = true;
        var now = FrameClock.Now;
        _scrollTween = Motion.Reduced ? Tween.At(to)
            : new Tween(_scroll, to, now, 0.24, CapturesDrawerMaths.RearrangeCurve);
        // Under reduced motion the offset jumps at once instead of waiting for the delay.
        if (Motion.Reduced) _scroll = to;
        AnimateUntil(now + 0.24);
        // Without a UI context no frames or delays would run, so the scroll finishes immediately.
        if (!CanAnimate) { _scroll = to; _scrollTween = Tween.At(to); Scrolling = false; return; }
        // Fires when the 0.24 s tween should be done; if another wheel move came in meanwhile,
        // _moves has changed and this one does nothing.
        UiDelay.After(Motion.Reduced ? 0 : 0.24, () =>
        {
            if (IsDisposed || _moves != move) return;
            _scroll = to;
            Heading = null;
            Scrolling = false;
        });
    }

    public bool TakesMouseAt(CGPoint p) => HitTest(p);

    /// <summary>
    /// Renders the window off-screen into a bitmap of its pixel size, at least 1 by 1, and reads it
    /// back.
    /// </summary>
    public BgraImage Snapshot(double? at = null)
    {
        var w = Math.Max(1, (int)Math.Ceiling(Frame.Width));
        var h = Math.Max(1, (int)Math.Ceiling(Frame.Height));
        using var dc = OverlayGraphics.D2DDevice.CreateDeviceContext(DeviceContextOptions.None);
        // 96 times the scale makes one point equal Scale pixels, the same mapping as on screen.
        var dpi = (float)(96 * Scale);
        var props = new BitmapProperties1(new PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), dpi, dpi,
            BitmapOptions.Target);
        using var target = dc.CreateBitmap(new SizeI(w, h), IntPtr.Zero, 0, props);
        dc.Target = target;
        dc.Dpi = new Size(dpi, dpi);
        dc.BeginDraw();
        dc.Clear(new MathColor4(0, 0, 0, 0));
        // By default draws 10 seconds ahead, so every running fade, slide and scroll appears
        // finished.
        DrawAt(dc, at ?? FrameClock.Now + 10);
        dc.EndDraw();
        dc.Target = null;
        return Read(dc, target, w, h);
    }

    /// <summary>
    /// Only caps the offset at ScrollRoom; it also stops any tween so the strip doesn't animate
    /// past the new limit.
    /// </summary>
    void ClampScroll()
    {
        var max = ScrollRoom;
        if (_scroll > max) { _scroll = max; _scrollTween = Tween.At(max); }
    }

    bool CanAnimate => _ui != null;
    IDisposable? UiLater(double seconds, Action a)
    {
        if (_ui == null) { a(); return null; }
        // Returns a handle to the pending delay, or null when the action has already run inline.
        return UiDelay.After(seconds, () => { if (!IsDisposed) a(); });
    }

    protected override void DrawSurface(ID2D1DeviceContext dc)
    {
        var now = Now;
        // The scroll offset is advanced here on each frame, even when the strip is hidden below.
        if (!_scrollTween.Done(now)) _scroll = _scrollTween.Value(now);
        var w = (float)SizeInPoints.Width;
        var h = (float)CapturesDrawerMaths.Height;
        if (Shown <= 0.0005) return;
        ID2D1Layer? maskLayer = null;
        ID2D1LinearGradientBrush? opacity = null;
        // While partly shown, everything is drawn into a layer whose opacity comes from a vertical
        // gradient centred on MaskMiddle(Shown) and stretching Reach on either side.
        if (Masked)
        {
            var tuck = CapturesDrawerMaths.MaskMiddle(Shown);
            // Static, so it is created once and shared by every drawer window; only the alpha of
            // the black stops matters for an opacity mask.
            _maskStops ??= MakeStops(dc, new ScratchColor(0, 0, 0, 1));
            var go = dc.CreateLinearGradientBrush(
                new LinearGradientBrushProperties { StartPoint = new Vector2(0, (float)(tuck - CapturesDrawerMaths.Reach)), EndPoint = new Vector2(0, (float)(tuck + CapturesDrawerMaths.Reach)) }, _maskStops!);
            maskLayer = dc.CreateLayer((Size?)null);
            // Nothing below the gradient's end can show, so the layer bounds stop there, kept at
            // least 1 tall.
            var bottom = (float)Math.Clamp(tuck + CapturesDrawerMaths.Reach, 0, h);
            dc.PushLayer(new LayerParameters1 { ContentBounds = new Rect(0, 0, w, Math.Max(bottom, 1)), MaskTransform = Matrix3x2.Identity, Opacity = 1, OpacityBrush = go }, maskLayer);
            opacity = go;
        }
        try
        {
            // top is the solid band's height and blue the soft edge's height beneath it.
            var (top, blue) = Fade(dc);
            using (var fill = dc.CreateSolidColorBrush(PadTheme.ToColor4(ShelfColour, 1)))
                dc.FillRectangle(new Rect(0, 0, w, (float)top), fill);
            // Shifts the one-column bitmap to start at the band's bottom edge.
            _fadeBrush!.Transform = Matrix3x2.CreateTranslation(0, (float)top);
            dc.FillRectangle(new Rect(0, (float)top, w, (float)blue), _fadeBrush);
            // Limits drawing to the tile row, from y 10 to 150.
            dc.PushAxisAlignedClip(new Rect(0, 10, w, 140), AntialiasMode.Aliased);
            foreach (var t in _tiles.Concat(_leaving))
            {
                // Leaving tiles are drawn too; any tile whose 220-point width is wholly outside
                // the window is skipped.
                var x = t.DrawnX(now) - _scroll;
                if (x > w || x + 220 < 0) continue;
                t.Draw(dc, new CGPoint(x, 10), now, Scale);
            }
            dc.PopAxisAlignedClip();
            // Matches EmptyShown. The message fades in between 30% and full opening and is centred
            // in the tile row.
            if (_files.Count == 0 && !TilesPending)
            {
                var e = CapturesDrawerMaths.Smoothstep(0.3, 1, Shown);
                var fmt = Overlay.Draw.Format(13, FontWeight.Medium, "Segoe UI Variable Text", TextAlignment.Leading);
                var size = Overlay.Draw.Measure("No captures yet", fmt, 10000);
                var colour = Dark ? PadColors.White(0.55) : PadColors.Black(0.5);
                Overlay.Draw.Text(dc, "No captures yet", fmt, new CGPoint(CGMath.Rounded((w - size.Width) / 2), CGMath.Rounded(10 + (140 - size.Height) / 2)),
                    colour, 10000, (float)e);
            }
            // The view tree draws last, over the tiles.
            _root.Draw(new PadGraphics(dc, Dark, Scale, now));
        }
        finally
        {
            // Pops the layer even if drawing threw, keeping the context's layer stack balanced.
            if (maskLayer != null)
            {
                dc.PopLayer();
                maskLayer.Dispose();
                opacity!.Dispose();
            }
        }
    }

    /// <summary>
    /// Cached between frames; the fade bitmap and brush are keyed by _fadeFor.
    /// </summary>
    static ID2D1GradientStopCollection? _maskStops;
    ID2D1Bitmap1? _fade;
    ID2D1BitmapBrush1? _fadeBrush;
    (ScratchColor, double) _fadeFor;
    const int FadeTile = 256;

    /// <summary>
    /// The shelf's solid band down to the tiles' lower edge, and below it the shelf's soft edge
    /// down to where the row meets the pane: the shelf colour fading out on the blurred curve, as
    /// a brush one column wide that the fill repeats across. The brush is made again only when
    /// the colour changes.
    /// </summary>
    unsafe (double Top, double Blue) Fade(ID2D1DeviceContext dc)
    {
        // The solid band runs down to Edge minus the soft edge's height, and the soft edge fills
        // the rest down to Edge.
        double blue = CapturesDrawerMaths.EdgeBelow, top = CapturesDrawerMaths.Edge - blue;
        var colour = ShelfColour;
        // Reuses the brush unless the shelf colour or edge height changed.
        if (_fadeBrush is not null && _fadeFor == (colour, blue)) return (top, blue);
        _fadeBrush?.Dispose();
        _fade?.Dispose();
        // Premultiplied BGRA, one pixel a row, from opaque at the top to clear at the bottom.
        var pixels = new byte[FadeTile * 4];
        for (var y = 0; y < FadeTile; y++)
        {
            // Samples the curve at pixel centres, so row 0 uses 0.5 / 256 and row 255 uses 255.5 /
            // 256.
            var a = ColourFade.At((y + 0.5) / FadeTile) * colour.A;
            pixels[y * 4 + 0] = (byte)Math.Round(255 * colour.B * a);
            pixels[y * 4 + 1] = (byte)Math.Round(255 * colour.G * a);
            pixels[y * 4 + 2] = (byte)Math.Round(255 * colour.R * a);
            pixels[y * 4 + 3] = (byte)Math.Round(255 * a);
        }
        // The vertical DPI makes the tile exactly `blue` points tall.
        var props = new BitmapProperties1(new PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), 96, (float)(96 * FadeTile / blue), BitmapOptions.None);
        fixed (byte* p = pixels)
            _fade = dc.CreateBitmap(new SizeI(1, FadeTile), (nint)p, 4, props);
        // Wrapping in x repeats the column across the full width; clamping in y holds the end rows
        // beyond the bitmap.
        _fadeBrush = dc.CreateBitmapBrush(_fade, new BitmapBrushProperties1
        {
            ExtendModeX = ExtendMode.Wrap,
            ExtendModeY = ExtendMode.Clamp,
            InterpolationMode = InterpolationMode.Linear,
        });
        _fadeFor = (colour, blue);
        return (top, blue);
    }

    /// <summary>
    /// Builds 48 stops along ColourFade, multiplying the colour's alpha by each stop's value.
    /// </summary>
    static ID2D1GradientStopCollection MakeStops(ID2D1DeviceContext dc, ScratchColor c) =>
        dc.CreateGradientStopCollection(ColourFade.Stops(48).Select(s =>
            new GradientStop { Position = (float)s.Item1, Color = new MathColor4((float)c.R, (float)c.G, (float)c.B, (float)(c.A * s.Item2)) }).ToArray());

    /// <summary>
    /// Same test DrawSurface uses to decide whether to draw the empty message.
    /// </summary>
    public bool EmptyShown => _files.Count == 0 && !TilesPending;

    /// <summary>A point in the drawer, in points on the screen.</summary>
    CGPoint ScreenPoints(CGPoint p) => new(Frame.X / Scale + p.X, Frame.Y / Scale + p.Y);

    protected override bool HitTest(CGPoint p)
    {
        // Returning false lets the click go to whatever lies under the drawer.
        if (IgnoresMouseEvents) return false;
        if (PassesToPad?.Invoke(p) == true) return false;
        return true;
    }

    public (DrawerTile? Tile, TilePart Part) TileAt(CGPoint p)
    {
        // Only the tile row, from y 10 to 150, can contain a tile.
        if (p.Y < 10 || p.Y > 150) return (null, TilePart.None);
        var now = FrameClock.Now;
        foreach (var t in _tiles)
        {
            // Converts to tile-local coordinates by adding the scroll and subtracting the tile's
            // drawn position; the first tile in list order that claims the point wins, and leaving
            // tiles are never hit.
            var local = new CGPoint(p.X + _scroll - t.DrawnX(now), p.Y - 10);
            var part = t.PartAt(local);
            if (part != TilePart.None) return (t, part);
        }
        return (null, TilePart.None);
    }

    /// <summary>
    /// Uses the tile's X rather than its drawn position, so it describes where the tile is headed.
    /// </summary>
    public CGRect TileFrame(DrawerTile t) => new(t.X - _scroll, 10, 220, 140);

    static PadMouse Pad(OverlayMouse m) => new(m.Point, m.Button, m.Shift, m.Ctrl, m.Alt, m.Clicks);
    protected override void OnMouseMove(OverlayMouse m) => MouseMoved(Pad(m));
    protected override void OnMouseDown(OverlayMouse m) => MouseDown(Pad(m));
    protected override void OnMouseUp(OverlayMouse m) => MouseUp(Pad(m));
    protected override void OnMouseLeave() => MouseLeft();
    /// <summary>
    /// A Button value of 4 negates the delta before it reaches Wheel.
    /// </summary>
    protected override void OnMouseWheel(OverlayMouse m) { if (m.Button == 4) Wheel(-m.WheelDelta); else Wheel(m.WheelDelta); }
    protected override void OnKeyDown(uint vk, bool repeat) => OnKey?.Invoke(vk);

    public void MouseMoved(PadMouse m)
    {
        // Order matters: a captured view drag comes first, then a shelf press, then a tile press,
        // and only then hover.
        if (_input.PressedView != null) { _input.Drag(m); return; }
        if (_shelfPress is (var origin, var moved, var samples))
        {
            var offset = m.Point.Y - origin.Y;
            var now = FrameClock.Now;
            // Samples are kept in screen points, so they stay comparable if the window's frame
            // changes during the pull.
            samples.Add((now, ScreenPoints(m.Point).Y));
            // Keeps only the last 0.1 s of samples for the release velocity.
            samples.RemoveAll(s => now - s.T > 0.1);
            // A press becomes a pull after 4 points of travel, and only while PAD is enabled; once
            // moved it stays moved.
            if (!moved && Math.Abs(offset) > 4 && PadEnabled) moved = true;
            _shelfPress = (origin, moved, samples);
            if (moved) OnShelfPull?.Invoke(new ShelfPull.Moved(offset));
            return;
        }
        if (_tilePress is (var pressed, var at, var dragging))
        {
            // A picture press becomes a drag after 4 points, and only while the primary button is
            // still down.
            if (!dragging && at.DistanceTo(m.Point) > 4 && PadNative.PrimaryButtonDown())
            {
                _tilePress = (pressed, at, true);
                DragOut(pressed, at);
            }
            return;
        }
        var overView = _input.Move(m);
        // Tiles are only hit-tested when no view is under the pointer.
        var (d, dp) = overView ? (null, TilePart.None) : TileAt(m.Point);
        var now2 = FrameClock.Now;
        foreach (var t in _tiles)
        {
            var inside = ReferenceEquals(t, d);
            t.PointerInside = inside;
            if (!t.HoverPaused) t.SetHover(inside, now2);
            // A part only becomes hot for a hovered tile, and never for the picture itself.
            var part = inside && t.Hovered && dp is not (TilePart.None or TilePart.Picture)
                ? dp
                : TilePart.None;
            if (t.Hot != part) t.Hot = part;
            AnimateUntil(t.HoverEnd);
        }
        if (!overView) Cursor = d != null ? StandardCursors.Hand : StandardCursors.Arrow;
        Invalidate();
    }

    public void MouseLeft()
    {
        _input.Leave();
        var now = FrameClock.Now;
        foreach (var t in _tiles) { t.PointerInside = false; t.SetHover(false, now); AnimateUntil(t.HoverEnd); }
        Invalidate();
    }

    public void MouseDown(PadMouse m)
    {
        // Only the primary button is handled.
        if (m.Button != 0) return;
        if (_input.Down(m)) { Invalidate(); return; }
        var (tile, part) = TileAt(m.Point);
        // A tile button is only marked pressed here; MouseUp performs it if released over the same
        // part.
        if (tile != null && part is not (TilePart.None or TilePart.Picture))
        {
            tile.Pressed = part;
            tile.Hot = part;
            Invalidate();
            return;
        }
        // A picture press waits to become a click or a drag; any other press starts a shelf press
        // with its first sample.
        if (tile != null) { _tilePress = (tile, m.Point, false); return; }
        _shelfPress = (m.Point, false, new() { (FrameClock.Now, ScreenPoints(m.Point).Y) });
    }

    public void MouseUp(PadMouse m)
    {
        if (m.Button != 0) return;
        if (_input.Up(m)) { Invalidate(); return; }
        // Looks for a tile button pressed in MouseDown.
        var pressed = _tiles.FirstOrDefault(t => t.Pressed != TilePart.None);
        if (pressed != null && pressed.Pressed != TilePart.None)
        {
            var part = pressed.Pressed;
            pressed.Pressed = TilePart.None;
            var (t, p) = TileAt(m.Point);
            // The action runs only if released over the same tile and the same part.
            if (ReferenceEquals(t, pressed) && p == part) Perform(pressed, part);
            Invalidate();
            return;
        }
        if (_tilePress is (var tile2, var grabbed, var dragging))
        {
            _tilePress = null;
            // A picture click only opens the capture if no drag began and the release is still on
            // that tile.
            if (!dragging && ReferenceEquals(TileAt(m.Point).Tile, tile2))
                Perform(tile2, TilePart.Picture);
            return;
        }
        if (_shelfPress is (var shelfPoint, var moved, var samples))
        {
            _shelfPress = null;
            // A pull ends with the velocity from its recent samples; a press that never moved is
            // reported as a click.
            if (moved) OnShelfPull?.Invoke(new ShelfPull.Ended(CapturesDrawerMaths.Velocity(samples)));
            else OnShelfPull?.Invoke(new ShelfPull.Click());
        }
    }

    public void Perform(DrawerTile tile, TilePart part)
    {
        var host = CapturesDrawer.Host;
        var path = tile.Path;
        switch (part)
        {
            case TilePart.Picture:
                // The shelf's own embedded viewer: switching captures within it is what keeps the shelf open underneath.
                if (OnOpenCapture?.Invoke(path) == true) return;
                OnClose?.Invoke();
                // The host call waits until after the current message, once the drawer has closed.
                AfterClosing(() => host.Open(path));
                break;
            case TilePart.Edit:
                OnClose?.Invoke();
                AfterClosing(() => host.Edit(path));
                break;
            case TilePart.Reveal:
                host.Reveal(path);
                OnClose?.Invoke();
                break;
            case TilePart.Copy:
                host.Copy(path);
                // The copied state lasts 1.2 s, and frames run a little past it.
                tile.CopiedUntil = FrameClock.Now + 1.2;
                AnimateUntil(tile.CopiedUntil + 0.05);
                break;
            case TilePart.Trash:
                // On failure a notice is shown and the tile stays, returning before the redraw.
                if (!host.Recycle(path)) { host.Notice("Couldn’t move it to the Recycle Bin", System.IO.Path.GetFileName(path)); return; }
                host.Removed(path);
                Remove(tile);
                break;
            case TilePart.Share:
                Share(tile);
                break;
        }
        Invalidate();
    }

    /// <summary>Uploads the capture, its ring filling with the real progress.</summary>
    async void Share(DrawerTile tile)
    {
        // A second share of the same tile is ignored while one is running.
        if (tile.Sharing) return;
        tile.Sharing = true;
        tile.ShareProgress = 0;
        Invalidate();
        bool ok;
        try
        {
            // Progress reports may arrive off the UI thread, so they are posted back before
            // touching the tile.
            ok = await CapturesDrawer.Host.Share(tile.Path, p => Post(() => { tile.ShareProgress = p; Invalidate(); }));
        }
        catch (Exception ex)
        {
            Log.Warn("drawer", "share: " + ex.Message);
            ok = false;
        }
        // Success or failure both clear the progress; only success shows the check for 1.5 s.
        tile.Sharing = false;
        tile.ShareProgress = null;
        if (ok)
        {
            tile.ShareCheckUntil = FrameClock.Now + 1.5;
            AnimateUntil(tile.ShareCheckUntil + 0.05);
        }
        Invalidate();
    }

    /// <summary>Drags the capture's file out of the shelf to wherever it's dropped.</summary>
    void DragOut(DrawerTile tile, CGPoint grabbedAt)
    {
        tile.SetHover(false, FrameClock.Now);
        Invalidate();
        // With no file on disk there is nothing to drag, and the press stays marked as dragging
        // until release.
        if (!System.IO.File.Exists(tile.Path)) return;
        // Releases the window's mouse capture before the drag is run.
        PInvoke.ReleaseCapture();
        var origin = TileFrame(tile).Origin;
        // Where the tile was grabbed, relative to its frame, converted to pixels for the drag
        // image.
        var anchor = new CGPoint((grabbedAt.X - origin.X) * Scale, (grabbedAt.Y - origin.Y) * Scale);
        try
        {
            Cards.CardDrag.Run(tile.Path, tile.DragImage(Scale), anchor);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException or System.IO.IOException)
        {
            Log.Warn("drawer", "drag out: " + ex.Message);
        }
        // Cleared once the drag call returns, so the later release isn't read as a click.
        _tilePress = null;
    }

    /// <summary>Test pointer input, in points within the drawer, through the real path.</summary>
    public void Simulate(string kind, CGPoint p, int clicks = 1, double wheel = 0)
    {
        // Always the primary button with no modifiers; wheel uses its own amount.
        var m = new PadMouse(p, 0, false, false, false, clicks);
        switch (kind)
        {
            case "move": MouseMoved(m); return;
            case "down": MouseDown(m); return;
            case "up": MouseUp(m); return;
            case "leave": MouseLeft(); return;
            case "wheel": Wheel(wheel); return;
            default: throw new ArgumentException("unknown pointer event " + kind);
        }
    }

    /// <summary>
    /// Returning null leaves a message to default handling.
    /// </summary>
    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        switch (msg)
        {
            case WM_MOUSEACTIVATE:
                if (KeysElsewhere?.Invoke() == true) return MA_NOACTIVATE;
                break;
            case WM_ACTIVATE:
                // A low word of zero in wParam means the window is losing activation; lParam is
                // the window gaining it.
                if ((wParam & 0xFFFF) == 0) Deactivated(lParam);
                break;
            case WM_DISPLAYCHANGE:
                // Display and settings changes are posted so they run after the current message.
                Post(() => OnDisplayChanged?.Invoke());
                break;
            case WM_SETTINGCHANGE:
                Post(() => SetDark(PadTheme.IsDark));
                break;
        }
        return null;
    }

    /// <summary>Called when the window loses activation, with the window that takes it.</summary>
    public Action<nint>? OnDeactivate { get; set; }

    void Deactivated(nint other) => OnDeactivate?.Invoke(other);

    nint IPadHost.Handle => Handle;
    /// <summary>
    /// Returns screen pixels, unlike ScreenPoints, which returns screen points.
    /// </summary>
    CGPoint IPadHost.ToScreen(CGPoint p) => new(Frame.X + p.X * Scale, Frame.Y + p.Y * Scale);

    public override void Dispose()
    {
        // Leaving tiles are disposed here too, since their delayed disposal may not have run yet.
        foreach (var t in _tiles.Concat(_leaving)) t.Dispose();
        _tiles.Clear();
        _leaving.Clear();
        _fadeBrush?.Dispose();
        _fade?.Dispose();
        _fadeBrush = null;
        _fade = null;
        base.Dispose();
    }
}
