namespace Windows.Win32.Foundation
{
    /// <summary>
    /// Names a shell property: the property set (fmtid) and the property within it (pid).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct PROPERTYKEY
    {
        public global::System.Guid fmtid;

        public uint pid;
    }
}
