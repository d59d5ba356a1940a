/*
 * Nullable searches over sequences of value types: the first or last item matching a predicate, or
 * null when none matches.
 */
namespace Clap.Core;

internal static class RecordingEditorSequenceExtensions
{
    public static T? FirstOrNull<T>(this IEnumerable<T> items, Func<T, bool> match) where T : struct
    {
        foreach (T item in items) if (match(item)) return item;
        return null;
    }

    public static T? LastOrNull<T>(this IEnumerable<T> items, Func<T, bool> match) where T : struct
    {
        T? found = null;
        // Scans the whole sequence, so the last match wins.
        foreach (T item in items) if (match(item)) found = item;
        return found;
    }
}
