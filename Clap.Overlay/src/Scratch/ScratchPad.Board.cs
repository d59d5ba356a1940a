using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Cards;
using Clap.Overlay.Drawer;
using Clap.Platform;
using Vortice.Direct2D1;
using Windows.Win32;
using static Clap.Platform.Log;

namespace Clap.Overlay.Scratch;

public sealed class ScratchPad : ScratchBoard
{
    public static ScratchPad? Instance => _instance;
    private static ScratchPad? _instance;
    public static ScratchPad Shared => _instance ??=
        new ScratchPad(new ScratchStore(null, WicScratchImageCodec.Shared));

    public static ScratchPad ForTests(string folder, bool shared = false)
    {
        var pad = new ScratchPad(new ScratchStore(folder, WicScratchImageCodec.Shared));
        if (shared) _instance = pad;
        return pad;
    }
    public static void ResetShared()
    {
        _instance?.Window.Dispose();
        _instance = null;
    }

    /// <summary>
    /// Which way it opened, for the analytics. "pull" means you pulled the drawer out; otherwise
    /// it's whatever <see cref="Toggle"/> was called with.
    /// </summary>
    public string OpenedVia { get; set; } = "pull";

    private ScratchDocument _document;
    private ScratchDocument _saved;
    public ScratchDocument Document => _document;

    private PadWindow _window = null!;
    public PadWindow Window => _window;

    public override IPadHost Host => _window;

    /// <summary>
    /// The drawer this pad is attached to, while one is. Null once the pad has been detached.
    /// </summary>
    public CapturesDrawer? Drawer { get; private set; }

    /// <summary>How much of the pad has travelled in, 0 hidden–1 on the screen.</summary>
    public double Shown { get; private set; }

    /// <summary>Whether the pad's open, as far as its own controls are concerned.</summary>
    public bool IsOpen { get; private set; }

    private PadTimer? _saveWork;
    private bool _viewportSaved = true;  // centre and zoom, when they haven't changed since the last save

    private ScratchPad(ScratchStore store) : this(store, store.Load()) { }

    private ScratchPad(ScratchStore store, (ScratchDocument Document, ScratchLoaded Kind) loaded)
        : base(new ScratchEditor(loaded.Document.Items, Fonts), store)
    {
        var (document, kind) = loaded;
        _document = document;
        _saved = document;
        if (kind.Kind == ScratchLoadedKind.Newer)
            Error("pad", $"scratch pad: pad.json is from a newer Clap (format {kind.Version}); " +
                         "kept aside, starting afresh");
        if (kind.Kind == ScratchLoadedKind.Unreadable)
            Error("pad", "scratch pad: pad.json couldn't be read; kept aside");
        // The asset sweep is given the loaded document's assets, the ones it still refers to.
        store.SweepAssets(document.Assets);

        MakeParts(ScratchChrome.Kind.Pad);
        var monitor = Monitors.UnderPointer();
        _window = new PadWindow(this, monitor.Bounds);
        ScratchCursors.Scale = Window.Scale;

        if (ScratchTools.FromRaw(document.Tool) is { } tool)
            Tool = tool;
        if (Tool.IsShape) LastShape = Tool;
        if (Tool.Kind != null) LastDrawingTool = Tool;

        Canvas.SetSize(Window.SizeInPoints);
        Chrome.Layout(Canvas.Bounds, Canvas.TopInset);
        Match(PadTheme.IsDark);
        Canvas.Sync();
        Canvas.SetViewport(document.Viewport.Center, document.Viewport.Zoom);
        // Setting the viewport during construction counts as a move; this marks the loaded
        // viewport as already saved so opening alone doesn't cause a write.
        _viewportSaved = true;
        Chrome.Refresh();
    }

