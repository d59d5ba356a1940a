using Clap.Core;
using Microsoft.Win32;

namespace Clap.Platform.Chrome;

/// <summary>
/// The account in this app's local folder, as a <see cref="Clap.Core.Licence"/>,
/// for the native messaging host.
/// </summary>
public static class HostLicence
{
    /// <summary>
    /// The service the stored sign-in belongs to.
    /// </summary>
    public static Clap.Core.Account.Service? Service() => StoredSignIn.Service().Service;

    /// <summary>
    /// The machine's MachineGuid from the registry, or <c>null</c> if it can't be read.
    /// </summary>
    public static string? MachineGuid()
    {
        try
        {
            using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or a value that isn't a string both give null.
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        { return null; }
    }

    /// <summary>the licence for this folder, or <c>null</c> if there is no service to read it for.</summary>
    public static Clap.Core.Licence? Stored(string? accountFile = null, Clap.Core.Account.Service? service = null, string? device = null)
    {
        Clap.Core.Account.Service? s = service ?? Service();
        // With no service there's no account file name to look for, so there's no licence.
        if (s is null) return null;
        string? d = device;
        if (d is null)
        {
            using JsonFileSettingsStore store = new JsonFileSettingsStore();
            // Called only when no device was passed, so the settings store is never opened
            // needlessly; a null MachineGuid is passed on to DeviceIdFrom.
            d = new Settings(store).DeviceIdFrom(MachineGuid());
        }
        return Clap.Core.Account.StoredLicence(s, d, new SealedFile(
            accountFile ?? Path.Combine(AppPaths.Local, ServiceConfig.AccountFileName(s))));
    }

    /// <summary>
    /// The account file on disk: reads it, unsealed, and never writes.
    /// </summary>
    private sealed class SealedFile(string path) : ISecretStore
    {
        public byte[]? Read()
        {
            // The file is sealed with DPAPI, so only the same Windows user can unseal it; a
            // missing or unreadable file reads as no account.
            try { return File.Exists(path) ? Dpapi.Unprotect(File.ReadAllBytes(path)) : null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }

        /// Never writes.
        public bool Write(byte[]? data) => false;
    }
}
