using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Clap.App.ScrollCapture;

internal static partial class ScrollTargets {
    const uint DibRgbColors = 0, SrcCopy = 0x00CC0020;

    /// The targets' window procedure: paints the toolbar strip and the blank behind the content,
    /// keeps the content fitted to the client area, gives the list box's rows one band's height
    /// and draws each band into its row, and lets go of a target whose window is closed.
    static unsafe LRESULT WndProc(HWND hwnd, uint msg, WPARAM wParam, LPARAM lParam) {
        // Messages that arrive before the target is registered (those of CreateWindowEx) get the
        // default handling.
        if (Targets.TryGetValue((nint)hwnd, out var t)) {
            switch (msg) {
                case PInvoke.WM_PAINT: Paint(t); return default;
                case PInvoke.WM_SIZE: Layout(t); return default;
                case WmMeasureItem: ((MeasureItem*)lParam.Value)->ItemHeight = (uint)t.BandPixels; return new LRESULT(1);
                case WmDrawItem: DrawBand(t, (DrawItem*)lParam.Value); return new LRESULT(1);
                case PInvoke.WM_CLOSE: Close(t); return default;
            }
        }
        return PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// One list row: the band of its index, drawn as the other kinds draw it, one bitmap pixel
    /// to one screen pixel.
    static unsafe void DrawBand(Target t, DrawItem* item) {
        var r = item->Rect;
        int width = r.right - r.left, height = r.bottom - r.top;
        // An empty list box asks for its focus rectangle with item id -1; there's no band to draw.
        if (item->ItemID > int.MaxValue || width <= 0 || height <= 0) return;
        var pixels = TargetBands.Draw((int)item->ItemID, 1, width, t.BandPixels, t.Scale);
        var info = new BITMAPINFO {
            bmiHeader = new BITMAPINFOHEADER {
                biSize = (uint)sizeof(BITMAPINFOHEADER), biWidth = width,
                biHeight = -t.BandPixels, biPlanes = 1, biBitCount = 32,
            },
        };
        fixed (byte* bits = pixels)
            StretchDIBits(item->Hdc, r.left, r.top, width, height, 0, 0, width, t.BandPixels, bits, &info, DibRgbColors, SrcCopy);
    }
}
