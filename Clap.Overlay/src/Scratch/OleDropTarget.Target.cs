using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Ole;
using Windows.Win32.System.SystemServices;

namespace Clap.Overlay.Scratch;

public sealed partial class OleDropTarget
{
    private sealed partial class Target
    {
        // The drop is read once, as it enters; the handler decides whether the pad takes it.
        public unsafe void DragEnter(IDataObject pDataObj, MODIFIERKEYS_FLAGS grfKeyState, POINTL pt, DROPEFFECT* pdwEffect)
        {
            var data = Call(() => Read(pDataObj), null);
            _data = data;
            _accepted = data is not null && Call(() => _handler.Enter(data, Screen(pt)), false);
            *pdwEffect = Effect();
            var p = new System.Drawing.Point(pt.x, pt.y);
            try { Helper?.DragEnter(_hwnd, pDataObj, &p, *pdwEffect); } catch (COMException) { } // the picture is best-effort
        }

        public unsafe void DragOver(MODIFIERKEYS_FLAGS grfKeyState, POINTL pt, DROPEFFECT* pdwEffect)
        {
            if (_accepted) Call(() => { _handler.Over(Screen(pt)); return true; }, false);
            *pdwEffect = Effect();
            var p = new System.Drawing.Point(pt.x, pt.y);
            try { _helper?.DragOver(&p, *pdwEffect); } catch (COMException) { }
        }

        public unsafe void Drop(IDataObject pDataObj, MODIFIERKEYS_FLAGS grfKeyState, POINTL pt, DROPEFFECT* pdwEffect)
        {
            *pdwEffect = Effect();
            var p = new System.Drawing.Point(pt.x, pt.y);
            try { _helper?.Drop(pDataObj, &p, *pdwEffect); } catch (COMException) { }
            if (_accepted && _data is { } data) Call(() => { _handler.Drop(data, Screen(pt)); return true; }, false);
            // The next drag starts with no stale data or acceptance.
            _data = null;
            _accepted = false;
        }

        // The pad copies what it takes: the source keeps its files.
        private DROPEFFECT Effect() => _accepted ? DROPEFFECT.DROPEFFECT_COPY : DROPEFFECT.DROPEFFECT_NONE;
    }
}
