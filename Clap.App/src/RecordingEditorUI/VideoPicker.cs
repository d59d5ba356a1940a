using System.Runtime.InteropServices;

namespace Clap.App.RecordingEditorUI;

/// <summary>The native file-open dialogue the editor's "Edit a Video…" runs, opened with every
/// video format in <see cref="Clap.Core.RecordingEditor.MovieExtensions"/> as its filter.</summary>
/// <remarks>
/// The dialogue is COM; the interfaces below carry the shell's GUIDs and vtable order.
/// </remarks>
static partial class VideoPicker
{
    /// <summary>The answer a test gives in place of the dialogue, which it cannot show.</summary>
    internal static IReadOnlyList<string>? TestAnswer { get; set; }

    /// <summary>
    /// These are FILEOPENDIALOGOPTIONS bits, OR-ed together into one SetOptions call.
    /// </summary>
    const uint FosAllowMultiSelect = 0x200u;
    const uint FosFileMustExist = 0x1000u;
    const uint FosForceFileSystem = 0x40u;

    /// <summary>Asks which videos to edit, blocking until the operator answers.</summary>
    /// <param name="owner">The picker's owner window, or none.</param>
    /// <returns>The chosen files; empty when cancelled.</returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("AOT", "IL3054:Only well-known COM interfaces can be generated from interface types.", Justification = "IShellItemArray is what the picker itself returns on selection finish.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("AOT", "IL3054:Only well-known COM interfaces can be generated from interface types.", Justification = "The same shell COM interface, fed back into the runtime the picker returned it from.")]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("AOT", "IL2050:Using CreateInstance on a COM type will fail at runtime if that type's CLSID is removed or unavailable.", Justification = "FileOpenDialog is a fixed shell class.")]
    public static IReadOnlyList<string> Choose(nint owner = 0)
    {
        // An unattended test cannot answer the modal dialogue, so it supplies the files itself.
        if (TestControl.Enabled && TestAnswer is { } answer)
        {
            // Cleared before returning, so each canned answer serves exactly one call and a later
            // call falls through to the real dialogue.
            TestAnswer = null;
            Clap.Platform.Log.Info("editor", $"(test) Edit a Video… answered with {answer.Count} file(s)");
            return answer;
        }
        return Open("Choose a video to edit. Clap saves an edited copy next to it and never changes it.",
            "Videos", Clap.Core.RecordingEditor.MovieExtensions, owner);
    }

    /// <summary>The dialogue itself: files of the given extensions (or any), several at once,
    /// taken with the <paramref name="ok"/> button.</summary>
    internal static IReadOnlyList<string> Open(string title, string kind, IEnumerable<string> extensions, nint owner = 0, string ok = "Edit")
    {
        // The class is only ever used through this interface; the cast is a QueryInterface on the
        // COM object.
        var dialog = (IFileOpenDialog)new FileOpenDialogClass();
        try
        {
            // Sorted so the filter text is stable, e.g. mp4 and mov give "*.mov;*.mp4"; an empty
            // extension set gives an empty filter.
            var spec = string.Join(";", extensions.Order().Select(e => "*." + e));
            // The count must match the array's length, since the dialogue reads that many entries
            // from the native array.
            dialog.SetFileTypes(2, [
                new FilterSpec { Name = kind, Spec = spec },
                new FilterSpec { Name = "All files", Spec = "*.*" }]);
            dialog.SetOptions(FosAllowMultiSelect | FosFileMustExist | FosForceFileSystem);
            dialog.SetTitle(title);
            dialog.SetOkButtonLabel(ok);
            // Show returns an HRESULT rather than throwing, so a cancelled dialogue is an ordinary
            // non-zero result here.
            var hr = dialog.Show(owner);
            // Any failure, cancelling included, chooses nothing.
            if (hr != 0)
            {
                return [];
            }

            // GetResults is used rather than GetResult because multi-select can return several
            // items.
            dialog.GetResults(out var items);
            items.GetCount(out var count);
            var paths = new List<string>();
            for (uint i = 0; i < count; i++)
            {
                items.GetItemAt(i, out var item);
                // The file-system-path form is valid here only because FosForceFileSystem limits
                // picks to real files.
                item.GetDisplayName(SigdnFileSysPath, out var path);
                paths.Add(path);
            }
            return paths;
        }
        finally
        {
            // Releases the dialogue on every path, including the early return and any COM
            // exception.
            Marshal.FinalReleaseComObject(dialog);
        }
    }

    /// <summary><c>SIGDN_FILESYSPATH</c>.</summary>
    const uint SigdnFileSysPath = 0x80058000;

    /// <summary>
    /// Matches COMDLG_FILTERSPEC: two wide-string pointers, in this order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FilterSpec
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string Spec;
    }

    // shobjidl_core.h. The vtable order is ABI; unused outputs stay raw pointers.
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOpenDialog
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT so a cancel is not turned into an exception.
        /// </summary>
        [PreserveSig] int Show(nint parent);
        void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(nint item);
        void SetFolder(nint item);
        void GetFolder(out nint item);
        void GetCurrentSelection(out nint item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(nint item, int place);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
        void Close(int hr);
        /// <summary>
        /// Every member up to GetResults must stay in place even if unused, because calls go
        /// through vtable slots by position.
        /// </summary>
        void SetClientGuid(in Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
        void GetResults(out IShellItemArray items);
        void GetSelectedItems(out IShellItemArray items);
    }

    /// <summary>
    /// Only the leading methods are declared; later slots are never called, so the shorter vtable
    /// is enough.
    /// </summary>
    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem
    {
        void BindToHandler(nint bc, in Guid bhid, in Guid riid, out nint ppv);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
    }

    /// <summary>
    /// GetCount and GetItemAt must keep their slots after the four methods before them.
    /// </summary>
    [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemArray
    {
        void BindToHandler(nint bc, in Guid bhid, in Guid riid, out nint ppv);
        void GetPropertyStore(int flags, in Guid riid, out nint ppv);
        void GetPropertyDescriptionList(nint keyType, in Guid riid, out nint ppv);
        void GetAttributes(int flags, uint mask, out uint attributes);
        void GetCount(out uint count);
        void GetItemAt(uint index, out IShellItem item);
    }
}