    /// <summary>
    /// Puts the pad beside the drawer: the same monitor, borrowing its appearance from it.
    /// Calling it again with the drawer already attached only refreshes the fit and the look.
    /// </summary>
    public void Attach(CapturesDrawer drawer)
    {
        // Measured before Drawer is replaced, so it means the same drawer was already attached and
        // the pad's window is showing.
        bool kept = Drawer == drawer && Window.IsOnScreen;
        Drawer = drawer;
        Fit(drawer.Monitor);
        Match(drawer.Window.Dark);
        ShelfChanged(drawer.ShelfIsShown);
        // Fit, theme and shelf have been refreshed above; the reveal reset and window ownership
        // below run only for a new attachment.
        if (kept) return;  // still the same drawer — no need to start the controls over
        Chrome.ShelfReveal = null;
        Chrome.PlaceHint();
        Reveal(0);
        if (drawer.Window.IsOnScreen)
        {
            // Owning the pad by the drawer window keeps it stacked with the drawer; the drawer is
            // then raised so it stays above the pad, which is shown without taking focus.
            PadNative.SetOwner(drawer.Window.Handle, Window.Handle);
            Window.ShowNoActivate();
            drawer.Window.BringToTop();
            Window.StartDropTarget();
        }
        Chrome.Refresh();
    }

    /// <summary>
    /// Keeps the pad over `monitor`. With a drawer attached on another monitor, leave it be.
    /// </summary>
    public void Fit(MonitorInfo monitor)
    {
        // A pad attached to a drawer follows that drawer's monitor; a request for any other
        // monitor is ignored.
        if (Drawer != null && Drawer.Monitor.DeviceName != monitor.DeviceName) return;
        if (Window.Frame != monitor.Bounds)
        {
            Window.SetFrame(monitor.Bounds);
            ScratchCursors.Scale = Window.Scale;
        }
        Canvas.SetSize(Window.SizeInPoints);
        Chrome.Layout(Canvas.Bounds, Canvas.TopInset);
    }

    /// <summary>
    /// Whether the canvas is held back while the pad is still coming in beside a drawer.
    /// </summary>
    public override bool HoldsCanvas => HoldsWhileRevealing && Shown < 1 && Drawer != null;

    /// <summary>
    /// Where the reveal's edge is right now, and how far the gradient below it has faded in.
    /// </summary>
    public (double Middle, double Film) RevealEdge { get; private set; }

    public void Reveal(double q)
    {
        double was = Shown;
        Shown = q;
        // Anything from 1 up counts as fully in; the canvas is settled only on the step that
        // crosses to 1, not on every later call.
        if (q >= 1)
        {
            // Fully in: it stops holding the screen back.
            if (was < 1)
            {
                SettleCanvas();
                if (Drawer is { } opened) opened.Window.PadControlsAlpha = 1;
            }
            Invalidate();
            return;
        }
        // With the shelf panel apart the reveal starts from the top, with a gradient twice the
        // reach below its edge; otherwise it runs in from the drawer's edge.
        bool apart = Drawer?.ShelfApart ?? false;
        // Apart, the reveal starts from the very top with a gradient of twice Reach below its
        // edge; otherwise it starts at the drawer's edge with none.
        double From = apart ? 0 : CapturesDrawerMaths.Edge;
        double h = Canvas.Size.Height;
        double edge = ScratchPadReveal.EdgeMiddle(q, From, CapturesDrawerMaths.Reach, h, apart ? 2 * CapturesDrawerMaths.Reach : 0);
        double fade = apart ? 1
            : CapturesDrawerMaths.Smoothstep(0, 60, q * Math.Max(h - From, 1));
        RevealEdge = (edge, fade);
        // The pad's controls on the drawer fade in along with the reveal.
        if (Drawer is { } d) d.Window.PadControlsAlpha =
            CapturesDrawerMaths.Smoothstep(0.15, 0.6, q);
        Window.RevealChanged();
    }

    /// <summary>
    /// The height of the pad's reveal mask, in points: the reveal's edge plus
    /// CapturesDrawerMaths.Reach below it, kept within the canvas; see
    /// <see cref="PadWindow.RevealChanged"/>.
    /// </summary>
    public double RevealMaskHeight =>
        Math.Clamp(RevealEdge.Middle + CapturesDrawerMaths.Reach, 0, Canvas.Size.Height);

