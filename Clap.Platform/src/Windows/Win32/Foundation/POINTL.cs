namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A point with 32-bit coordinates, as used in DEVMODEW and OLE drag and drop.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct POINTL
    {
        public int x;

        public int y;
    }
}
