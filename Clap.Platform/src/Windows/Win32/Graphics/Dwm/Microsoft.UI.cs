/*
 * Declares Win32 interop enums, structs and a callback delegate for window corners, GDI, display
 * devices, monitors, sound, security, file moves and COM. None of them carries behavior; they only
 * mirror native constants and memory layouts so values can be passed by value or by pointer to
 * system calls. Field order and widths must stay exactly as shown, or native code reads misaligned
 * data. Several structs carry a byte-size field that callers fill before a call. Explicit-layout
 * unions put their members at offset zero, so only the member chosen by context holds meaningful
 * data.
 */
namespace Windows.Win32.Graphics.Dwm
{
    /// <summary>
    /// Backed by int rather than uint, so a value can be handed to an API that takes the preference
    /// as a four-byte signed integer without conversion.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum DWM_WINDOW_CORNER_PREFERENCE : int
    {
        DWMWCP_DEFAULT = 0,
        DWMWCP_DONOTROUND = 1,
        DWMWCP_ROUND = 2,
        DWMWCP_ROUNDSMALL = 3,
    }

}
namespace Windows.Win32.Graphics.Gdi
{
    /// <summary>
    /// No member has the value zero, so a default-initialized BACKGROUND_MODE matches neither
    /// TRANSPARENT nor OPAQUE.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum BACKGROUND_MODE : uint
    {
        OPAQUE = 2,
        TRANSPARENT = 1,
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum BI_COMPRESSION : uint
    {
        BI_RGB = 0,
        BI_RLE8 = 1,
        BI_RLE4 = 2,
        BI_BITFIELDS = 3,
        BI_JPEG = 4,
        BI_PNG = 5,
    }

    /// <summary>
    /// Four single-byte fields packed in order, so the whole struct is four bytes;
    /// SourceConstantAlpha runs from 0 (fully transparent) to 255 (source alpha left unchanged).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct CIEXYZ
    {
        public int ciexyzX;
        public int ciexyzY;
        public int ciexyzZ;
    }

    /// <summary>
    /// Holds three CIEXYZ endpoints in red, green, blue order, nine ints in all; reordering them
    /// would swap the colour endpoints native code sees.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct CIEXYZTRIPLE
    {
        public CIEXYZ ciexyzRed;
        public CIEXYZ ciexyzGreen;
        public CIEXYZ ciexyzBlue;
    }

    /// <summary>
    /// Both unions (Anonymous1, Anonymous2) overlap fields that belong to different uses, and
    /// dmFields tells which fields are set; for example a display mode reading DM_POSITION uses
    /// Anonymous1.Anonymous2.dmPosition, while a printer setting DM_COPIES uses
    /// Anonymous1.Anonymous1.dmCopies. dmSize should hold the struct's byte size before the struct
    /// is passed in, and dmDriverExtra counts extra driver bytes after it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct DEVMODEW
    {
        public __char_32 dmDeviceName;
        public ushort dmSpecVersion;
        public ushort dmDriverVersion;
        public ushort dmSize;
        public ushort dmDriverExtra;
        public DEVMODE_FIELD_FLAGS dmFields;
        public _Anonymous1_e__Union Anonymous1;
        public DEVMODE_COLOR dmColor;
        public DEVMODE_DUPLEX dmDuplex;
        public short dmYResolution;
        public DEVMODE_TRUETYPE_OPTION dmTTOption;
        public DEVMODE_COLLATE dmCollate;
        public __char_32 dmFormName;
        public ushort dmLogPixels;
        public uint dmBitsPerPel;
        public uint dmPelsWidth;
        public uint dmPelsHeight;
        public _Anonymous2_e__Union Anonymous2;
        public uint dmDisplayFrequency;
        public uint dmICMMethod;
        public uint dmICMIntent;
        public uint dmMediaType;
        public uint dmDitherType;
        public uint dmReserved1;
        public uint dmReserved2;
        public uint dmPanningWidth;
        public uint dmPanningHeight;

        [global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
        public struct _Anonymous1_e__Union
        {
            /// <summary>
            /// Anonymous1 and Anonymous2 share storage at offset zero, so writing dmPosition
            /// overwrites dmOrientation and the paper fields that share its bytes.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
            public _Anonymous1_e__Struct Anonymous1;
            [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
            public _Anonymous2_e__Struct Anonymous2;
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
            public struct _Anonymous1_e__Struct
            {
                public short dmOrientation;
                public short dmPaperSize;
                public short dmPaperLength;
                public short dmPaperWidth;
                public short dmScale;
                public short dmCopies;
                public short dmDefaultSource;
                public short dmPrintQuality;
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
            public struct _Anonymous2_e__Struct
            {
                public Foundation.POINTL dmPosition;
                public DEVMODE_DISPLAY_ORIENTATION dmDisplayOrientation;
                public DEVMODE_DISPLAY_FIXED_OUTPUT dmDisplayFixedOutput;
            }
        }

        [global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
        public struct _Anonymous2_e__Union
        {
            /// <summary>
            /// dmDisplayFlags and dmNup are the same four bytes; setting one changes the other, so
            /// the DM_DISPLAYFLAGS or DM_NUP bit in dmFields decides which reading applies.
            /// </summary>
            [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
            public uint dmDisplayFlags;
            [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
            public uint dmNup;
        }
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum DEVMODE_COLLATE : short
    {
        DMCOLLATE_FALSE = 0,
        DMCOLLATE_TRUE = 1,
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum DEVMODE_COLOR : short
    {
        DMCOLOR_MONOCHROME = 1,
        DMCOLOR_COLOR = 2,
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum DEVMODE_DISPLAY_FIXED_OUTPUT : uint
    {
        DMDFO_DEFAULT = 0,
        DMDFO_STRETCH = 1,
        DMDFO_CENTER = 2,
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum DEVMODE_DISPLAY_ORIENTATION : uint
    {
        DMDO_DEFAULT = 0,
        DMDO_90 = 1,
        DMDO_180 = 2,
        DMDO_270 = 3,
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum DEVMODE_DUPLEX : short
    {
        DMDUP_SIMPLEX = 1,
        DMDUP_VERTICAL = 2,
        DMDUP_HORIZONTAL = 3,
    }

    /// <summary>
    /// Several members share bits and cannot be told apart: DM_SPECVERSION is 1025, which is
    /// DM_ORIENTATION (1) plus DM_PRINTQUALITY (1024), so HasFlag(DM_SPECVERSION) is true for any
    /// value carrying both bits. DM_INTERLACED, DM_COPY and DM_OUT_BUFFER all equal 2, the same as
    /// DM_PAPERSIZE, and DM_UPDATE and DM_OUT_DEFAULT equal 1; ToString shows only one name per
    /// value.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [global::System.Flags]
    public enum DEVMODE_FIELD_FLAGS : uint
    {
        DM_SPECVERSION = 1025,
        DM_ORIENTATION = 1,
        DM_PAPERSIZE = 2,
        DM_PAPERLENGTH = 4,
        DM_PAPERWIDTH = 8,
        DM_SCALE = 16,
        DM_POSITION = 32,
        DM_NUP = 64,
        DM_DISPLAYORIENTATION = 128,
        DM_COPIES = 256,
        DM_DEFAULTSOURCE = 512,
        DM_PRINTQUALITY = 1024,
        DM_COLOR = 2048,
        DM_DUPLEX = 4096,
        DM_YRESOLUTION = 8192,
        DM_TTOPTION = 16384,
        DM_COLLATE = 32768,
        DM_FORMNAME = 65536,
        DM_LOGPIXELS = 131072,
        DM_BITSPERPEL = 262144,
        DM_PELSWIDTH = 524288,
        DM_PELSHEIGHT = 1048576,
        DM_DISPLAYFLAGS = 2097152,
        DM_DISPLAYFREQUENCY = 4194304,
        DM_ICMMETHOD = 8388608,
        DM_ICMINTENT = 16777216,
        DM_MEDIATYPE = 33554432,
        DM_DITHERTYPE = 67108864,
        DM_PANNINGWIDTH = 134217728,
        DM_PANNINGHEIGHT = 268435456,
        DM_DISPLAYFIXEDOUTPUT = 536870912,
        DM_INTERLACED = 2,
        DM_UPDATE = 1,
        DM_COPY = 2,
        DM_PROMPT = 4,
        DM_MODIFY = 8,
        DM_IN_BUFFER = 8,
        DM_IN_PROMPT = 4,
        DM_OUT_BUFFER = 2,
        DM_OUT_DEFAULT = 1,
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum DEVMODE_TRUETYPE_OPTION : short
    {
        DMTT_BITMAP = 1,
        DMTT_DOWNLOAD = 2,
        DMTT_SUBDEV = 3,
        DMTT_DOWNLOAD_OUTLINE = 4,
    }

    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum DIB_USAGE : uint
    {
        DIB_RGB_COLORS = 0,
        DIB_PAL_COLORS = 1,
    }

    /// <summary>
    /// cb should be set to the struct's byte size before the struct is passed to a call that fills
    /// it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct DISPLAY_DEVICEW
    {
        public uint cb;
        public __char_32 DeviceName;
        public __char_128 DeviceString;
        public DISPLAY_DEVICE_STATE_FLAGS StateFlags;
        public __char_128 DeviceID;
        public __char_128 DeviceKey;
    }

    /// <summary>
    /// DISPLAY_DEVICE_ACTIVE (1) equals DISPLAY_DEVICE_ATTACHED_TO_DESKTOP, and
    /// DISPLAY_DEVICE_ATTACHED (2) equals DISPLAY_DEVICE_MULTI_DRIVER, so a flag test cannot
    /// distinguish the names in each pair.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [global::System.Flags]
    public enum DISPLAY_DEVICE_STATE_FLAGS : uint
    {
        DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 1,
        DISPLAY_DEVICE_MULTI_DRIVER = 2,
        DISPLAY_DEVICE_PRIMARY_DEVICE = 4,
        DISPLAY_DEVICE_MIRRORING_DRIVER = 8,
        DISPLAY_DEVICE_VGA_COMPATIBLE = 16,
        DISPLAY_DEVICE_REMOVABLE = 32,
        DISPLAY_DEVICE_ACC_DRIVER = 64,
        DISPLAY_DEVICE_MODESPRUNED = 134217728,
        DISPLAY_DEVICE_RDPUDD = 16777216,
        DISPLAY_DEVICE_REMOTE = 67108864,
        DISPLAY_DEVICE_DISCONNECT = 33554432,
        DISPLAY_DEVICE_TS_COMPATIBLE = 2097152,
        DISPLAY_DEVICE_UNSAFE_MODES_ON = 524288,
        DISPLAY_DEVICE_ACTIVE = 1,
        DISPLAY_DEVICE_ATTACHED = 2,
    }

    /// <summary>
    /// The two values are uint.MaxValue and uint.MaxValue minus one, the unsigned forms of -1 and
    /// -2, so they can never collide with a small zero-based mode index.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum ENUM_DISPLAY_SETTINGS_MODE : uint
    {
        ENUM_CURRENT_SETTINGS = 4294967295,
        ENUM_REGISTRY_SETTINGS = 4294967294,
    }

    /// <summary>
    /// Backed by byte so the value fits a one-byte quality field without narrowing.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum FONT_QUALITY : byte
    {
        DEFAULT_QUALITY = 0,
        DRAFT_QUALITY = 1,
        PROOF_QUALITY = 2,
        NONANTIALIASED_QUALITY = 3,
        ANTIALIASED_QUALITY = 4,
        CLEARTYPE_QUALITY = 5,
    }

    /// <summary>
    /// Marked with the Winapi calling convention so native code can call it. A delegate instance
    /// handed to native code must stay referenced until native code stops calling it, or the
    /// collector may reclaim it. The final LPARAM carries whatever value the caller passed in, and
    /// the BOOL returned tells the caller whether to continue.
    /// </summary>
    [global::System.Runtime.InteropServices.UnmanagedFunctionPointerAttribute(global::System.Runtime.InteropServices.CallingConvention.Winapi)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public unsafe delegate Foundation.BOOL MONITORENUMPROC(HMONITOR param0, HDC param1, Foundation.RECT* param2, Foundation.LPARAM param3);

    /// <summary>
    /// rcMonitor covers the whole monitor, and rcWork is the part that excludes reserved areas such
    /// as taskbars; cbSize must be set before the call.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct MONITORINFO
    {
        public uint cbSize;
        public Windows.Win32.Foundation.RECT rcMonitor;
        public Windows.Win32.Foundation.RECT rcWork;
        public uint dwFlags;
    }

    /// <summary>
    /// MONITORINFO sits first, so a pointer to this struct is also a valid MONITORINFO pointer; the
    /// cbSize inside it, set to this larger struct's size, is what asks for szDevice to be filled.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct MONITORINFOEXW
    {
        public MONITORINFO monitorInfo;
        public __char_32 szDevice;
    }

    /// <summary>
    /// Not a flags enum; the three values are alternatives, and 0 (MONITOR_DEFAULTTONULL) is a real
    /// choice, not an empty set.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum MONITOR_FROM_FLAGS : uint
    {
        MONITOR_DEFAULTTONEAREST = 2,
        MONITOR_DEFAULTTONULL = 0,
        MONITOR_DEFAULTTOPRIMARY = 1,
    }

    /// <summary>
    /// rcPaint bounds the area needing repaint, and rgbReserved keeps the struct at the size native
    /// code expects.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct PAINTSTRUCT
    {
        public HDC hdc;
        public Windows.Win32.Foundation.BOOL fErase;
        public Windows.Win32.Foundation.RECT rcPaint;
        public Windows.Win32.Foundation.BOOL fRestore;
        public Windows.Win32.Foundation.BOOL fIncUpdate;
        public __byte_32 rgbReserved;
    }

    /// <summary>
    /// Bytes are in blue, green, red order, as pixels sit in memory; swapping fields would swap red
    /// and blue channels in every colour table entry.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct RGBQUAD
    {
        public byte rgbBlue;
        public byte rgbGreen;
        public byte rgbRed;
        public byte rgbReserved;
    }

}
namespace Windows.Win32.Media.Audio
{
    /// <summary>
    /// Some members embed others: SND_ALIAS_ID (1114112) contains the SND_ALIAS bit (65536), and
    /// SND_RESOURCE (262148) contains SND_MEMORY (4), so HasFlag(SND_MEMORY) is true whenever
    /// SND_RESOURCE is set. SND_SYNC is 0, so HasFlag(SND_SYNC) is always true; synchronous play
    /// means SND_ASYNC is clear.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [global::System.Flags]
    public enum SND_FLAGS : uint
    {
        SND_APPLICATION = 128,
        SND_ALIAS = 65536,
        SND_ALIAS_ID = 1114112,
        SND_FILENAME = 131072,
        SND_RESOURCE = 262148,
        SND_ASYNC = 1,
        SND_NODEFAULT = 2,
        SND_LOOP = 8,
        SND_MEMORY = 4,
        SND_NOSTOP = 16,
        SND_NOWAIT = 8192,
        SND_PURGE = 64,
        SND_SENTRY = 524288,
        SND_SYNC = 0,
        SND_SYSTEM = 2097152,
    }

}
namespace Windows.Win32.Security
{
    /// <summary>
    /// nLength should hold the struct's byte size, and a null lpSecurityDescriptor leaves the
    /// default descriptor in place; bInheritHandle decides whether child processes inherit the
    /// handle.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct SECURITY_ATTRIBUTES
    {
        public uint nLength;
        public unsafe void* lpSecurityDescriptor;
        public Windows.Win32.Foundation.BOOL bInheritHandle;
    }

}
namespace Windows.Win32.Storage.FileSystem
{
    /// <summary>
    /// Members are independent bits, so they combine with bitwise OR, for example
    /// MOVEFILE_REPLACE_EXISTING | MOVEFILE_COPY_ALLOWED gives 3.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [global::System.Flags]
    public enum MOVE_FILE_FLAGS : uint
    {
        MOVEFILE_COPY_ALLOWED = 2,
        MOVEFILE_CREATE_HARDLINK = 16,
        MOVEFILE_DELAY_UNTIL_REBOOT = 4,
        MOVEFILE_REPLACE_EXISTING = 1,
        MOVEFILE_WRITE_THROUGH = 8,
        MOVEFILE_FAIL_IF_NOT_TRACKABLE = 32,
    }

}
namespace Windows.Win32.System.Com
{
    /// <summary>
    /// All three pointers overlay the same eight or four bytes, so exactly one is meaningful at a
    /// time; the caller must know from context which kind was returned, and reading another member
    /// reinterprets the same address as the wrong type.
    /// </summary>
    [global::System.Runtime.InteropServices.StructLayoutAttribute(global::System.Runtime.InteropServices.LayoutKind.Explicit)]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct BINDPTR_unmanaged
    {
        [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
        public unsafe FUNCDESC_unmanaged* lpfuncdesc;
        [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
        public unsafe VARDESC_unmanaged* lpvardesc;
        [global::System.Runtime.InteropServices.FieldOffsetAttribute(0)]
        public unsafe ITypeComp_unmanaged* lptcomp;
    }

    /// <summary>
    /// cbStruct should be set to the byte size before use; dwTickCountDeadline is a tick-count
    /// limit for the bind operation.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct BIND_OPTS
    {
        public uint cbStruct;
        public uint grfFlags;
        public uint grfMode;
        public uint dwTickCountDeadline;
    }

    /// <summary>
    /// cbSize counts the bytes at pBlobData; the struct only points at the buffer and frees
    /// nothing, so whoever allocated it must keep it alive and release it.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct BLOB
    {
        public uint cbSize;
        public unsafe byte* pBlobData;
    }

}