    /// <summary>The pad's on the screen proper: live again.</summary>
    private void SettleCanvas()
    {
        Window.LetGoOfHeldPicture();
        Canvas.PutInHeldPictures();
    }

    /// <summary>
    /// The shelf panel has been shown or put away: the canvas's inset and the controls' place follow it.
    /// </summary>
    public void ShelfChanged(bool shown)
    {
        double inset = shown ? CapturesDrawerMaths.Edge : 0;
        Canvas.TopInset = inset;
        if (shown)
        {
            // The controls move onto the drawer's shelf panel, faded in as far as the pad is.
            if (Drawer is { } d)
            {
                d.Window.PadControls = Chrome.Shelf;
                // An open pad shows its controls fully; one still coming in shows them as far as
                // its reveal has got.
                d.Window.PadControlsAlpha = IsOpen ? 1
                    : CapturesDrawerMaths.Smoothstep(0.15, 0.6, Shown);
            }
        }
        else
        {
            // The drawer's controls are cleared only while they are still this pad's shelf
            // controls, so another set placed there is left alone.
            if (Drawer is { } d && ReferenceEquals(d.Window.PadControls, Chrome.Shelf))
                d.Window.PadControls = null;
            Chrome.PlaceControlsOnPad();
        }
        Chrome.Layout(Canvas.Bounds, inset);
        Invalidate();
    }

    /// <summary>Where the shelf panel's handle is, as 0–1.</summary>
    public void ShelfMoved(double reveal)
    {
        Chrome.ShelfReveal = reveal;
        Chrome.PlaceHint();
    }

    public void Match(bool dark)
    {
        Canvas.SetSurface(PadTheme.Shelf(dark), dark: dark);
        Chrome.Refresh();
    }

    /// <summary>The pad has come all the way in.</summary>
    public void DidOpen()
    {
        // Runs once per opening, so the analytics event and the reset of OpenedVia happen a single
        // time.
        if (IsOpen) return;
        IsOpen = true;
        Reveal(1);
        if (Drawer is { } d) d.Window.PadControlsAlpha = 1;
        if (Window.IsOnScreen) Window.Activate();
        Canvas.UpdateCursor(Canvas.LastPointer);
        Chrome.Refresh();
        Analytics("scratch pad opened", new()
        {
            ["via"] = OpenedVia,
            ["items"] = Bucket(Editor.Items.Count),
        });
        // Back to the default, so the next opening by pulling the drawer isn't reported with this
        // one's source.
        OpenedVia = "pull";
    }

    public void OtherAppActivated()
    {
        if (!IsOpen) return;
        Info("pad", "scratch pad: another app came to the front, put away");
        Close();
    }

    /// <summary>Puts the pad away: finishes what's in hand, saves, and hides the window.</summary>
    public void Detach()
    {
        // Finishes text in progress and any gesture before saving, so what is half done is in the
        // saved document.
        Text.Commit();
        if (Editor.InGesture) Editor.End();
        Canvas.Gesture = new CanvasGesture.None();
        Canvas.CopyAreaMode = false;
        EndCrop(true);
        IsOpen = false;
        SaveNow();
        Window.StopDropTarget();
        Window.Hide();
        if (Drawer is { } d) d.Window.PadControlsAlpha = 0;
        SettleCanvas();
        Chrome.CloseMenus();
        ColorPicker.Current?.Dismiss();
        // The drawer is dropped last: the calls above still read it to clear its controls' alpha.
        Drawer = null;
        Shown = 0;
    }

    public override void Close()
    {
        // With a drawer attached, closing goes through the drawer, which is expected to detach the
        // pad; without one the pad detaches itself.
        if (Drawer is { } d)
        {
            d.Close(true, null);
            return;
        }
        Detach();
    }

    public static void Toggle(string via)
    {
        // Closes only when a drawer is attached; otherwise it opens, creating the shared pad if
        // there's none yet.
        if (_instance is { } pad && (pad.IsOpen || pad.Drawer != null) && pad.Drawer is { } drawer)
        {
            drawer.Close(true, null);
            return;
        }
        Shared.OpenedVia = via;
        CapturesDrawer.OpenWithPad();
    }

