using System.Security.Cryptography;

namespace Clap.Core;

/// <summary>
/// How background images are named: the first half of the SHA-256 of their
/// bytes, as 32 lowercase hex digits.
/// </summary>
public static class BackgroundImageName
{
    /// <summary>The name an image's bytes are content-addressed under.</summary>
    public static string Of(ReadOnlySpan<byte> data) =>
        Convert.ToHexStringLower(SHA256.HashData(data)[..(SHA256.HashSizeInBytes / 2)]);

    /// <summary>The name of the image a file holds, or null if it cannot be read.</summary>
    public static string? OfFile(string path)
    {
        // Only file-access and path errors are turned into null. Any other exception, such as
        // running out of memory on a huge file, still propagates.
        try
        {
            return Of(File.ReadAllBytes(path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            // An unreadable or invalid path gives no name, so callers must handle null.
            return null;
        }
    }

    /// <summary>Whether a name is the shape this library writes: 32 lowercase hex digits.</summary>
    public static bool IsValid(string name) =>
        name.Length == 32 && name.All(c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}
