/*
 * An exception that carries one of two kinds, its message picked from that kind when built.
 */
namespace Clap.Core;

/// <summary>Why a recording could not begin.</summary>
public sealed class RecordingError(RecordingError.Kinds kind) : Exception(Describe(kind))
{
    public Kinds Kind { get; } = kind;

    public enum Kinds { NotEnoughSpace, NothingRecorded }

    /// <summary>
    /// Every kind but NotEnoughSpace reads as nothing recorded.
    /// </summary>
    private static string Describe(Kinds kind) => kind == Kinds.NotEnoughSpace
        ? "Not enough disk space to record"
        : "Nothing was recorded";
}