    /// <summary>Copies the pad's picture without bringing it onto the screen.</summary>
    public static void CopyWithoutOpening()
    {
        var pad = Shared;
        // With no drawer the canvas has no size of its own, so it's sized in points to the monitor
        // under the pointer and given the drawer's inset before the viewport is restored.
        if (pad.Drawer == null)
        {
            var monitor = Monitors.UnderPointer();
            pad.Canvas.SetSize(new CGSize(monitor.Bounds.Width / monitor.Scale,
                                          monitor.Bounds.Height / monitor.Scale));
            pad.Canvas.TopInset = CapturesDrawerMaths.Edge;
            pad.Canvas.SetViewport(pad.Document.Viewport.Center, pad.Document.Viewport.Zoom);
        }
        pad.CopyPicture(true, true);
    }

    /// <summary>A count of items put into a rough range, for the analytics.</summary>
    public static string Bucket(int n) => n switch
    {
        0 => "0", <= 10 => "1-10", <= 100 => "11-100", _ => "100+",
    };

    /// <summary>Every change to the board is saved shortly after it.</summary>
    public override void Changed()
    {
        base.Changed();
        ScheduleSave();
    }

    public override void ViewportMoved()
    {
        _viewportSaved = false;
        ScheduleSave(1.0);  // a pan or a zoom, saved a little later than an edit
    }

    private void ScheduleSave(double delay = 0.5)
    {
        // Each change replaces the pending timer, so a burst of edits produces one save, half a
        // second after the last of them.
        _saveWork?.Invalidate();
        _saveWork = new PadTimer(delay, SaveSoon);
    }

    /// <summary>The bits of the pad that belong to the document, gathered now.</summary>
    public ScratchDocument Current
    {
        get
        {
            // Starts from the held document so the styles, export settings and assets it carries
            // are kept; only the items, viewport and tool are refreshed from the live board.
            var document = _document;
            document.Items = [.. Editor.Items];
            document.Viewport = new ScratchViewport(Canvas.Center, Canvas.Zoom);
            document.Tool = Tool.RawValue;
            return document;
        }
    }

    private void SaveSoon()
    {
        var document = Current;
        // Skips the write only when both the items-and-tool snapshot equals the last one saved and
        // no pan or zoom has happened since; a viewport change alone still forces a save because
        // it's tracked separately in _viewportSaved.
        if (document == _saved && _viewportSaved) return;
        _document = document;
        _saved = document;
        _viewportSaved = true;
        Store.SaveInBackground(document, error =>
        {
            if (error != null) Error("pad", "scratch pad: couldn't save: " + error.Message);
        });
    }

    /// <summary>The pad's on its way out — make sure nothing's waiting to be saved.</summary>
    public void SaveNow()
    {
        // Cancels the pending delayed save; the save done here covers it.
        _saveWork?.Invalidate();
        var document = Current;
        // Even with nothing new to write, the flush still runs so a background save that was
        // queued is finished before the pad goes away.
        if (document == _saved && _viewportSaved)
        {
            Store.Flush();
            return;
        }
        _document = document;
        _saved = document;
        _viewportSaved = true;
        // Flushing first lets any background save already queued finish before this synchronous
        // one, so an older snapshot can't land on disk after this newer one.
        Store.Flush();  // whatever was queued, and then this again, in case it finished between
        try
        {
            Store.Save(document);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                      or InvalidOperationException)
        {
            // Nowhere to report it from here; the change is still held in memory.
            Error("pad", "scratch pad: couldn't save: " + error.Message);
        }
    }

    public override void Choose(ScratchTool t)
    {
        base.Choose(t);
        _document.Tool = t.RawValue;  // where it comes back to next time
        ScheduleSave();
    }

    public override ScratchStyle? StoredStyle(string key) =>
        _document.Styles.TryGetValue(key, out var s) ? s : null;

    public override void StoreStyle(ScratchStyle style, string key)
    {
        _document.Styles = _document.Styles.SetItem(key, style);
        ScheduleSave();
    }

    // MARK: Pictures of it

