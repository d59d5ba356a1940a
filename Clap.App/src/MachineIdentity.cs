using Clap.Core;
using Clap.Platform;
using Clap.Platform.Chrome;
using Microsoft.Win32;

namespace Clap.App;

/// <summary>What the account and analytics know this PC by.</summary>
public static class MachineIdentity
{
    /// <summary>
    /// The device id the licence is bound to: from the machine's MachineGuid, as the Chrome host
    /// derives it, or a stored id where the registry can't be read.
    /// </summary>
    public static string DeviceID(Settings settings) => settings.DeviceIdFrom(HostLicence.MachineGuid());

    /// <summary>The name the account shows for this PC.</summary>
    public static string DeviceName() => SystemInfo.ComputerName();

    /// <summary>
    /// The PC's maker and model as its firmware reports them (e.g. "LENOVO 20XW"), or "PC" when
    /// the firmware says nothing.
    /// </summary>
    public static string Model()
    {
        try
        {
            using var bios = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            var parts = new[] { bios?.GetValue("SystemManufacturer") as string, bios?.GetValue("SystemProductName") as string }
                .Select(p => p?.Trim()).Where(p => !string.IsNullOrEmpty(p)).ToList();
            return parts.Count > 0 ? string.Join(" ", parts) : "PC";
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return "PC";
        }
    }
}
