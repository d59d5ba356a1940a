namespace Windows.Win32.System.Threading
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [global::System.Flags]
    public enum PROCESS_ACCESS_RIGHTS : uint
    {
        /// <summary>
        /// Grants limited queries, such as reading the image path, without full query rights.
        /// </summary>
        PROCESS_QUERY_LIMITED_INFORMATION = 0x00001000,
    }
}