    /// <summary>
    /// What a picture gathers. With something selected it's that (and what's carried with it);
    /// with nothing, everything, framed to the part of the page that has items on the screen
    /// right now.
    /// </summary>
    public (List<ScratchItem> Items, CGRect Area)? ExportArea(bool selection = true)
    {
        if (selection && Editor.Selection.Count > 0)
        {
            // Items carried along with the selection are included, and the list keeps the board's
            // order rather than selection order.
            var ids = Editor.Selection.Union(
                ScratchContainers.Carried(Editor.Selection, Editor.Items)).ToHashSet();
            var list = Editor.Items.Where(i => ids.Contains(i.Id)).ToList();
            var union = list.Select(i => i.Bounds).Aggregate(CGRect.Null, (u, b) => u.Union(b));
            // 24 points of margin on each side, then rounded out to whole points.
            return (list, union.InsetBy(-24, -24).Integral);
        }
        // With nothing selected, only the visible part of the items' extent is framed, but every
        // item is passed on; the area does the cropping.
        var visible = Canvas.VisibleWorld;
        var visibleItems = Editor.Items.Where(i => i.Bounds.Intersects(visible)).ToList();
        if (visibleItems.Count == 0) return null;
        var bounds = visibleItems.Select(i => i.Bounds).Aggregate(CGRect.Null, (u, b) => u.Union(b))
            .Intersection(visible);
        // A null or zero-sized intersection means nothing visible to picture.
        if (bounds.IsNull || bounds.Width <= 0 || bounds.Height <= 0) return null;
        return (Editor.Items.ToList(), bounds.InsetBy(-24, -24).Integral);
    }

    /// <summary>Makes a picture of `area` out of `items` alone. No UI, no side effects.</summary>
    public BgraImage? Picture(IReadOnlyList<ScratchItem> items, CGRect area)
    {
        var export = _document.Export;
        bool dark;
        ScratchColor? background;
        switch (export.Background)
        {
            case ScratchExportBackground.Shown:
                dark = Canvas.Dark;
                // A board colour with any opacity is made fully opaque; a fully clear one falls
                // back to the palette's background for the theme.
                background = Canvas.Background.A > 0
                    ? Canvas.Background.WithAlpha(1)
                    : ScratchPalette.Background(dark);
                break;
            case ScratchExportBackground.Transparent:
                dark = Canvas.Dark; background = null; break;
            case ScratchExportBackground.Light:
                dark = false; background = ScratchPalette.Background(false); break;
            default:
                dark = true; background = ScratchPalette.Background(true); break;
        }
        var scale = ExportScale(area);
        var made = new List<ID2D1Bitmap1>();
        try
        {
            // Image items get a bitmap decoded at the export's own size; the bitmaps made
            // here are let go of once the picture's done.
            return ScratchPictureRenderer.Render(items, area, scale, background, dark,
                Editor.Fonts, item =>
            {
                if (item.Asset == null) return null;
                var crop = item.Crop ?? new CGRect(0, 0, 1, 1);
                // What the picture needs is at the export's own resolution, not the camera's.
                var need = Math.Max(item.Box.Width / crop.Width, item.Box.Height / crop.Height) * scale;
                // Without known pixel dimensions the size asked for is capped at 4096 on the
                // longer side.
                int longest = (int)Math.Max(item.Pixels?.Width ?? 4096,
                                            item.Pixels?.Height ?? 4096);
                // Asks for 20% above need before bucketing.
                var pixels = Images.ImageNow(item.Asset, ScratchImages.Bucket(need * 1.2, longest));
                if (pixels == null) return null;
                var bitmap = ScratchPictureRenderer.CreateBitmap(pixels);
                made.Add(bitmap);
                return bitmap;
            });
        }
        catch (Exception error) when (error is COMException or SharpGen.Runtime.SharpGenException
                                          or OutOfMemoryException or InvalidOperationException)
        {
            Error("pad", "scratch pad: couldn't make the picture: " + error.Message);
            return null;
        }
        finally
        {
            // Bitmaps made for the picture are disposed whether rendering succeeded, failed or
            // threw.
            foreach (var bitmap in made) bitmap.Dispose();
        }
    }

