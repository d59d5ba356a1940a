using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using Clap.Media;
using Clap.Overlay.Cards;
using Clap.Platform;

using Windows.Win32;
using Windows.Win32.Foundation;

using Point = System.Drawing.Point;

using Windows.Win32.Graphics.Gdi;
using Windows.Win32.System.Com;
using Windows.Win32.System.Ole;
using Windows.Win32.System.SystemServices;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.Shell.Common;

namespace Clap.Overlay.Scratch;

/// <summary>The drag a shelf card starts: its files as the shell's own data
/// object, marked with this process, and shown with the card's picture.</summary>
public static class FileDragSource
{
    [ThreadStatic] static bool _oleReady;

    // Whether a drag is in progress.
    static volatile bool _dragging;
    internal static bool IsDragging => _dragging;

    internal static void EnsureOle()
    {
        // The flag is per thread because OLE has to be initialised on each thread that drags.
        if (_oleReady) return;
        HRESULT hr = PInvoke.OleInitialize();
        // OleInitialize fails on an MTA thread; the message says so and gives the HRESULT.
        if (hr.Failed) throw new InvalidOperationException($"OLE drag and drop needs an STA thread (OleInitialize: 0x{hr.Value:X8})");
        _oleReady = true;
    }

    /// <summary>Drags the files out with the shell's data object, shown with the picture held at
    /// the hotspot, until they are dropped or the drag is cancelled. Those who take them copy them.</summary>
    internal static void DoDrag(IReadOnlyList<string> files, BgraImage? picture, int hotspotX, int hotspotY)
    {
        EnsureOle();
        var data = CreateDataObject(files);
        try
        {
            if (picture is not null) SetDragImage(data, picture, hotspotX, hotspotY);
            _dragging = true;
            try { PInvoke.DoDragDrop((System.Runtime.InteropServices.ComTypes.IDataObject)data, new DropSource(), DROPEFFECT.DROPEFFECT_COPY, out _).ThrowOnFailure(); }
            finally { _dragging = false; }
        }
        finally { Marshal.ReleaseComObject(data); }
    }

    /// <summary>The shell's data object for the files, bound from a shell item
    /// array, with the source process id set on it.</summary>
    internal static unsafe object CreateDataObject(IReadOnlyList<string> files)
    {
        var pidls = new nint[files.Count];
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                // Full paths are needed because SHParseDisplayName does not resolve relative ones.
                // A failure part way through still frees the pidls already made, in the outer
                // finally.
                PInvoke.SHParseDisplayName(Path.GetFullPath(files[i]), null, out var pidl, 0, out _).ThrowOnFailure();
                pidls[i] = (nint)pidl;
            }

