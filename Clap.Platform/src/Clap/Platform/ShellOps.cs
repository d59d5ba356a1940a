using System.Diagnostics;
using System.Runtime.InteropServices;
using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.System.Com;
using global::Windows.Win32.UI.Shell;
using global::Windows.Win32.UI.Shell.Common;

namespace Clap.Platform;

/// <summary>
/// Shell operations: reveal a file in Explorer, open a file or URL, and recycle.
/// `SHOpenFolderAndSelectItems` selects the item in its folder.
/// </summary>
public static class ShellOps
{
    // Falls back to `/select,"<path>"` on explorer.exe — same semantics as
    // SHOpenFolderAndSelectItems — if that fails.
    public static unsafe bool Reveal(string path)
    {
        ITEMIDLIST* idl = null;
        try
        {
            var hr = PInvoke.SHParseDisplayName(path, null, out idl, 0);
            // A path the shell cannot parse, such as one that no longer exists, goes straight to
            // the explorer fallback.
            if (hr.Failed || idl == null) return OpenFolderFallback(path);
            hr = PInvoke.SHOpenFolderAndSelectItems(idl, 0, null, 0);
            return hr.Succeeded || OpenFolderFallback(path);
        }
        catch (Exception e)
        {
            Log.Warn("shell", $"reveal: {e.Message}");
            return OpenFolderFallback(path);
        }
        finally { if (idl != null) PInvoke.ILFree(idl); }
    }

    private static bool OpenFolderFallback(string path)
    {
        try
        {
            // The fallback reports success as soon as explorer starts, not whether the item was
            // actually selected.
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"")
                { UseShellExecute = true });
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>Open a URL or file via the shell.</summary>
    public static bool Open(string pathOrUrl)
    {
        try { Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true }); return true; }
        catch (Exception e) { Log.Warn("shell", $"open: {e.Message}"); return false; }
    }

    public static bool OpenFolder(string folder)
    {
        // Creates the folder first, so opening a configured output folder that does not exist yet
        // still works.
        Directory.CreateDirectory(folder);
        return Open(folder);
    }

    /// <summary>
    /// Send to the Recycle Bin instead of a hard unlink, so a deleted item stays
    /// recoverable. True only when nothing was aborted and the item is gone.
    /// </summary>
    public static unsafe bool Recycle(string path)
    {
        // A missing path returns false without creating any COM objects.
        if (!File.Exists(path) && !Directory.Exists(path)) return false;
        try
        {
            Guid clsid = typeof(FileOperation).GUID;
            // The class GUID comes from the FileOperation coclass, while the instance is requested
            // through IFileOperation.
            var hr = PInvoke.CoCreateInstance<IFileOperation>(in clsid, null, CLSCTX.CLSCTX_ALL, out var op);
            hr.ThrowOnFailure();

            // FOFX_RECYCLEONDELETE: real recycle (FOFX_ADDUNDORECORD/FOF_ALLOWUNDO alone do
            // not imply it).
            // FOFX_EARLYFAILURE: the first item without a recycle-bin DeleteItem fails HERE
            // with an HRESULT instead of being deferred to PerformOperations.
            var flags = FILEOPERATION_FLAGS.FOFX_RECYCLEONDELETE | FILEOPERATION_FLAGS.FOFX_EARLYFAILURE
                      | FILEOPERATION_FLAGS.FOF_SILENT | FILEOPERATION_FLAGS.FOF_NOCONFIRMATION
                      | FILEOPERATION_FLAGS.FOF_ALLOWUNDO | FILEOPERATION_FLAGS.FOF_NOERRORUI;
            op.SetOperationFlags(flags);

            Guid riid = typeof(IShellItem).GUID;
            object item;
            fixed (char* p = path)
                hr = PInvoke.SHCreateItemFromParsingName(p, null, &riid, out item);
            hr.ThrowOnFailure();
            // DeleteItem only queues the item; nothing moves to the Recycle Bin until
            // PerformOperations runs.
            op.DeleteItem((IShellItem)item, null);
            op.PerformOperations();
            op.GetAnyOperationsAborted(out var aborted);
            // The shell item is never released explicitly and is left to the runtime.
            Marshal.ReleaseComObject(op);

            // Success is checked on the file system too, since a silent, no-UI operation can end
            // without aborting yet leave the item in place.
            return !aborted && !File.Exists(path) && !Directory.Exists(path);
        }
        catch (Exception e)
        {
            Log.Warn("shell", $"recycle failed: {e.Message}");
            return false;

        }
    }
}
