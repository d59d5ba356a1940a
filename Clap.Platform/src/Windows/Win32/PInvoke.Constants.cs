namespace Windows.Win32
{
    public static partial class PInvoke
    {
        /// <summary>
        /// AllowSetForegroundWindow with this value lets every process set the foreground window
        /// (until the next input or foreground change). It is (DWORD)-1.
        /// </summary>
        public const uint ASFW_ANY = 4294967295U;
    }
}
