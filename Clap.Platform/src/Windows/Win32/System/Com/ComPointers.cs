using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.System.Com
{
    /// <summary>
    /// A raw COM object pointer seen through IUnknown's vtable (QueryInterface, AddRef, Release).
    /// Used where a struct field or union holds an interface pointer that the runtime does not
    /// marshal. The caller owns the reference count.
    /// </summary>
    [Guid("00000000-0000-0000-C000-000000000046")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public unsafe partial struct IUnknown
    {
        private void** lpVtbl;

        public HRESULT QueryInterface(Guid* riid, void** ppvObject) => ((delegate* unmanaged[Stdcall]<IUnknown*, Guid*, void**, HRESULT>)lpVtbl[0])((IUnknown*)Unsafe.AsPointer(ref this), riid, ppvObject);

        public uint AddRef() => ((delegate* unmanaged[Stdcall]<IUnknown*, uint>)lpVtbl[1])((IUnknown*)Unsafe.AsPointer(ref this));

        public uint Release() => ((delegate* unmanaged[Stdcall]<IUnknown*, uint>)lpVtbl[2])((IUnknown*)Unsafe.AsPointer(ref this));
    }

    /// <summary>An IDispatch pointer held in a VARIANT or PROPVARIANT; its first three slots are IUnknown's.</summary>
    [Guid("00020400-0000-0000-C000-000000000046")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public unsafe partial struct IDispatch_unmanaged
    {
        private void** lpVtbl;

        public uint AddRef() => ((delegate* unmanaged[Stdcall]<IDispatch_unmanaged*, uint>)lpVtbl[1])((IDispatch_unmanaged*)Unsafe.AsPointer(ref this));

        public uint Release() => ((delegate* unmanaged[Stdcall]<IDispatch_unmanaged*, uint>)lpVtbl[2])((IDispatch_unmanaged*)Unsafe.AsPointer(ref this));
    }

    /// <summary>An IStream pointer held in a PROPVARIANT or STGMEDIUM.</summary>
    [Guid("0000000C-0000-0000-C000-000000000046")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public unsafe partial struct IStream_unmanaged
    {
        private void** lpVtbl;

        public uint AddRef() => ((delegate* unmanaged[Stdcall]<IStream_unmanaged*, uint>)lpVtbl[1])((IStream_unmanaged*)Unsafe.AsPointer(ref this));

        public uint Release() => ((delegate* unmanaged[Stdcall]<IStream_unmanaged*, uint>)lpVtbl[2])((IStream_unmanaged*)Unsafe.AsPointer(ref this));
    }

    /// <summary>An ITypeComp pointer returned through BINDPTR.</summary>
    [Guid("00020403-0000-0000-C000-000000000046")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public unsafe partial struct ITypeComp_unmanaged
    {
        private void** lpVtbl;

        public uint AddRef() => ((delegate* unmanaged[Stdcall]<ITypeComp_unmanaged*, uint>)lpVtbl[1])((ITypeComp_unmanaged*)Unsafe.AsPointer(ref this));

        public uint Release() => ((delegate* unmanaged[Stdcall]<ITypeComp_unmanaged*, uint>)lpVtbl[2])((ITypeComp_unmanaged*)Unsafe.AsPointer(ref this));
    }

    /// <summary>
    /// A safe array descriptor. The data at pvData is cbElements * (product of the bounds) bytes,
    /// with rgsabound holding cDims bounds (only the first is declared inline).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct SAFEARRAY
    {
        public ushort cDims;
        public ushort fFeatures;
        public uint cbElements;
        public uint cLocks;
        public unsafe void* pvData;
        public SAFEARRAYBOUND rgsabound;
    }

    /// <summary>An array type in type information: its element type and cDims bounds.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct ARRAYDESC
    {
        public TYPEDESC tdescElem;
        public ushort cDims;
        public SAFEARRAYBOUND rgbounds;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [Flags]
    public enum VARFLAGS : ushort
    {
        VARFLAG_FREADONLY = 0x1,
        VARFLAG_FSOURCE = 0x2,
        VARFLAG_FBINDABLE = 0x4,
        VARFLAG_FREQUESTEDIT = 0x8,
        VARFLAG_FDISPLAYBIND = 0x10,
        VARFLAG_FDEFAULTBIND = 0x20,
        VARFLAG_FHIDDEN = 0x40,
        VARFLAG_FRESTRICTED = 0x80,
        VARFLAG_FDEFAULTCOLLELEM = 0x100,
        VARFLAG_FUIDEFAULT = 0x200,
        VARFLAG_FNONBROWSABLE = 0x400,
        VARFLAG_FREPLACEABLE = 0x800,
        VARFLAG_FIMMEDIATEBIND = 0x1000,
    }

    /// <summary>
    /// The target device of a FORMATETC. The four offsets index into tdData, counted in bytes from
    /// the start of this structure.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct DVTARGETDEVICE
    {
        public uint tdSize;
        public ushort tdDriverNameOffset;
        public ushort tdDeviceNameOffset;
        public ushort tdPortNameOffset;
        public ushort tdExtDevmodeOffset;
        public byte tdData;
    }

    /// <summary>
    /// A storage medium of a data transfer. tymed (TYMED_*) says which member of u is valid; the
    /// medium is freed with ReleaseStgMedium, which calls pUnkForRelease when it is set.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct STGMEDIUM
    {
        public uint tymed;
        public _Anonymous_e__Union u;
        public unsafe IUnknown* pUnkForRelease;

        [StructLayout(LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
        public partial struct _Anonymous_e__Union
        {
            [FieldOffset(0)]
            public nint hBitmap;
            [FieldOffset(0)]
            public unsafe void* hMetaFilePict;
            [FieldOffset(0)]
            public nint hEnhMetaFile;
            [FieldOffset(0)]
            public HGLOBAL hGlobal;
            [FieldOffset(0)]
            public PWSTR lpszFileName;
            [FieldOffset(0)]
            public unsafe IStream_unmanaged* pstm;
            [FieldOffset(0)]
            public unsafe void* pstg;
        }
    }

    /// <summary>Statistics of a stream or storage, as IStream.Stat fills them.</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct STATSTG
    {
        public PWSTR pwcsName;
        public uint type;
        public ulong cbSize;
        public global::System.Runtime.InteropServices.ComTypes.FILETIME mtime;
        public global::System.Runtime.InteropServices.ComTypes.FILETIME ctime;
        public global::System.Runtime.InteropServices.ComTypes.FILETIME atime;
        public uint grfMode;
        public uint grfLocksSupported;
        public Guid clsid;
        public uint grfStateBits;
        public uint reserved;
    }
}

namespace Windows.Win32.System.Com.StructuredStorage
{
    /// <summary>An IStorage pointer held in a PROPVARIANT.</summary>
    [Guid("0000000B-0000-0000-C000-000000000046")]
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public unsafe partial struct IStorage_unmanaged
    {
        private void** lpVtbl;

        public uint AddRef() => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, uint>)lpVtbl[1])((IStorage_unmanaged*)Unsafe.AsPointer(ref this));

        public uint Release() => ((delegate* unmanaged[Stdcall]<IStorage_unmanaged*, uint>)lpVtbl[2])((IStorage_unmanaged*)Unsafe.AsPointer(ref this));
    }
}
