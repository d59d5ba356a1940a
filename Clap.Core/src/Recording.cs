namespace Clap.Core;

/// <summary>
/// The outcome of one take, as the controller needs it.
/// </summary>
public readonly record struct RecordingResult(string? File, Exception? Error)
{
    /// <summary>
    /// A result with neither an error nor a file is not a success.
    /// </summary>
    public bool IsSuccess => Error == null && File != null;

    public static RecordingResult Success(string file) => new(file, null);
    public static RecordingResult Failure(Exception error) => new(null, error);
}

/// <summary>
/// The two things the controller is asked for, so the flow can be exercised without a
/// screen recorder behind it.
/// </summary>
public interface IRecordingSession
{
    Task StartAsync();

    /// <summary>Asks the recording to stop and produce its output.</summary>
    void Finish(Action<RecordingResult> completion);

    /// <summary>
    /// Asks the recording to stop and keep nothing, as when the source went away.
    ///
    /// The file may exist already; a synthetic session produces nothing at all, and the
    /// difference does not matter to the caller, which only has to know there is nothing
    /// to save.
    /// </summary>
    void Discard();

    /// <summary>Passed the exception that ended the recording early, if one did.</summary>
    System.Action<Exception>? OnFailure { get; set; }

    /// <summary>
    /// Suspends time in an open recording. A session that cannot pause keeps these as they are,
    /// doing nothing.
    /// </summary>
    void Pause() { }
    void Resume() { }
    /// <summary>
    /// This does nothing by default. The controller calls it on sessions still saving when it is
    /// asked to finish everything.
    /// </summary>
    void LeaveTheRestForNextLaunch() { }
}

/// <summary>How a recording ends, and how it reads.</summary>
public readonly record struct RecordingStop
{
    public enum Kinds { User, Limit, DiskFull, Failed }

    public Kinds Kind { get; }
    public double Seconds { get; }
    public string? Why { get; }

    /// <summary>
    /// Seconds is only meaningful for Limit, and Why only for Failed. Other kinds keep 0 and null.
    /// </summary>
    private RecordingStop(Kinds kind, double seconds = 0, string? why = null)
    { Kind = kind; Seconds = seconds; Why = why; }

    public static readonly RecordingStop User = new(Kinds.User);
    public static readonly RecordingStop DiskFull = new(Kinds.DiskFull);
    public static RecordingStop Limit(double seconds) => new(Kinds.Limit, seconds);
    public static RecordingStop Failed(string why) => new(Kinds.Failed, why: why);

    /// <summary>What a person is told when a recording ends; null when they chose to stop it.</summary>
    public string? Note => Kind switch
    {
        Kinds.User => null,
        Kinds.Limit => "Stopped at the " + LimitLabel(Seconds) + " limit",
        Kinds.DiskFull => "Recording stopped: disk almost full",
        _ => "Recording stopped: " + Why,
    };

    public static string LimitLabel(double seconds)
    {
        var minutes = (int)CGMath.Rounded(seconds / 60);
        // Whole hours read as hours only from two hours up. For example, 7200 s gives "2-hour",
        // 3600 s gives "60-min" and 5400 s gives "90-min".
        return minutes is >= 120 and var m && m % 60 == 0 ? $"{m / 60}-hour" : $"{minutes}-min";
    }
}
