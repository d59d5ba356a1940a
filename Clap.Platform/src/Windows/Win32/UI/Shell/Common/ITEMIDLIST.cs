namespace Windows.Win32.UI.Shell.Common
{
    /// <summary>
    /// A shell item ID list: a run of SHITEMID entries ended by one whose cb is zero. Lists from
    /// the shell are freed with ILFree (or CoTaskMemFree).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct ITEMIDLIST
    {
        public SHITEMID mkid;
    }

    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    [global::System.Runtime.InteropServices.StructLayout(global::System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public partial struct SHITEMID
    {
        public ushort cb;
        public byte abID;
    }
}
