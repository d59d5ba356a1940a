namespace Windows.Win32.Foundation
{
    /// <summary>
    /// A width and height in the units of the call (pixels for GDI and the shell).
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public partial struct SIZE
    {
        public int cx;

        public int cy;

        public SIZE(int cx, int cy)
        {
            this.cx = cx;
            this.cy = cy;
        }

        public static implicit operator global::System.Drawing.Size(SIZE value) => new global::System.Drawing.Size(value.cx, value.cy);

        public static implicit operator SIZE(global::System.Drawing.Size value) => new SIZE(value.Width, value.Height);
    }
}
