using Clap.Core;
using Clap.Platform;
using System.IO;

namespace Clap.App;

/// <summary>
/// The account's kept sign-in: one file per service in the app's local folder, sealed with
/// <see cref="Dpapi"/> so only this Windows user can read it. The Chrome host reads the same
/// file (HostLicence), so the name comes from <see cref="ServiceConfig.AccountFileName"/>.
/// </summary>
public sealed class DpapiSecretStore : ISecretStore
{
    private readonly string _path;

    public DpapiSecretStore(string path) => _path = path;

    public static DpapiSecretStore For(Account.Service service) =>
        new(Path.Combine(AppPaths.Local, ServiceConfig.AccountFileName(service)));

    /// <summary>The unsealed contents; null when there is no file or it can't be unsealed.</summary>
    public byte[]? Read()
    {
        try { return File.Exists(_path) ? Dpapi.Unprotect(File.ReadAllBytes(_path)) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Log.Warn("account", "couldn't read the kept sign-in: " + e.Message);
            return null;
        }
    }

    /// <summary>Seals and writes through a temporary file, so a crash never leaves half a file.
    /// Null (a sign-out) removes the file.</summary>
    public bool Write(byte[]? data)
    {
        var temporary = _path + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            if (data is null) { File.Delete(_path); return true; }
            File.WriteAllBytes(temporary, Dpapi.Protect(data));
            File.Move(temporary, _path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            Log.Warn("account", "couldn't keep the sign-in: " + e.Message);
            try { File.Delete(temporary); } catch (Exception) { }
            return false;
        }
    }
}
