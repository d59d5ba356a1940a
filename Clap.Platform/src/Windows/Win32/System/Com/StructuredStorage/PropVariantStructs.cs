using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Variant;

namespace Windows.Win32.System.Com.StructuredStorage;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[StructLayout(LayoutKind.Sequential)]
public struct VERSIONEDSTREAM_unmanaged
{
    public global::System.Guid guidVersion;
    public unsafe IStream_unmanaged* pStream;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct PROPVARIANT_unmanaged
{
    public _Anonymous_e__Union_unmanaged Anonymous;

    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [StructLayout(LayoutKind.Explicit)]
    public struct _Anonymous_e__Union_unmanaged
    {
        [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
        public _Anonymous_e__Struct_unmanaged Anonymous;
        [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
        public DECIMAL decVal;

        [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
        public struct _Anonymous_e__Struct_unmanaged
        {
            public VARENUM vt;
            public ushort wReserved1;
            public ushort wReserved2;
            public ushort wReserved3;
            public _Anonymous_e__Union_unmanaged Anonymous;

            [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
            [StructLayout(LayoutKind.Explicit)]
            public struct _Anonymous_e__Union_unmanaged
            {
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CHAR cVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public byte bVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public short iVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public ushort uiVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public int lVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public uint ulVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public int intVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public uint uintVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public long hVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public ulong uhVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public float fltVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public double dblVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public VARIANT_BOOL boolVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public VARIANT_BOOL __OBSOLETE__VARIANT_BOOL;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public int scode;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CY cyVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public double date;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public global::System.Runtime.InteropServices.ComTypes.FILETIME filetime;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe global::System.Guid* puuid;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe CLIPDATA* pclipdata;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public BSTR bstrVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public BSTRBLOB bstrblobVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public BLOB blob;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public PSTR pszVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public PWSTR pwszVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe IUnknown* punkVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe IDispatch_unmanaged* pdispVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe IStream_unmanaged* pStream;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe IStorage_unmanaged* pStorage;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe VERSIONEDSTREAM_unmanaged* pVersionedStream;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe SAFEARRAY* parray;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAC cac;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAUB caub;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAI cai;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAUI caui;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAL cal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAUL caul;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAH cah;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAUH cauh;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAFLT caflt;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CADBL cadbl;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CABOOL cabool;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CASCODE cascode;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CACY cacy;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CADATE cadate;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAFILETIME cafiletime;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CACLSID cauuid;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CACLIPDATA caclipdata;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CABSTR cabstr;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CABSTRBLOB cabstrblob;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CALPSTR calpstr;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CALPWSTR calpwstr;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public CAPROPVARIANT_unmanaged capropvar;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public PSTR pcVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe byte* pbVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe short* piVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe ushort* puiVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe int* plVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe uint* pulVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe int* pintVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe uint* puintVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe float* pfltVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe double* pdblVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe VARIANT_BOOL* pboolVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe DECIMAL* pdecVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe int* pscode;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe CY* pcyVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe double* pdate;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe BSTR* pbstrVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe IUnknown** ppunkVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe IDispatch_unmanaged** ppdispVal;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe SAFEARRAY** pparray;
                [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
                public unsafe PROPVARIANT_unmanaged* pvarVal;
            }
        }
    }
}