    /// <summary>The export scale, trimmed down if the picture'd be more than ~120 megapixels.</summary>
    public double ExportScale(CGRect area)
    {
        var scale = _document.Export.Scale;
        double pixels = area.Width * area.Height * scale * scale;
        const double ceiling = 1.2e8;
        // Keeps the pixel count at 1.2e8: an area of 4000×3000 points at scale 2 is 4.8e7 pixels
        // and is kept, at scale 4 it's 1.92e8 and scale drops to about 3.16.
        return pixels <= ceiling ? scale : scale * Math.Sqrt(ceiling / pixels);
    }

    public static byte[] Png(BgraImage image, double scale) =>
        ImageCodec.EncodePng(image, scale);

    public override void CopyPicture(bool imageOnly = false, bool quietly = false)
    {
        Text.Commit();
        bool has = Editor.Selection.Count > 0;
        // Either no area to export or a failed render counts as nothing to copy.
        if (ExportArea(has) is not var (items, area) || Picture(items, area) is not { } image)
        {
            // A quiet copy is made without the pad on screen, so it reports through a notice
            // rather than a toast or beep.
            if (quietly) PadServices.Notice("The Scratch Pad is empty", "Nothing to copy");
            else { Beep(); Chrome.ShowToast("Nothing to copy yet"); }
            return;
        }
        // The PNG is given the setting's scale, not the possibly reduced one the picture was
        // rendered at.
        var png = Png(image, _document.Export.Scale);
        // Only a selection is written as items too; a whole-board copy, or an image-only one, is a
        // picture alone.
        if (has && !imageOnly)
            // The items go along with the picture, so pasting back into the pad restores them.
            ScratchPasteboard.Board.WriteItems(ScratchPasteboard.ItemsJson(items), png, image);
        else
            ScratchPasteboard.Board.WritePicture(png, image);
        if (quietly) PadServices.Notice("Copied the Scratch Pad", $"{image.Width} × {image.Height} px");
        else
        {
            Canvas.Flash(area);
            Chrome.ShowCopied();
            Chrome.ShowToast(has ? "Copied what’s picked" : "Copied — paste it anywhere");
        }
        Analytics("scratch pad copied", new()
        {
            ["selection"] = has,
            ["link"] = quietly,
        });
    }

    public override void BeginCopyArea()
    {
        Text.Commit();
        Editor.SelectNone();
        Canvas.CopyAreaMode = true;
        Canvas.UpdateCursor(Canvas.LastPointer);  // draw the feedback for the mode change itself
        Chrome.ShowToast("Drag over what to copy", 2.4);
    }

    public override void CopyPicture(CGRect area)
    {
        if (Picture(Editor.Items, area) is not { } image) { Beep(); return; }
        ScratchPasteboard.Board.WritePicture(Png(image, _document.Export.Scale), image);
        Canvas.Flash(area);
        Chrome.ShowCopied();
        Chrome.ShowToast("Copied that part");
        Analytics("scratch pad copied", new()
        {
            ["selection"] = false,
            ["area"] = true,
        });
    }

    /// <summary>Saves the picture as a PNG into the captures folder; returns its path, or null if there was nothing to save or the write failed.</summary>
    public override string? Save()
    {
        Text.Commit();
        if (ExportArea(true) is not var (items, area) || Picture(items, area) is not { } image)
        {
            Beep();
            Chrome.ShowToast("Nothing to save yet");
            return null;
        }
        try
        {
            var png = Png(image, _document.Export.Scale);
            var folder = PadServices.CapturesFolder();
            var temporary = CaptureFiles.TemporaryPath(folder, "png");
            File.WriteAllBytes(temporary, png);
            var path = CaptureFiles.Place(temporary, folder, "Sketch", "png");
            Drawer?.Window.Insert(path);
            Chrome.ShowToast("Saved to your captures");
            Analytics("scratch pad saved", new() { ["selection"] = Editor.Selection.Count > 0 });
            return path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Error("pad", "scratch pad: couldn't save the picture: " + error.Message);
            Chrome.ShowToast("Couldn’t save it");
            return null;
        }
    }

