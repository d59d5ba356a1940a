namespace Windows.Win32.System.SystemInformation
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public enum COMPUTER_NAME_FORMAT : int
    {
        ComputerNameNetBIOS = 0,
        ComputerNameDnsHostname = 1,
        ComputerNameDnsDomain = 2,
        ComputerNameDnsFullyQualified = 3,
        ComputerNamePhysicalNetBIOS = 4,
        ComputerNamePhysicalDnsHostname = 5,
        ComputerNamePhysicalDnsDomain = 6,
        ComputerNamePhysicalDnsFullyQualified = 7,
        /// <summary>
        /// ComputerNameMax only marks the end of the range; valid formats run from 0 to 7.
        /// </summary>
        ComputerNameMax = 8,
    }
}
