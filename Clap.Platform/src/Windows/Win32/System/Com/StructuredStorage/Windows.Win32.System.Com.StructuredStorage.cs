/*
 * Declares value types for a tagged value union, PROPVARIANT, and for the counted arrays and byte
 * runs that its union can hold. Each counted array pairs an element count with a pointer to its
 * first element, and each byte run pairs a byte count with a byte pointer. A PROPVARIANT is read
 * by checking its type tag vt first and then reading only the one union member that tag selects,
 * because every union member starts at the same offset. These structs hold raw pointers, so
 * copying one copies addresses and not the memory behind them.
 */
using global::System;
using global::System.CodeDom.Compiler;
using global::System.Diagnostics;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices.ComTypes;
using global::System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Variant;
namespace Windows.Win32.System.Com.StructuredStorage;
/// <summary>
/// A byte run of cbSize bytes starting at pData. Nothing here marks an end, so cbSize alone bounds
/// any read, and a cbSize of zero means no byte may be read through pData.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct BSTRBLOB
{
    public uint cbSize;
    public unsafe byte* pData;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CABOOL
{
    /// <summary>
    /// Every CA* struct in this file has this shape: cElems counts the elements and pElems points
    /// at the first one, so the buffer spans cElems times the element size. For example, CABOOL
    /// with cElems 3 addresses three VARIANT_BOOL values, and with cElems 0 pElems must not be
    /// dereferenced.
    /// </summary>
    public uint cElems;
    public unsafe VARIANT_BOOL* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CABSTR
{
    public uint cElems;
    public unsafe BSTR* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CABSTRBLOB
{
    public uint cElems;
    public unsafe BSTRBLOB* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAC
{
    public uint cElems;
    /// <summary>
    /// Unlike the other CA* structs, pElems here is a PSTR rather than a raw pointer, but cElems
    /// still bounds how many chars may be read.
    /// </summary>
    public PSTR pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CACLIPDATA
{
    public uint cElems;
    public unsafe CLIPDATA* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CACLSID
{
    public uint cElems;
    public unsafe global::System.Guid* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CACY
{
    public uint cElems;
    public unsafe CY* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CADATE
{
    public uint cElems;
    /// <summary>
    /// CADATE and CADBL have the same layout over double, so only the vt tag of the enclosing value
    /// tells a date array from a plain double array.
    /// </summary>
    public unsafe double* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CADBL
{
    public uint cElems;
    public unsafe double* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAFILETIME
{
    public uint cElems;
    public unsafe FILETIME* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAFLT
{
    public uint cElems;
    public unsafe float* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAH
{
    public uint cElems;
    /// <summary>
    /// Each element is 8 bytes, so cElems 2 spans 16 bytes from pElems. CAUH has the same layout
    /// over ulong.
    /// </summary>
    public unsafe long* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAI
{
    public uint cElems;
    public unsafe short* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAL
{
    public uint cElems;
    public unsafe int* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CALPSTR
{
    public uint cElems;
    public unsafe PSTR* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CALPWSTR
{
    public uint cElems;
    public unsafe PWSTR* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAPROPVARIANT_unmanaged
{
    public uint cElems;
    public unsafe PROPVARIANT_unmanaged* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CASCODE
{
    public uint cElems;
    /// <summary>
    /// This has the same layout as CAL over int, so only the vt tag tells status codes apart from
    /// plain 32-bit integers.
    /// </summary>
    public unsafe int* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAUB
{
    public uint cElems;
    public unsafe byte* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAUH
{
    public uint cElems;
    public unsafe ulong* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAUI
{
    public uint cElems;
    public unsafe ushort* pElems;
}
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CAUL
{
    public uint cElems;
    public unsafe uint* pElems;
}
/// <summary>
/// Pairs an integer format code with a sized byte pointer. cbSize bounds reads through pClipData
/// because no terminator is kept.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CLIPDATA
{
    public uint cbSize;
    public int ulClipFmt;
    public unsafe byte* pClipData;
}
/// <summary>
/// The only field is the outer union, so the struct is as large as that union, which is the larger
/// of the tagged header struct and DECIMAL.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct PROPVARIANT
{
    public _Anonymous_e__Union Anonymous;
    /// <summary>
    /// Two views of the same bytes at offset 0: the tagged header struct, and a DECIMAL that also
    /// covers the tag.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct _Anonymous_e__Union
    {
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public _Anonymous_e__Struct_unmanaged Anonymous;
        /// <summary>
        /// Because decVal starts at offset 0, writing it overwrites vt and the reserved words, so
        /// vt has to be written after decVal or the tag is lost.
        /// </summary>
        [global::System.Runtime.InteropServices.FieldOffset(0)]
        public DECIMAL decVal;
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
        public struct _Anonymous_e__Struct_unmanaged
        {
            /// <summary>
            /// This is the type tag. Readers check it before touching the inner union, because the
            /// union itself does not record which member was last written.
            /// </summary>
            public VARENUM vt;
            /// <summary>
            /// Three reserved 16-bit words sit between the tag and the payload, so the inner union
            /// begins only after them.
            /// </summary>
            public ushort wReserved1;
            public ushort wReserved2;
            public ushort wReserved3;
            public _Anonymous_e__Union_unmanaged Anonymous;
            /// <summary>
            /// Every member below starts at offset 0. The union is therefore as large as its
            /// largest member, and writing one member replaces the bytes that all the others see.
            /// </summary>
            [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
            public struct _Anonymous_e__Union_unmanaged
            {
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CHAR cVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public byte bVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public short iVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public ushort uiVal;
                /// <summary>
                /// lVal, intVal and scode cover the same 32 bits. Setting lVal to 5 and then
                /// reading intVal returns 5. On a little-endian machine, reading bVal afterwards
                /// also returns 5, because it sees only the first byte.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public int lVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public uint ulVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public int intVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public uint uintVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public long hVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public ulong uhVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public float fltVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public double dblVal;
                /// <summary>
                /// boolVal and the member below it cover the same VARIANT_BOOL, so both always read
                /// the same value.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public VARIANT_BOOL boolVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public VARIANT_BOOL __OBSOLETE__VARIANT_BOOL;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public int scode;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CY cyVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public double date;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public FILETIME filetime;
                /// <summary>
                /// puuid and pclipdata hold only addresses. The Guid or clip data they point at
                /// lives outside the union, so copying the value copies the address, not the data.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe global::System.Guid* puuid;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe CLIPDATA* pclipdata;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public BSTR bstrVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public BSTRBLOB bstrblobVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public BLOB blob;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public PSTR pszVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public PWSTR pwszVal;
                /// <summary>
                /// Interface pointers are stored as plain addresses. Assigning or overwriting this
                /// field neither adds nor releases a reference.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe IUnknown* punkVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe IDispatch_unmanaged* pdispVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe IStream_unmanaged* pStream;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe IStorage_unmanaged* pStorage;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe VERSIONEDSTREAM_unmanaged* pVersionedStream;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe SAFEARRAY* parray;
                /// <summary>
                /// Each CA* member puts its uint count first and its element pointer after it. All
                /// the counted arrays therefore share the same two slots, and vt alone decides the
                /// element type.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAC cac;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAUB caub;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAI cai;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAUI caui;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAL cal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAUL caul;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAH cah;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAUH cauh;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAFLT caflt;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CADBL cadbl;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CABOOL cabool;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CASCODE cascode;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CACY cacy;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CADATE cadate;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAFILETIME cafiletime;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CACLSID cauuid;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CACLIPDATA caclipdata;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CABSTR cabstr;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CABSTRBLOB cabstrblob;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CALPSTR calpstr;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CALPWSTR calpwstr;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public CAPROPVARIANT_unmanaged capropvar;
                /// <summary>
                /// From pcVal onward every member points at a single value stored elsewhere, so
                /// writing through one changes that target and not this union. pcVal is a PSTR,
                /// while the rest are raw pointers.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public PSTR pcVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe byte* pbVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe short* piVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe ushort* puiVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe int* plVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe uint* pulVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe int* pintVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe uint* puintVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe float* pfltVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe double* pdblVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe VARIANT_BOOL* pboolVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe DECIMAL* pdecVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe int* pscode;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe CY* pcyVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe double* pdate;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe BSTR* pbstrVal;
                /// <summary>
                /// These three add a second level of indirection: the union holds the address of a
                /// slot, and that slot itself holds a pointer.
                /// </summary>
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe IUnknown** ppunkVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe IDispatch_unmanaged** ppdispVal;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe SAFEARRAY** pparray;
                [global::System.Runtime.InteropServices.FieldOffset(0)]
                public unsafe PROPVARIANT_unmanaged* pvarVal;
            }
        }
    }
}
