using System;

namespace Clap.Core
{
    /// A stable ID for this machine: the platform UUID hashed with SHA-256,
    /// written in the shape of a UUID string.
    public static class DeviceID
    {
        public static string From(string platformUuid)
        {
            // Upper-casing makes IDs that differ only in letter case hash the same. The prefix
            // gives this hash its own input space.
            string input = "clap-device:" + platformUuid.ToUpperInvariant();
            // The first 16 hash bytes give 32 hex characters.
            string hex = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input)), 0, 16);
            // These are split 8-4-4-4-12 to give the UUID layout.
            return $"{hex.Substring(0, 8)}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-{hex.Substring(16, 4)}-{hex.Substring(20, 12)}";
        }
    }
}
