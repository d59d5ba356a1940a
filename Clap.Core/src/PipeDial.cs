namespace Clap.Core;

/// The outcome of dialling a pipe, with the connection when one was made.
public readonly record struct PipeDial(PipeDialResult Result, IPipeConnection? Connection = null)
{
    /// <summary>
    /// Fresh values each call; only Connected carries a connection.
    /// </summary>
    public static PipeDial Refused => new(PipeDialResult.Refused, null);
    public static PipeDial Failed => new(PipeDialResult.Failed, null);
    public static PipeDial Connected(IPipeConnection c) => new(PipeDialResult.Connected, c);
}
