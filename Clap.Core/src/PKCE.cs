using System;
using System.Security.Cryptography;
using System.Text;

namespace Clap.Core;

/// <summary>Proof key for a sign-in: a random verifier and the SHA-256 challenge derived from it.</summary>
public sealed record PKCE(string Verifier)
{
    public PKCE() : this(RandomToken()) { }
    public string Challenge => ChallengeFor(Verifier);

    public static string ChallengeFor(string verifier)
        => Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(verifier)));

    /// <summary>
    /// 32 bytes encode to a 43 character token with no padding.
    /// </summary>
    public static string RandomToken(int bytes = 32)
        => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// URL-safe base64 with the padding stripped, as the challenge and verifier are sent in URLs.
    /// </summary>
    public static string Base64Url(byte[] data)
        => Convert.ToBase64String(data).Replace('+', '-').Replace('/', '_').TrimEnd('=');
}
