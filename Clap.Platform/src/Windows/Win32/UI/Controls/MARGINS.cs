namespace Windows.Win32.UI.Controls
{
    /// <summary>Frame margins for DwmExtendFrameIntoClientArea; -1 on every side gives a "sheet of glass".</summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct MARGINS
    {
        public int cxLeftWidth;
        public int cxRightWidth;
        public int cyTopHeight;
        public int cyBottomHeight;
    }
}
