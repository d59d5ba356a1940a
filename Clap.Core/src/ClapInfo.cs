using System.Reflection;

namespace Clap.Core;

/// <summary>
/// Application name, identifier and version information, resolved from the
/// executing assembly's metadata.
/// </summary>
public static class ClapInfo
{
    public const string Name = "Clap";
    public const string BundleId = "net.quavitix.clap";

    /// <summary>User-visible version, e.g. “1.1.7”.</summary>
    public static string ShortVersion
    {
        get
        {
            // Version.Build is the third component here, not the internal build number.
            var v = Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Internal build number, read from the revision of the assembly's
    /// <c>AssemblyFileVersion</c>; 1 when missing or not positive.
    /// </summary>
    public static int Build
    {
        get
        {
            // The file version attribute is read instead of the assembly version, so the build
            // number can change without changing the assembly identity.
            var file = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
            if (file is null || !Version.TryParse(file, out var parsed)) return 1;
            // Revision is -1 when the string has only three parts, so "1.1.7" gives 1.
            return parsed.Revision > 0 ? parsed.Revision : 1;
        }
    }
}
