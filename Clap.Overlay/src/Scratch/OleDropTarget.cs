/*
 * Registers a COM drop target on a window and turns a dragged data object into the pad's drop
 * data. The constructor makes sure OLE is ready, builds the inner Target and registers it; Dispose
 * revokes that registration and then disposes the Target. Read pulls each format through Tolerant,
 * so a format that throws falls back to its empty value while the others still arrive. The Target
 * creates the shell's drag image helper lazily, and its Call wrapper keeps handler exceptions from
 * crossing back into COM.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Ole;
using Windows.Win32.UI.Shell;

namespace Clap.Overlay.Scratch;

/*
 * The OLE drop target the pad answers to, and the reading of the data object it's handed.
 */
public sealed partial class OleDropTarget : IDisposable
{
    private readonly HWND _hwnd;
    private readonly Target _target;
    private bool _disposed;

    public OleDropTarget(IntPtr hwnd, IScratchDropHandler handler) : this(hwnd, handler, dragImages: true) { }
    internal OleDropTarget(IntPtr hwnd, IScratchDropHandler handler, bool dragImages)
    {
        FileDragSource.EnsureOle();
        _hwnd = (HWND)hwnd;
        _target = new(_hwnd, handler, dragImages);
        var r = PInvoke.RegisterDragDrop(_hwnd, _target);
        // The constructor throws here, so no owner ever calls Dispose; the Target must be released
        // before throwing.
        if (r.Failed) { _target.Dispose(); throw new COMException($"RegisterDragDrop failed (0x{(uint)r.Value:X8})", r.Value); }
    }

    internal IDropTarget DropTarget => _target;

    public void Dispose()
    {
        if (_disposed) { return; }
        // The flag is set first, so a second Dispose call does nothing and the window is not
        // revoked twice.
        _disposed = true;
        PInvoke.RevokeDragDrop(_hwnd);
        _target.Dispose();
    }

    /*
     * Each format is read on its own: one that can't be read is logged and left out, and the rest of the drop lands.
     */
    internal static ScratchDropData Read(object? dataObject)
    {
        // A null or non-COM object yields an empty drop, yet it can still count as local while
        // this process's own file drag is running.
        if (dataObject is not System.Runtime.InteropServices.ComTypes.IDataObject d) { return new([], null, null, null, [], FileDragSource.IsDragging); }

        var src = new DataObjectSource(d);
        var files = Tolerant<IReadOnlyList<string>>(() => ScratchFormats.Files(src), []);
        var itemsJson = Tolerant<string?>(() => ScratchFormats.ItemsJson(src), null);
        // The virtual picture is tried only when no files came through: with two dragged files,
        // picture stays null unless a regular picture format exists.
        var picture = Tolerant<byte[]?>(() => ScratchFormats.Picture(src) ?? (files.Count != 0 ? null : src.VirtualPicture()), null);
        var text = Tolerant<string?>(() => ScratchFormats.Text(src), null);
        // Urls receives the text already read, so text has to be read before it.
        var urls = Tolerant<IReadOnlyList<string>>(() => ScratchFormats.Urls(src, text), []);
        var pidBlob = src.Get(ScratchFormats.DragSourcePid);
        // Local when the first four bytes, read little-endian, match this process's id; a blob
        // shorter than four bytes never matches.
        bool local = pidBlob is { Length: >= 4 } && BinaryPrimitives.ReadInt32LittleEndian(pidBlob) == Environment.ProcessId
                     || FileDragSource.IsDragging;
        return new(files, picture, itemsJson, text, urls, local);
    }

    private static T Tolerant<T>(Func<T> read, T fallback)
    {
        // OutOfMemoryException is excluded from the filter and still propagates.
        try { return read(); } catch (Exception e) when (e is not OutOfMemoryException) { Log.Warn("scratch", $"a dragged format couldn't be read: {e.Message}"); return fallback; }
    }

    [ComVisible(true)]
    private sealed partial class Target : IDropTarget, IDisposable
    {
        private readonly HWND _hwnd;
        private readonly IScratchDropHandler _handler;
        private readonly bool _dragImages;
        private IDropTargetHelper? _helper;
        private bool _helperTried;
        private ScratchDropData? _data;
        private bool _accepted;

        public Target(HWND hwnd, IScratchDropHandler handler, bool dragImages) { _hwnd = hwnd; _handler = handler; _dragImages = dragImages; }

        // The shell's drag image helper, created lazily and only when drag images are wanted; tried once.
        private IDropTargetHelper? Helper
        {
            get
            {
                // Once the first attempt is made, later reads return its cached result, null
                // included, without calling CoCreateInstance again.
                if (!_dragImages || _helperTried) { return _helper; }
                _helperTried = true;
                if (PInvoke.CoCreateInstance(PInvoke.CLSID_DragDropHelper, null, CLSCTX.CLSCTX_INPROC_SERVER, out IDropTargetHelper h).Succeeded)
                {
                    _helper = h;
                }
                return _helper;
            }
        }

        private static CGPoint Screen(POINTL pt) => new(pt.x, pt.y);

        public void DragLeave()
        {
            try { _helper?.DragLeave(); } catch (COMException) { } // best-effort: the helper may fail mid-teardown
            Call(() => { _handler.Leave(); return true; }, false);
            // Clearing the data and the accepted flag lets the next drag start from nothing.
            _data = null;
            _accepted = false;
        }

        // A failing handler must not unwind through COM: log it and hand back the fallback.
        private static T Call<T>(Func<T> f, T fallback)
        {
            try { return f(); } catch (Exception e) when (e is not OutOfMemoryException) { Log.Error("scratch", "the pad's drop handler failed", e); return fallback; }
        }

        public void Dispose()
        {
            if (_helper is not null) { Marshal.ReleaseComObject(_helper); }
            // _helperTried stays true, so after Dispose the Helper property returns null and does
            // not create a new helper.
            _helper = null;
        }
    }
}
