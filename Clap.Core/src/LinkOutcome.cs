namespace Clap.Core;

/// <summary>What a link did: its value when it worked, its error when it didn't.</summary>
public abstract record LinkOutcome<T>
{
    /// <summary>
    /// Success carries the value a link gives back.
    /// </summary>
    public sealed record Success(T Value) : LinkOutcome<T>;

    /// <summary>
    /// Failure carries the error instead of a value.
    /// </summary>
    public sealed record Failure(LinkError Error) : LinkOutcome<T>;
}
