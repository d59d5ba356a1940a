/*
 * Verifies compact Ed25519-signed tokens and extracts their claims as a JSON object. Claims splits
 * the token and checks the signature over the raw header and claims text before decoding either
 * segment. It then requires the header's alg to be EdDSA. Base64Url and JsonObjectFrom do the
 * decoding and turn format errors into null.
 */
namespace Clap.Core;

using System;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

public static class SignedToken
{
    /// The claims of a `<header>.<claims>.<signature>` Ed25519 token. Returns null when the
    /// signature, alg, encoding or claims fail. The caller supplies the key, because the token
    /// names none.
    public static JsonObject Claims(string token, byte[] publicKey)
    {
        var parts = token.Split('.');
        // The key must already be exactly KeySize bytes before any parameters are built.
        if (parts.Length != 3 || publicKey.Length != Ed25519PublicKeyParameters.KeySize)
        {
            return null;
        }

        Ed25519PublicKeyParameters key;
        try
        {
            key = new Ed25519PublicKeyParameters(publicKey);
        }
        catch (ArgumentException)
        {
            return null;
        }

        if (Base64Url(parts[2]) is not { } signature)
        {
            return null;
        }

        var verifier = new Ed25519Signer();
        verifier.Init(false, key);
        // The signature covers the header and claims segments exactly as they appear in the token,
        // joined by a dot, not their decoded bytes.
        var signed = Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]);
        verifier.BlockUpdate(signed, 0, signed.Length);
        if (!verifier.VerifySignature(signature))
        {
            return null;
        }

        if (Base64Url(parts[0]) is not { } header || JsonObjectFrom(header) is not { } envelope)
        {
            return null;
        }

        // alg is read only after the signature has passed, and any value other than EdDSA yields
        // null.
        if (JsonRead.String(envelope, "alg") != "EdDSA" || Base64Url(parts[1]) is not { } claimsBytes)
        {
            return null;
        }

        return JsonObjectFrom(claimsBytes);
    }

    /// Decodes RFC 4648 §5 base64url. Returns null when the input holds any whitespace or is
    /// malformed.
    public static byte[] Base64Url(string s)
    {
        if (s.Any(char.IsWhiteSpace))
        {
            return null;
        }

        var padded = s.Replace('-', '+').Replace('_', '/');
        // Restores padding: a length of 6 needs (4 − 2) % 4 = 2 '=' characters, and a length of 8
        // needs none.
        padded += new string('=', (4 - padded.Length % 4) % 4);
        try
        {
            return Convert.FromBase64String(padded);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    internal static JsonObject JsonObjectFrom(byte[] data)
    {
        try
        {
            if (JsonNode.Parse(data) is not JsonObject o)
            {
                return null;
            }

            // Reading Count makes the object build its property list inside this try. An exception
            // from that step, such as an ArgumentException, then becomes null here instead of
            // reaching the caller later.
            _ = o.Count;
            return o;
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }
}
