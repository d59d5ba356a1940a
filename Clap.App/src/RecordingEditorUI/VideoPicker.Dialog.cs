using System.Runtime.InteropServices;

namespace Clap.App.RecordingEditorUI;

static partial class VideoPicker
{
    /// <summary>The shell's FileOpenDialog coclass (CLSID_FileOpenDialog), created through COM.</summary>
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
    class FileOpenDialogClass { }
}
