/*
 * Declares enums and value types that describe type information: library attributes, type
 * descriptors and variable descriptors. TYPEDESC and VARDESC_unmanaged each carry an untagged
 * union, so another field has to decide which member is meaningful before it is read.
 */
using global::System;
using global::System.CodeDom.Compiler;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using global::System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Ole;
using Windows.Win32.System.Variant;
namespace Windows.Win32.System.Com;
/// <summary>
/// Backed by int with explicit values 0 to 3, so it takes 32 bits wherever it appears, such as
/// TLIBATTR.syskind.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum SYSKIND : int
{
    SYS_WIN16 = 0,
    SYS_WIN32 = 1,
    SYS_MAC = 2,
    SYS_WIN64 = 3,
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct TLIBATTR
{
    public global::System.Guid guid;
    public uint lcid;
    public SYSKIND syskind;
    public ushort wMajorVerNum;
    public ushort wMinorVerNum;
    public ushort wLibFlags;
}
/// <summary>
/// The union is declared before vt, so in memory the pointer or handle comes first and the tag
/// comes second. vt is the only other field, so it is what chooses among lptdesc, lpadesc and
/// hreftype.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct TYPEDESC
{
    public _Anonymous_e__Union Anonymous;
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct _Anonymous_e__Union
    {
        /// <summary>
        /// lptdesc points at another TYPEDESC, so descriptors can form a chain in which each link
        /// has its own vt.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public unsafe TYPEDESC* lptdesc;
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public unsafe ARRAYDESC* lpadesc;
        /// <summary>
        /// hreftype is 32 bits and shares storage with the pointers. In a 64-bit process, writing
        /// it leaves the upper pointer bytes unchanged.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public uint hreftype;
    }
    public VARENUM vt;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct VARDESC_unmanaged
{
    public int memid;
    public PWSTR lpstrSchema;
    public _Anonymous_e__Union_unmanaged Anonymous;
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct _Anonymous_e__Union_unmanaged
    {
        /// <summary>
        /// oInst and lpvarValue share storage, so only one holds a meaningful value, and another
        /// field has to tell the reader which one to use.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public uint oInst;
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public unsafe VARIANT_unmanaged* lpvarValue;
    }
    public ELEMDESC_unmanaged elemdescVar;
    public VARFLAGS wVarFlags;
    public VARKIND varkind;
}
/// <summary>
/// Backed by int with explicit values 0 to 3.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum VARKIND : int
{
    VAR_PERINSTANCE = 0,
    VAR_STATIC = 1,
    VAR_CONST = 2,
    VAR_DISPATCH = 3,
}
