namespace Windows.Win32.Foundation
{
    /// <summary>
    /// Results of the wait functions. WAIT_OBJECT_0 + n and WAIT_ABANDONED_0 + n name the n-th
    /// handle of a multiple-object wait.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum WAIT_EVENT : uint
    {
        WAIT_OBJECT_0 = 0U,
        WAIT_ABANDONED_0 = 128U,
    }
}
