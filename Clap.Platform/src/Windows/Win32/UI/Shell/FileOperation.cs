using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Windows.Win32.UI.Shell;

/// <summary>
/// The shell's file operation engine (CLSID_FileOperation); created with CoCreateInstance and used
/// through <see cref="IFileOperation"/>.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.0.6000")]
[ComImport]
[Guid("3AD05575-8857-4850-9277-11B85BDB8E09")]
public class FileOperation
{
}
