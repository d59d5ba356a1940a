/*
 * Declares the COM interop surface for this namespace: calling-convention, activation, dispatch
 * and type-library enums, the raw structs those calls pass by pointer, and the COM interfaces for
 * data transfer, monikers, binding contexts, the running object table and streams. All of it is
 * attribute-driven, so nothing here holds state or runs logic. The runtime builds call stubs from
 * the interface declarations, and the struct layouts must match the native ones byte for byte.
 * Several interfaces repeat their base interface's methods so that vtable slots line up, and
 * callers choose between HRESULT checks and exceptions according to where [PreserveSig] appears.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Variant;

namespace Windows.Win32.System.Com;

/// <summary>
/// Calling conventions as recorded in type-library function descriptions;
/// FUNCDESC_unmanaged.callconv holds one of these.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum CALLCONV : int
{
    CC_FASTCALL = 0,
    CC_CDECL = 1,
    CC_MSCPASCAL = 2,
    /// <summary>
    /// CC_PASCAL has the same value as CC_MSCPASCAL, so Enum.ToString on 2 may print either name;
    /// compare values, not names.
    /// </summary>
    CC_PASCAL = 2,
    CC_MACPASCAL = 3,
    CC_STDCALL = 4,
    CC_FPFASTCALL = 5,
    CC_SYSCALL = 6,
    CC_MPWCDECL = 7,
    CC_MPWPASCAL = 8,
    /// <summary>
    /// CC_MAX marks the end of the range rather than naming a convention.
    /// </summary>
    CC_MAX = 9,
}

/// <summary>
/// Class-context bits for COM activation; callers OR several together to say where a server may
/// run.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum CLSCTX : uint
{
    CLSCTX_INPROC_SERVER = 0x1,
    CLSCTX_INPROC_HANDLER = 0x2,
    CLSCTX_LOCAL_SERVER = 0x4,
    CLSCTX_INPROC_SERVER16 = 0x8,
    CLSCTX_REMOTE_SERVER = 0x10,
    CLSCTX_INPROC_HANDLER16 = 0x20,
    CLSCTX_RESERVED1 = 0x40,
    CLSCTX_RESERVED2 = 0x80,
    CLSCTX_RESERVED3 = 0x100,
    CLSCTX_RESERVED4 = 0x200,
    CLSCTX_NO_CODE_DOWNLOAD = 0x400,
    CLSCTX_RESERVED5 = 0x800,
    CLSCTX_NO_CUSTOM_MARSHAL = 0x1000,
    CLSCTX_ENABLE_CODE_DOWNLOAD = 0x2000,
    CLSCTX_NO_FAILURE_LOG = 0x4000,
    CLSCTX_DISABLE_AAA = 0x8000,
    CLSCTX_ENABLE_AAA = 0x10000,
    CLSCTX_FROM_DEFAULT_CONTEXT = 0x20000,
    CLSCTX_ACTIVATE_X86_SERVER = 0x40000,
    /// <summary>
    /// Same bit as CLSCTX_ACTIVATE_X86_SERVER, so the two names are interchangeable.
    /// </summary>
    CLSCTX_ACTIVATE_32_BIT_SERVER = 0x40000,
    CLSCTX_ACTIVATE_64_BIT_SERVER = 0x80000,
    CLSCTX_ENABLE_CLOAKING = 0x100000,
    CLSCTX_APPCONTAINER = 0x400000,
    CLSCTX_ACTIVATE_AAA_AS_IU = 0x800000,
    CLSCTX_RESERVED6 = 0x1000000,
    CLSCTX_ACTIVATE_ARM32_SERVER = 0x2000000,
    CLSCTX_ALLOW_LOWER_TRUST_REGISTRATION = 0x4000000,
    CLSCTX_SERVER_MUST_BE_EQUAL_OR_GREATER_PRIVILEGE = 0x8000000,
    CLSCTX_DO_NOT_ELEVATE_SERVER = 0x10000000,
    /// <summary>
    /// This is the top bit, which is why the enum is backed by uint; with int it would be negative.
    /// </summary>
    CLSCTX_PS_DLL = 0x80000000,
    /// <summary>
    /// Works out to 0x1 | 0x2 | 0x4 | 0x10 = 0x17, so the 16-bit and reserved contexts are left
    /// out.
    /// </summary>
    CLSCTX_ALL = CLSCTX_INPROC_SERVER | CLSCTX_INPROC_HANDLER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
    /// <summary>
    /// Works out to 0x15: CLSCTX_ALL without CLSCTX_INPROC_HANDLER.
    /// </summary>
    CLSCTX_SERVER = CLSCTX_INPROC_SERVER | CLSCTX_LOCAL_SERVER | CLSCTX_REMOTE_SERVER,
}

/// <summary>
/// The COM currency value: a signed 64-bit count of ten-thousandths, so 1.5 is stored as int64
/// 15000; the explicit layout overlays the two views on the same eight bytes.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[StructLayout(LayoutKind.Explicit)]
public struct CY
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct _Anonymous_e__Struct
    {
        public uint Lo;

        public int Hi;
    }

    /// <summary>
    /// On little-endian Windows, Lo is the low 32 bits and Hi the signed high 32 bits of int64; for
    /// example int64 = -1 reads as Lo = 0xFFFFFFFF, Hi = -1.
    /// </summary>
    [FieldOffset(0)]
    public _Anonymous_e__Struct Anonymous;

    [FieldOffset(0)]
    public long int64;
}

/// <summary>
/// Says which kind of description ITypeComp binding produced, and so which pointer in the result
/// may be read.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum DESCKIND : int
{
    DESCKIND_NONE = 0,
    DESCKIND_FUNCDESC = 1,
    DESCKIND_VARDESC = 2,
    DESCKIND_TYPECOMP = 3,
    DESCKIND_IMPLICITAPPOBJ = 4,
    DESCKIND_MAX = 5,
}

/// <summary>
///  Defines flags for use in the <c>wFlags</c> parameter of the <c>IDispatch.Invoke</c> method.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum DISPATCH_FLAGS : ushort
{
    /// <summary>
    ///  The member is invoked as a method. If a property has the same name, both this and the
    ///  <c>DISPATCH_PROPERTYGET</c> flag can be set.
    /// </summary>
    DISPATCH_METHOD = 0x0001,

    /// <summary>The member is retrieved as a property or data member.</summary>
    DISPATCH_PROPERTYGET = 0x0002,

    /// <summary>The member is changed as a property or data member.</summary>
    DISPATCH_PROPERTYPUT = 0x0004,

    /// <summary>The member is changed by using a reference assignment, rather than a value assignment.</summary>
    DISPATCH_PROPERTYPUTREF = 0x0008,
}

/// <summary>
///  Contains the arguments passed to a method or property by <c>IDispatch::Invoke</c>.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public unsafe struct DISPPARAMS_unmanaged
{
    /// <summary>An array of arguments.</summary>
    public VARIANT_unmanaged* rgvarg;

    /// <summary>
    /// DISPIDs of the named arguments, cNamedArgs entries long. Named arguments occupy the first
    /// slots of rgvarg, and rgvarg holds the arguments in reverse order.
    /// </summary>
    public int* rgdispidNamedArgs;

    /// <summary>The number of arguments.</summary>
    public uint cArgs;

    /// <summary>
    /// Cannot exceed cArgs, because each named argument is also one of the cArgs entries in rgvarg.
    /// </summary>
    public uint cNamedArgs;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct ELEMDESC_unmanaged
{
    /// <summary>
    /// Both members sit at offset 0, so writing one reinterprets the other; the context that
    /// produced the ELEMDESC decides which view is meaningful.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [StructLayout(LayoutKind.Explicit)]
    public struct _Anonymous_e__Union_unmanaged
    {
        [FieldOffset(0)]
        public IDLDESC idldesc;

        [FieldOffset(0)]
        public Windows.Win32.System.Ole.PARAMDESC_unmanaged paramdesc;
    }

    public TYPEDESC tdesc;

    public _Anonymous_e__Union_unmanaged Anonymous;
}

/// <summary>
/// Filled by an IDispatch.Invoke failure. Callers read either wCode or scode, not both, and must
/// free the three BSTRs they receive.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public unsafe struct EXCEPINFO_unmanaged
{
    public ushort wCode;

    public ushort wReserved;

    public BSTR bstrSource;

    public BSTR bstrDescription;

    public BSTR bstrHelpFile;

    public uint dwHelpContext;

    public void* pvReserved;

    /// <summary>
    /// When not null, callers invoke this with the struct's own address to have the remaining
    /// fields filled in lazily before reading them.
    /// </summary>
    public delegate* unmanaged[Stdcall]<EXCEPINFO_unmanaged*, HRESULT> pfnDeferredFillIn;

    public int scode;
}

/// <summary>
/// Describes one data format offered or requested through IDataObject: the clipboard format, target
/// device, aspect, page index and storage-medium bits.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public unsafe struct FORMATETC
{
    public ushort cfFormat;

    /// <summary>
    /// Null means device-independent data.
    /// </summary>
    public DVTARGETDEVICE* ptd;

    public uint dwAspect;

    /// <summary>
    /// -1 requests the whole of the data rather than one page.
    /// </summary>
    public int lindex;

    public uint tymed;
}

/// <summary>
/// Raw type-library function description. Its pointers refer to memory owned by the type-info
/// object that returned it, and they stay valid only until that description is released.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public unsafe struct FUNCDESC_unmanaged
{
    public int memid;

    /// <summary>
    /// Points to cScodes return codes.
    /// </summary>
    public int* lprgscode;

    /// <summary>
    /// Points to cParams element descriptions, one per parameter, in declaration order.
    /// </summary>
    public ELEMDESC_unmanaged* lprgelemdescParam;

    public FUNCKIND funckind;

    public INVOKEKIND invkind;

    public CALLCONV callconv;

    public short cParams;

    /// <summary>
    /// Counts optional parameters; -1 means the last parameter collects variable arguments.
    /// </summary>
    public short cParamsOpt;

    /// <summary>
    /// Vtable offset of the function; meaningful for virtual function kinds.
    /// </summary>
    public short oVft;

    public short cScodes;

    public ELEMDESC_unmanaged elemdescFunc;

    public FUNCFLAGS wFuncFlags;
}

/// <summary>
/// Single-bit values that type libraries combine into wFuncFlags.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum FUNCFLAGS : ushort
{
    FUNCFLAG_FRESTRICTED = 0x1,
    FUNCFLAG_FSOURCE = 0x2,
    FUNCFLAG_FBINDABLE = 0x4,
    FUNCFLAG_FREQUESTEDIT = 0x8,
    FUNCFLAG_FDISPLAYBIND = 0x10,
    FUNCFLAG_FDEFAULTBIND = 0x20,
    FUNCFLAG_FHIDDEN = 0x40,
    FUNCFLAG_FUSESGETLASTERROR = 0x80,
    FUNCFLAG_FDEFAULTCOLLELEM = 0x100,
    FUNCFLAG_FUIDEFAULT = 0x200,
    FUNCFLAG_FNONBROWSABLE = 0x400,
    FUNCFLAG_FREPLACEABLE = 0x800,
    FUNCFLAG_FIMMEDIATEBIND = 0x1000,
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum FUNCKIND : int
{
    FUNC_VIRTUAL = 0,
    FUNC_PUREVIRTUAL = 1,
    FUNC_NONVIRTUAL = 2,
    FUNC_STATIC = 3,
    FUNC_DISPATCH = 4,
}

/// <summary>
/// Receives notifications from data objects and views. All methods keep their native void
/// signature, so a sink's failure is never reported back to the caller.
/// </summary>
[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("0000010F-0000-0000-C000-000000000046")]
public interface IAdviseSink
{
    /// <summary>
    /// The medium is passed by read-only reference; the sink reads it but does not own or release
    /// it.
    /// </summary>
    [PreserveSig]
    unsafe void OnDataChange(FORMATETC* pFormatetc, in STGMEDIUM pStgmed);

    [PreserveSig]
    void OnViewChange(uint dwAspect, int lindex);

    [PreserveSig]
    void OnRename(IMoniker pmk);

    [PreserveSig]
    void OnSave();

    [PreserveSig]
    void OnClose();
}

/// <summary>
/// Binding context passed to moniker operations. These methods lack [PreserveSig], so the runtime
/// turns any failing HRESULT into an exception.
/// </summary>
[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("0000000E-0000-0000-C000-000000000046")]
public interface IBindCtx
{
    void RegisterObjectBound([MarshalAs(UnmanagedType.IUnknown)] object punk);

    void RevokeObjectBound([MarshalAs(UnmanagedType.IUnknown)] object punk);

    void ReleaseBoundObjects();

    unsafe void SetBindOptions(BIND_OPTS* pbindopts);

    unsafe void GetBindOptions(BIND_OPTS* pbindopts);

    void GetRunningObjectTable(out IRunningObjectTable pprot);

    /// <summary>
    /// Stores punk under a string key; GetObjectParam and RevokeObjectParam use the same key to
    /// look it up or remove it.
    /// </summary>
    void RegisterObjectParam(PWSTR pszKey, [MarshalAs(UnmanagedType.IUnknown)] object punk);

    void GetObjectParam(PWSTR pszKey, [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

    void EnumObjectParam(out IEnumString ppenum);

    void RevokeObjectParam(PWSTR pszKey);
}

/// <summary>
/// Parameter direction flags for a type-library element, overlaid with PARAMDESC in ELEMDESC.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct IDLDESC
{
    public nuint dwReserved;

    public IDLFLAGS wIDLFlags;
}

[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum IDLFLAGS : ushort
{
    IDLFLAG_NONE = 0,
    IDLFLAG_FIN = 0x1,
    IDLFLAG_FOUT = 0x2,
    IDLFLAG_FLCID = 0x4,
    IDLFLAG_FRETVAL = 0x8,
}

/// <summary>
/// Data-transfer interface used by clipboard and drag-and-drop.
/// </summary>
[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("0000010E-0000-0000-C000-000000000046")]
public interface IDataObject
{
    /// <summary>
    /// The returned medium belongs to the caller, who must release it.
    /// </summary>
    unsafe void GetData(FORMATETC* pformatetcIn, out STGMEDIUM pmedium);

    unsafe void GetDataHere(FORMATETC* pformatetc, ref STGMEDIUM pmedium);

    /// <summary>
    /// Keeps the raw HRESULT so that callers can test whether a format is supported without
    /// catching exceptions.
    /// </summary>
    [PreserveSig]
    unsafe HRESULT QueryGetData(FORMATETC* pformatetc);

    [PreserveSig]
    unsafe HRESULT GetCanonicalFormatEtc(FORMATETC* pformatectIn, FORMATETC* pformatetcOut);

    unsafe void SetData(FORMATETC* pformatetc, in STGMEDIUM pmedium, BOOL fRelease);

    void EnumFormatEtc(uint dwDirection, out IEnumFORMATETC ppenumFormatEtc);

    /// <summary>
    /// pdwConnection is the token that DUnadvise later takes to remove this sink.
    /// </summary>
    unsafe void DAdvise(FORMATETC* pformatetc, uint advf, IAdviseSink pAdvSink, out uint pdwConnection);

    void DUnadvise(uint dwConnection);

    void EnumDAdvise(out IEnumSTATDATA ppenumAdvise);
}

/// <summary>
/// Enumerates the formats a data object offers.
/// </summary>
[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000103-0000-0000-C000-000000000046")]
public interface IEnumFORMATETC
{
    /// <summary>
    /// Keeps the HRESULT because S_FALSE means fewer than celt items were returned, which is an
    /// ordinary end-of-list result. pceltFetched may be null only when celt is 1.
    /// </summary>
    [PreserveSig]
    unsafe HRESULT Next(uint celt, FORMATETC* rgelt, [Optional] uint* pceltFetched);

    void Skip(uint celt);

    void Reset();

    void Clone(out IEnumFORMATETC ppenum);
}

[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000102-0000-0000-C000-000000000046")]
public interface IEnumMoniker
{
    /// <summary>
    /// SizeParamIndex = 0 has the marshaler size rgelt from celt, so the array must hold at least
    /// celt entries.
    /// </summary>
    [PreserveSig]
    unsafe HRESULT Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IMoniker[] rgelt, [Optional] uint* pceltFetched);

    [PreserveSig]
    HRESULT Skip(uint celt);

    void Reset();

    void Clone(out IEnumMoniker ppenum);
}

[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000105-0000-0000-C000-000000000046")]
public interface IEnumSTATDATA
{
    /// <summary>
    /// Without [PreserveSig], S_FALSE still counts as success and raises no exception, so read
    /// pceltFetched to learn how many entries were filled.
    /// </summary>
    unsafe void Next(uint celt, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] STATDATA[] rgelt, [Optional] uint* pceltFetched);

    void Skip(uint celt);

    void Reset();

    void Clone(out IEnumSTATDATA ppenum);
}

[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000101-0000-0000-C000-000000000046")]
public interface IEnumString
{
    /// <summary>
    /// Each returned string is allocated by the enumerator, and the caller frees it with the COM
    /// task allocator.
    /// </summary>
    [PreserveSig]
    unsafe HRESULT Next(uint celt, PWSTR* rgelt, [Optional] uint* pceltFetched);

    [PreserveSig]
    HRESULT Skip(uint celt);

    void Reset();

    void Clone(out IEnumString ppenum);
}

/// <summary>
/// Flags that describe how a coclass implements one of its interfaces.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum IMPLTYPEFLAGS : int
{
    IMPLTYPEFLAG_FDEFAULT = 0x1,
    IMPLTYPEFLAG_FSOURCE = 0x2,
    IMPLTYPEFLAG_FRESTRICTED = 0x4,
    IMPLTYPEFLAG_FDEFAULTVTABLE = 0x8,
}

/// <summary>
/// The inherited methods are declared again first, in base-interface vtable order, because a
/// ComImport interface's own slot layout does not include its bases; removing or reordering them
/// shifts every later slot.
/// </summary>
[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("0000000F-0000-0000-C000-000000000046")]
public interface IMoniker : IPersistStream, IPersist
{
    new unsafe void GetClassID(Guid* pClassID);

    [PreserveSig]
    new HRESULT IsDirty();

    new void Load(IStream pStm);

    new void Save(IStream pStm, BOOL fClearDirty);

    new void GetSizeMax(out ulong pcbSize);

    /// <summary>
    /// On success ppvResult holds an interface pointer of type riidResult with one reference that
    /// the caller must release.
    /// </summary>
    unsafe void BindToObject(IBindCtx pbc, [Optional] IMoniker? pmkToLeft, Guid* riidResult, out void* ppvResult);

    unsafe void BindToStorage(IBindCtx pbc, [Optional] IMoniker? pmkToLeft, Guid* riid, out void* ppvObj);

    void Reduce(IBindCtx pbc, uint dwReduceHowFar, ref IMoniker? ppmkToLeft, out IMoniker ppmkReduced);

    void ComposeWith(IMoniker pmkRight, BOOL fOnlyIfNotGeneric, out IMoniker ppmkComposite);

    void Enum(BOOL fForward, out IEnumMoniker ppenumMoniker);

    [PreserveSig]
    HRESULT IsEqual(IMoniker pmkOtherMoniker);

    void Hash(out uint pdwHash);

    void IsRunning(IBindCtx pbc, IMoniker? pmkToLeft, IMoniker? pmkNewlyRunning);

    unsafe void GetTimeOfLastChange(IBindCtx pbc, IMoniker? pmkToLeft, global::System.Runtime.InteropServices.ComTypes.FILETIME* pFileTime);

    void Inverse(out IMoniker ppmk);

    void CommonPrefixWith(IMoniker pmkOther, out IMoniker ppmkPrefix);

    void RelativePathTo(IMoniker pmkOther, out IMoniker ppmkRelPath);

    /// <summary>
    /// The display name is allocated with the COM task allocator, and the caller frees it.
    /// </summary>
    unsafe void GetDisplayName(IBindCtx pbc, IMoniker? pmkToLeft, PWSTR* ppszDisplayName);

    void ParseDisplayName(IBindCtx pbc, IMoniker? pmkToLeft, PWSTR pszDisplayName, out uint pchEaten, out IMoniker ppmkOut);

    void IsSystemMoniker(out uint pdwMksys);
}

/// <summary>
/// Uses the same bit values as DISPATCH_FLAGS, so one value can be cast to the other.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum INVOKEKIND : int
{
    INVOKE_FUNC = 1,
    INVOKE_PROPERTYGET = 2,
    INVOKE_PROPERTYPUT = 4,
    INVOKE_PROPERTYPUTREF = 8,
}

/// <summary>
/// Base interface whose single slot reports the class identifier of a persistent object.
/// </summary>
[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("0000010C-0000-0000-C000-000000000046")]
public interface IPersist
{
    unsafe void GetClassID(Guid* pClassID);
}

[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000109-0000-0000-C000-000000000046")]
public interface IPersistStream : IPersist
{
    /// <summary>
    /// GetClassID is repeated so that it occupies the first vtable slot of this interface.
    /// </summary>
    new unsafe void GetClassID(Guid* pClassID);

    [PreserveSig]
    HRESULT IsDirty();

    void Load(IStream pStm);

    void Save(IStream pStm, BOOL fClearDirty);

    void GetSizeMax(out ulong pcbSize);
}

/// <summary>
/// Process-wide table of running objects, keyed by moniker.
/// </summary>
[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("00000010-0000-0000-C000-000000000046")]
public interface IRunningObjectTable
{
    /// <summary>
    /// pdwRegister is the cookie that Revoke and NoteChangeTime expect.
    /// </summary>
    void Register(ROT_FLAGS grfFlags, [MarshalAs(UnmanagedType.IUnknown)] object punkObject, IMoniker pmkObjectName, out uint pdwRegister);

    void Revoke(uint dwRegister);

    void IsRunning(IMoniker pmkObjectName);

    void GetObject(IMoniker pmkObjectName, [MarshalAs(UnmanagedType.IUnknown)] out object ppunkObject);

    unsafe void NoteChangeTime(uint dwRegister, global::System.Runtime.InteropServices.ComTypes.FILETIME* pfiletime);

    unsafe void GetTimeOfLastChange(IMoniker pmkObjectName, global::System.Runtime.InteropServices.ComTypes.FILETIME* pfiletime);

    void EnumRunning(out IEnumMoniker ppenumMoniker);
}

/// <summary>
/// Minimal byte-stream interface. Both methods keep the HRESULT, and the optional count reports how
/// many bytes were actually moved, which can be fewer than cb.
/// </summary>
[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("0C733A30-2A1C-11CE-ADE5-00AA0044773D")]
public unsafe interface ISequentialStream
{
    [PreserveSig]
    HRESULT Read(void* pv, uint cb, [Optional] uint* pcbRead);

    [PreserveSig]
    HRESULT Write(void* pv, uint cb, [Optional] uint* pcbWritten);
}

/// <summary>
/// Seekable stream; Read and Write are redeclared so that they take the first two slots ahead of
/// the stream-specific methods.
/// </summary>
[SupportedOSPlatform("windows5.0")]
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("0000000C-0000-0000-C000-000000000046")]
public interface IStream : ISequentialStream
{
    [PreserveSig]
    new unsafe HRESULT Read(void* pv, uint cb, [Optional] uint* pcbRead);

    [PreserveSig]
    new unsafe HRESULT Write(void* pv, uint cb, [Optional] uint* pcbWritten);

    /// <summary>
    /// System.IO.SeekOrigin values Begin, Current and End are 0, 1 and 2, the same as the native
    /// seek origins, so they pass through unchanged; dlibMove is signed so it can move backward.
    /// </summary>
    unsafe void Seek(long dlibMove, SeekOrigin dwOrigin, [Optional] ulong* plibNewPosition);

    void SetSize(ulong libNewSize);

    unsafe void CopyTo(IStream pstm, ulong cb, [Optional] ulong* pcbRead, [Optional] ulong* pcbWritten);

    /// <summary>
    /// Marshaled as a 4-byte integer to match the native DWORD parameter.
    /// </summary>
    void Commit([MarshalAs(UnmanagedType.U4)] STGC grfCommitFlags);

    void Revert();

    void LockRegion(ulong libOffset, ulong cb, [MarshalAs(UnmanagedType.U4)] LOCKTYPE dwLockType);

    /// <summary>
    /// Takes the lock type as a plain uint, so pass the LOCKTYPE value given to LockRegion, cast,
    /// along with the same offset and length.
    /// </summary>
    void UnlockRegion(ulong libOffset, ulong cb, uint dwLockType);

    /// <summary>
    /// With STATFLAG_DEFAULT the name in the STATSTG is allocated for the caller to free;
    /// STATFLAG_NONAME skips it.
    /// </summary>
    unsafe void Stat(STATSTG* pstatstg, [MarshalAs(UnmanagedType.U4)] STATFLAG grfStatFlag);

    void Clone(out IStream ppstm);
}

/// <summary>
/// Region lock kinds for IStream.LockRegion.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum LOCKTYPE : int
{
    LOCK_WRITE = 1,
    LOCK_EXCLUSIVE = 2,
    LOCK_ONLYONCE = 4,
}

/// <summary>
/// Registration options for IRunningObjectTable.Register.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum ROT_FLAGS : uint
{
    ROTFLAGS_REGISTRATIONKEEPSALIVE = 0x00000001,
    ROTFLAGS_ALLOWANYCLIENT = 0x00000002,
}

/// <summary>
/// One dimension of a SAFEARRAY: cElements entries starting at lLbound, so lLbound 1 with cElements
/// 3 covers indices 1 to 3.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct SAFEARRAYBOUND
{
    public uint cElements;

    public int lLbound;
}

/// <summary>
/// One advise connection as listed by IEnumSTATDATA, pairing the format and advise flags with the
/// sink and its connection token.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct STATDATA
{
    public FORMATETC formatetc;

    public uint advf;

    public IAdviseSink pAdvSink;

    public uint dwConnection;
}

/// <summary>
/// Controls which parts of a STATSTG are filled; STATFLAG_NONAME leaves the name out, so no string
/// has to be freed.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum STATFLAG : int
{
    STATFLAG_DEFAULT = 0,
    STATFLAG_NONAME = 1,
    STATFLAG_NOOPEN = 2,
}

/// <summary>
/// Commit options for IStream.Commit; STGC_DEFAULT is 0, so it adds no bits when combined with the
/// others.
/// </summary>
[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum STGC : int
{
    STGC_DEFAULT = 0,
    STGC_OVERWRITE = 1,
    STGC_ONLYIFCURRENT = 2,
    STGC_DANGEROUSLYCOMMITMERELYTODISKCACHE = 4,
    STGC_CONSOLIDATE = 8,
}
