using System.Security.Cryptography;
using System.Text;

namespace Clap.Platform;

/// <summary>
/// Seals data with CurrentUser DPAPI, so only the logged-in Windows user can unseal it.
/// The entropy must stay fixed, or previously sealed data can no longer be read.
/// </summary>
public static class Dpapi
{
    /// <summary>
    /// Changing these bytes makes everything sealed before unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("net.quavitix.clap.account");

    public static byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    public static byte[]? Unprotect(byte[] sealedData)
    {
        try { return ProtectedData.Unprotect(sealedData, Entropy, DataProtectionScope.CurrentUser); }
        catch (CryptographicException) { return null; }     // foreign profile or corrupt data
    }
}