            // The shell item array copies the ID lists, which is why the pidls can be freed once
            // it exists.
            Marshal.ThrowExceptionForHR(SHCreateShellItemArrayFromIDLists((uint)pidls.Length, pidls, out var array));
            try
            {
                // BHID_DataObject, the shell's own object for the items.
                var bhid = BhidDataObject;
                var iid = IidDataObject;
                Marshal.ThrowExceptionForHR(array.BindToHandler(0, ref bhid, ref iid, out var unknown));
                object data;
                try
                {
                    data = Marshal.GetObjectForIUnknown(unknown);
                }
                finally
                {
                    // GetObjectForIUnknown takes its own reference; the one
                    // BindToHandler handed over goes.
                    Marshal.Release(unknown);
                }

                // The source process id, so a drop can tell it came from here.
                new DataObjectSource((System.Runtime.InteropServices.ComTypes.IDataObject)data).Set(
                    ScratchFormats.DragSourcePid, BitConverter.GetBytes(Environment.ProcessId));
                return data;
            }
            finally
            {
                // The array is released whether binding succeeds or not; the data object holds its
                // own references to the items.
                Marshal.ReleaseComObject(array);
            }
        }
        finally
        {
            // Slots left at zero after an early failure are skipped.
            foreach (nint pidl in pidls)
                if (pidl != 0) PInvoke.ILFree((ITEMIDLIST*)pidl);
        }
    }

    /// <summary>Gives the drag the card's picture through the shell's drag image
    /// helper, with the hotspot clamped inside it.</summary>
    internal static unsafe void SetDragImage(object data, BgraImage image, int hotspotX, int hotspotY)
    {
        if (image.Width <= 0 || image.Height <= 0) return;

        var helper = default(IDragSourceHelper);
        HRESULT h = PInvoke.CoCreateInstance(
            PInvoke.CLSID_DragDropHelper, null, CLSCTX.CLSCTX_INPROC_SERVER, out helper);
        if (h.Failed) { Log.Warn("scratch", $"drag image: no drag image helper (0x{h.Value:X8})"); return; }

        try
        {
            // InitializeFromBitmap takes the HBITMAP for itself — nothing of ours to free.
            var bitmap = DibSection(image);
            // On this early return no bitmap exists, so there is nothing to free.
            if (bitmap.IsNull) { Log.Warn("scratch", $"drag image: no {image.Width}×{image.Height} bitmap"); return; }

            // No colour key (CLR_NONE): the bitmap's alpha does the masking.
            var info = new SHDRAGIMAGE
            {
                sizeDragImage = new(image.Width, image.Height),
                ptOffset = new Point(
                    Math.Clamp(hotspotX, 0, image.Width - 1),
                    Math.Clamp(hotspotY, 0, image.Height - 1)),
                hbmpDragImage = bitmap,
                crColorKey = new COLORREF(0xFFFFFFFF),
            };

            try
            {
                // The data object must be the same one passed to the drag, since the helper stores
                // the image on it.
                helper.InitializeFromBitmap(&info, (Windows.Win32.System.Com.IDataObject)data);
            }
            catch (COMException e)
            {
                // The helper didn't take ownership — ours to free.
                PInvoke.DeleteObject(bitmap);
                Log.Warn("scratch", $"drag image: {e.Message}");
            }
        }
        finally
        {
            Marshal.ReleaseComObject(helper);
        }
    }

    /// <summary>The card's pixmap as a top-down 32 bpp DIB section with its
    /// pixels premultiplied, as the drag image helper expects; BgraImage rows
    /// are not.</summary>
    static unsafe HBITMAP DibSection(BgraImage image)
    {
        var info = new BITMAPINFO();
        info.bmiHeader.biSize = (uint)sizeof(BITMAPINFOHEADER);
        info.bmiHeader.biWidth = image.Width;
        // A negative height makes the section top-down, so row y of the image is row y of the
        // bitmap with no flipping.
        info.bmiHeader.biHeight = -image.Height;   // top-down — the rows already run that way
        info.bmiHeader.biPlanes = 1;
        info.bmiHeader.biBitCount = 32;
        info.bmiHeader.biCompression = 0;          // BI_RGB

        void* bits;
        HBITMAP bitmap = PInvoke.CreateDIBSection(
            HDC.Null, &info, DIB_USAGE.DIB_RGB_COLORS, &bits, HANDLE.Null, 0);
        if (bitmap.IsNull) return bitmap;

        // The span length assumes no row padding, which holds because 32 bpp rows are always a
        // multiple of 4 bytes.
        Premultiply(image, new Span<byte>(bits, image.Width * 4 * image.Height));
        return bitmap;
    }

    /// <summary>Integer rounding is exact at the ends: 255 stays 255, 0 stays 0,
    /// whatever the intermediate.</summary>
    internal static void Premultiply(BgraImage image, Span<byte> destination)
    {
        int stride = image.Width * 4;
        for (int y = 0; y < image.Height; y++)
        {
            var row = image.Row(y);
            var line = destination.Slice(y * stride, stride);
            for (int x = 0; x < stride; x += 4)
            {
                byte a = row[x + 3];
                // Adding 127 before dividing rounds to nearest: 200 at alpha 128 gives (25600 +
                // 127) / 255 = 100.
                line[x] = (byte)((row[x] * a + 127) / 255);
                line[x + 1] = (byte)((row[x + 1] * a + 127) / 255);
                line[x + 2] = (byte)((row[x + 2] * a + 127) / 255);
                line[x + 3] = a;
            }
        }
    }

    // Cancels on Escape, drops when the left button comes up.
    [ComVisible(true)]
    sealed class DropSource : IDropSource
    {
        public HRESULT QueryContinueDrag(BOOL fEscapePressed, MODIFIERKEYS_FLAGS grfKeyState)
        {
            if (fEscapePressed) return DragDropS.Cancel;
            // The drop happens when the left button is released, whichever button started the
            // drag.
            if ((grfKeyState & MODIFIERKEYS_FLAGS.MK_LBUTTON) == 0) return DragDropS.Drop;
            return DragDropS.Ok;
        }

        /// <summary>
        /// Returning this status lets OLE draw the standard cursors for each effect.
        /// </summary>
        public HRESULT GiveFeedback(DROPEFFECT dwEffect) => DragDropS.UseDefaultCursors;
    }

    /// <summary>The drag source's answers to OLE (DRAGDROP_S_*, and S_OK to go on).</summary>
    static class DragDropS
    {
        public static readonly HRESULT Ok = new(0);
        public static readonly HRESULT Drop = new(0x00040100);
        public static readonly HRESULT Cancel = new(0x00040101);
        public static readonly HRESULT UseDefaultCursors = new(0x00040102);
    }

    // Declared by hand, against the slim IShellItemArray below.
    [DllImport("shell32.dll")]
    static extern int SHCreateShellItemArrayFromIDLists(
        uint cidl, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.SysInt, SizeParamIndex = 0)] nint[] rgpidl,
        out IShellItemArray ppsiItemArray);

    /// <summary>BHID_DataObject: binds an item array to the shell's data object
    /// for its items.</summary>
    static readonly Guid BhidDataObject = new("B8C0BD9F-ED24-455C-83E6-D5390C4FE8C4");

    /// <summary>IID_IDataObject.</summary>
    static readonly Guid IidDataObject = new("0000010E-0000-0000-C000-000000000046");

    /// <summary>
    /// Only BindToHandler is declared, so the IID must be IShellItemArray's and the method must
    /// stay first in the vtable after IUnknown.
    /// </summary>
    [ComImport, Guid("B63EA76D-1F85-456F-A19C-48159EFA858B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemArray
    {
        [PreserveSig]
        int BindToHandler(
            nint pbc,
            ref Guid bhid,
            ref Guid riid,
            out nint ppvOut);
    }
}
