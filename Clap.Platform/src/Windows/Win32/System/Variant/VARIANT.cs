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
        /// <summary>
        /// Modifiers combine with a base type: VT_VECTOR | VT_UI4 is 4096 + 19 = 4115 (0x1013).
        /// </summary>
        VT_UI4 = 19,
        VT_UI8 = 21,
        VT_BLOB = 65,
        VT_VECTOR = 4096,
        VT_ARRAY = 8192,
        VT_BYREF = 16384,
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
            /// <summary>
            /// DECIMAL's first reserved word overlays vt, so after writing decVal, set vt to
            /// VT_DECIMAL again.
            /// </summary>
            [FieldOffset(0)]
            public _Anonymous_e__Struct Anonymous;
            [FieldOffset(0)]
            public DECIMAL decVal;

            [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
            public partial struct _Anonymous_e__Struct
            {
                /// <summary>
                /// vt is followed by three reserved words, so the value union starts at byte 8.
                /// </summary>
                public VARENUM vt;
                public ushort wReserved1;
                public ushort wReserved2;
                public ushort wReserved3;
                public _Anonymous_e__Union Anonymous;

                [StructLayout(LayoutKind.Explicit)]
                [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
                public partial struct _Anonymous_e__Union
                {
                    /// <summary>
                    /// Every member sits at offset 0. Only the one vt names holds meaning; reading
                    /// any other reinterprets the same bytes.
                    /// </summary>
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
                    /// <summary>
                    /// VARIANT_BOOL true is -1, not 1.
                    /// </summary>
                    [FieldOffset(0)]
                    public VARIANT_BOOL boolVal;
                    [FieldOffset(0)]
                    public int scode;
                    [FieldOffset(0)]
                    public CY cyVal;
                    /// <summary>
                    /// An OLE Automation date; convert it with DateTime.FromOADate.
                    /// </summary>
                    [FieldOffset(0)]
                    public double date;
                    /// <summary>
                    /// VariantClear frees this string when vt is VT_BSTR, so do not free it
                    /// separately as well.
                    /// </summary>
                    [FieldOffset(0)]
                    public BSTR bstrVal;
                    [FieldOffset(0)]
                    public unsafe IUnknown* punkVal;
                    [FieldOffset(0)]
                    public unsafe IDispatch_unmanaged* pdispVal;
                    [FieldOffset(0)]
                    public unsafe SAFEARRAY* parray;
                    /// <summary>
                    /// Used when vt has VT_BYREF, and points to a value of the base type.
                    /// </summary>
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
                        /// <summary>
                        /// These two pointers make this the widest member: 16 bytes on x64 and 8 on
                        /// x86. With the 8-byte header, that gives the 24- and 16-byte totals.
                        /// </summary>
                        public unsafe void* pvRecord;
                        public unsafe void* pRecInfo;
                    }
                }
            }
        }
    }
}
