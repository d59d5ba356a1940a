using global::System;
using global::System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.System.Variant
{
    /// <summary>
    /// The variant type tags. The low 12 bits name the type; VT_VECTOR, VT_ARRAY and VT_BYREF are
    /// modifier bits combined with it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [Flags]
    public enum VARENUM : ushort
    {
        VT_EMPTY = 0,
        VT_NULL = 1,
        VT_I2 = 2,
        VT_I4 = 3,
        VT_R4 = 4,
        VT_R8 = 5,
        VT_CY = 6,
        VT_DATE = 7,
        VT_BSTR = 8,
        VT_DISPATCH = 9,
        VT_ERROR = 10,
        VT_BOOL = 11,
        VT_VARIANT = 12,
        VT_UNKNOWN = 13,
        VT_DECIMAL = 14,
        VT_I1 = 16,
        VT_UI1 = 17,
        VT_UI2 = 18,
        VT_UI4 = 19,
        VT_I8 = 20,
        VT_UI8 = 21,
        VT_INT = 22,
        VT_UINT = 23,
        VT_VOID = 24,
        VT_HRESULT = 25,
        VT_PTR = 26,
        VT_SAFEARRAY = 27,
        VT_CARRAY = 28,
        VT_USERDEFINED = 29,
        VT_LPSTR = 30,
        VT_LPWSTR = 31,
        VT_RECORD = 36,
        VT_INT_PTR = 37,
        VT_UINT_PTR = 38,
        VT_FILETIME = 64,
        VT_BLOB = 65,
        VT_STREAM = 66,
        VT_STORAGE = 67,
        VT_STREAMED_OBJECT = 68,
        VT_STORED_OBJECT = 69,
        VT_BLOB_OBJECT = 70,
        VT_CF = 71,
        VT_CLSID = 72,
        VT_VERSIONED_STREAM = 73,
        VT_BSTR_BLOB = 4095,
        VT_VECTOR = 4096,
        VT_ARRAY = 8192,
        VT_BYREF = 16384,
        VT_RESERVED = 32768,
        VT_ILLEGAL = 65535,
        VT_ILLEGALMASKED = 4095,
        VT_TYPEMASK = 4095,
    }

    /// <summary>
    /// An OLE Automation VARIANT (16 bytes on x86, 24 on x64): the vt tag, three reserved words and
    /// a union whose valid member vt selects. DECIMAL overlays the whole structure.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct VARIANT_unmanaged
    {
        public _Anonymous_e__Union Anonymous;

        [StructLayout(LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
        public partial struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            public _Anonymous_e__Struct Anonymous;
            [FieldOffset(0)]
            public DECIMAL decVal;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
            public partial struct _Anonymous_e__Struct
            {
                public VARENUM vt;
                public ushort wReserved1;
                public ushort wReserved2;
                public ushort wReserved3;
                public _Anonymous_e__Union Anonymous;

                [StructLayout(LayoutKind.Explicit)]
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
                public partial struct _Anonymous_e__Union
                {
                    [FieldOffset(0)]
                    public long llVal;
                    [FieldOffset(0)]
                    public int lVal;
                    [FieldOffset(0)]
                    public byte bVal;
                    [FieldOffset(0)]
                    public short iVal;
                    [FieldOffset(0)]
                    public float fltVal;
                    [FieldOffset(0)]
                    public double dblVal;
                    [FieldOffset(0)]
                    public VARIANT_BOOL boolVal;
                    [FieldOffset(0)]
                    public int scode;
                    [FieldOffset(0)]
                    public CY cyVal;
                    [FieldOffset(0)]
                    public double date;
                    [FieldOffset(0)]
                    public BSTR bstrVal;
                    [FieldOffset(0)]
                    public unsafe IUnknown* punkVal;
                    [FieldOffset(0)]
                    public unsafe IDispatch_unmanaged* pdispVal;
                    [FieldOffset(0)]
                    public unsafe SAFEARRAY* parray;
                    [FieldOffset(0)]
                    public unsafe void* byref;
                    [FieldOffset(0)]
                    public sbyte cVal;
                    [FieldOffset(0)]
                    public ushort uiVal;
                    [FieldOffset(0)]
                    public uint ulVal;
                    [FieldOffset(0)]
                    public ulong ullVal;
                    [FieldOffset(0)]
                    public int intVal;
                    [FieldOffset(0)]
                    public uint uintVal;
                    [FieldOffset(0)]
                    public _Anonymous_e__Struct Anonymous;

                    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
                    public partial struct _Anonymous_e__Struct
                    {
                        public unsafe void* pvRecord;
                        public unsafe void* pRecInfo;
                    }
                }
            }
        }
    }
}
