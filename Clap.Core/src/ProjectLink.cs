using System;

namespace Clap.Core;

/// <summary>
///   The <c>software</c> tag a Snappy project writes: <c>Snappy (project &lt;UUID&gt;)</c>, or the
///   <c>Snappy (edited, project &lt;UUID&gt;)</c> form once its take is re-cut. Reading the tag back yields the
///   project's UUID and the edited flag.
/// </summary>
public static class ProjectLink
{
    /// <summary>The <c>software</c> string for a project — the per-project tag (see class doc).</summary>
    public static string Software(Guid id, bool edited = false) =>
        edited
            ? $"Snappy (edited, project {id.ToString("D").ToUpperInvariant()})"
            : $"Snappy (project {id.ToString("D").ToUpperInvariant()})";

    /// <summary>The project as messages name it: <c>project &lt;UUID&gt;</c>, the way its tag spells it.</summary>
    public static string Fullname(Guid id) => $"project {id.ToString("D").ToUpperInvariant()}";

    /// <summary>
    ///   Project UUID + edited flag from a <c>software</c> value, if it carries one of this shape. Anything else —
    ///   another tool's string, the bare <c>"Snappy"</c> marker — parses to <c>null</c>.
    /// </summary>
    public static (Guid Uuid, bool Edited)? Parse(string software)
    {
        // The ordinal prefix check rejects other tools' strings and the bare "Snappy" marker
        // before any search.
        if (!software.StartsWith("Snappy (", StringComparison.Ordinal)) return null;
        int at = software.IndexOf("project ", StringComparison.Ordinal);
        if (at < 0) return null;
        // Only the 36 characters after "project " are tried as the UUID, so the closing
        // parenthesis and anything later are ignored.
        string slice = software[(at + "project ".Length)..];
        if (slice.Length > 36) slice = slice[..36];
        // The edited flag comes from the "(edited," form anywhere in the string, not from its
        // position relative to the UUID.
        return RecordingJson.TryParseUuid(slice, out Guid id) ? (id, software.Contains("(edited,", StringComparison.Ordinal)) : null;
    }
}
