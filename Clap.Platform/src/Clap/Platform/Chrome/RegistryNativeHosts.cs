using Clap.Core;
using Microsoft.Win32;

namespace Clap.Platform.Chrome;

/// <summary>
/// <see cref="INativeHostRegistry"/> over the current user's registry: where
/// Chrome looks for a native messaging host's manifest.
/// </summary>
/// <remarks>
/// Per-user, and nothing under HKLM. <c>scratchRoot</c>, when given, prefixes
/// every path.
/// </remarks>
public sealed class RegistryNativeHosts(string? scratchRoot = null) : INativeHostRegistry
{
    public static RegistryNativeHosts CurrentUser { get; } = new();

    /// <summary>
    /// With a scratch root, e.g. root\key\name, tests can write under a key of their own instead of
    /// the real one.
    /// </summary>
    public string PathOf(string key, string name)
        => scratchRoot is null ? key + @"\" + name : $@"{scratchRoot}\{key}\{name}";

    public string? Get(string key, string name)
    {
        try
        {
            // the key's default value
            using RegistryKey? k = Registry.CurrentUser.OpenSubKey(PathOf(key, name));
            // Chrome reads the manifest path from the key's default value, named by the empty
            // string.
            return k?.GetValue("") as string;
        }
        catch (Exception e) when (e is System.Security.SecurityException
                                    or UnauthorizedAccessException
                                    or IOException)
        { return null; }
    }

    public void Set(string key, string name, string manifestPath)
    {
        using var k = Registry.CurrentUser.CreateSubKey(PathOf(key, name));
        k.SetValue("", manifestPath, RegistryValueKind.String);
    }

    public void Remove(string key, string name)
        => Registry.CurrentUser.DeleteSubKeyTree(PathOf(key, name), throwOnMissingSubKey: false);
}