    /// <summary>Writes the picture to a temporary PNG and starts dragging it out as a file.</summary>
    public override void DragOut()
    {
        if (ExportArea(true) is not var (items, area) || Picture(items, area) is not { } image)
        {
            Beep();
            return;
        }
        try
        {
            var folder = Path.Combine(Path.GetTempPath(), "Clap Sketches");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, CaptureFiles.BaseName("Sketch", DateTime.Now) + ".png");
            File.WriteAllBytes(path, Png(image, _document.Export.Scale));
            // The drag image is a thumbnail of at most 120 points on its longer side.
            double factor = 120 * PixelScale
                            / Math.Max(Math.Max(image.Width, image.Height), 1);
            // Pictures already small enough are used as they are; each side of a thumbnail is at
            // least one pixel.
            var rise = factor < 1 ? CardThumbnail.FromImage(
                image, Math.Max(1, (int)(image.Width * factor)),
                Math.Max(1, (int)(image.Height * factor))) : image;
            // Mouse capture is let go before the drag starts so the drag loop gets the pointer.
            PInvoke.ReleaseCapture();
            PadWindow.DraggingOutOfThePad = true;
            try { FileDragSource.DoDrag([path], rise, rise.Width / 2, rise.Height / 2); }
            finally { PadWindow.DraggingOutOfThePad = false; }
            Analytics("scratch pad dragged out", null);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
                                          or COMException)
        {
            Warn("pad", "drag out: " + error.Message);
        }
    }

    /// <summary>
    /// Clears the board in one step, and says so: a toast with a Ctrl+Z hint, and an analytics
    /// event, so it isn't a mystery when something's gone.
    /// </summary>
    public override void ClearAll()
    {
        // An empty board is left alone: no toast, no analytics, no undo step.
        if (Editor.Items.Count == 0) return;
        Text.Commit();
        // Counted before clearing, for the analytics in Finish.
        int count = Editor.Items.Count;
        void Finish()
        {
            Editor.Perform(items => items.Clear());
            Editor.SelectNone();
            Changed();
            Chrome.ShowToast("Cleared — Ctrl+Z brings it back", 3);
            Analytics("scratch pad cleared", new() { ["items"] = Bucket(count) });
        }
        // Fading first, the way a picture being removed does, rather than a hard cut.
        if (Motion.Reduced || !FrameLoop.CanTick)
            Finish();
        else
        {
            Canvas.FadeAllOut(0.22);
            // The clear is timed to the end of the fade, both 0.22 seconds.
            UiDelay.After(0.22, Finish);
        }
    }

    public void SetExportBackground(ScratchExportBackground b)
    {
        var export = _document.Export;
        // The export settings are copied out, changed and stored back.
        export.Background = b;
        _document.Export = export;
        ScheduleSave();
        Chrome.ShowToast(b == ScratchExportBackground.Shown
            ? "Copies and saves: on the pad’s colour"
            : "Copies and saves: " + ScratchChrome.Title(b).ToLowerInvariant() + " background", 2.4);
    }

    public void SetExportScale(double s)
    {
        var export = _document.Export;
        export.Scale = s;
        _document.Export = export;
        ScheduleSave();
        // The scale is shown cut to a whole number, so 1.5 reads as 1×.
        Chrome.ShowToast($"Copies and saves: {(int)s}× the pixels", 2.4);
    }

    public override void TextPlaced() => Window.PlaceImeWindow();

    /// <summary>The fonts the editor lays text out with; tests can swap in their own first.</summary>
    public static IScratchFonts Fonts { get; set; } = DWriteScratchFonts.Shared;

    // MARK: While the pad's coming in

    /// <summary>
    /// Whether the canvas is held back while the pad is still coming in. Setting
    /// <c>SNAPPY_REVEAL_LIVE</c> turns it off.
    /// </summary>
    public static bool HoldsWhileRevealing { get; set; } = Environment.GetEnvironmentVariable("SNAPPY_REVEAL_LIVE") == null;
}
