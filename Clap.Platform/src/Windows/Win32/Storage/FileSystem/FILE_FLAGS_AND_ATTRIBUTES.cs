namespace Windows.Win32.Storage.FileSystem
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [global::System.Flags]
    public enum FILE_FLAGS_AND_ATTRIBUTES : uint
    {
        /// <summary>
        /// Single bits, so both flags can be ORed into one flags argument.
        /// </summary>
        FILE_FLAG_OVERLAPPED = 0x40000000,
        FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000,
    }
}
