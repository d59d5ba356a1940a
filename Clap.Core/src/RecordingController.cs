namespace Clap.Core;

/// <summary>
/// Runs one recording at a time, and lets a new one begin while earlier ones are still
/// being saved.
///
/// Each stopped session's file is reported once that session has finished writing it.
/// </summary>
public sealed partial class RecordingController<TSession> where TSession : class, IRecordingSession
{
    /// <summary>
    /// A reserve kept free on the drive, so a recording is never what fills it.
    /// </summary>
    public static long Reserve => 2_000_000_000;

    /// <summary>
    /// The shortest recording the start needs room for.
    /// </summary>
    public static double MinimumSeconds => 120;

    /// <summary>
    /// How often, in seconds, free space is checked during a recording.
    /// </summary>
    public static double SpaceCheckInterval => 5;

    /// <summary>
    /// How close to its limit a recording reads as close, and so as worth a warning.
    /// </summary>
    public static double WarningLead => 60;

    /// <summary>
    /// What the controller is doing, with the session it concerns and when recording began.
    /// </summary>
    public readonly record struct ControllerState(
        RecordingStateKind Kind,
        TSession? Session = null,
        DateTime Since = default);

    public ControllerState State
    {
        get => _state;
        private set
        {
            _state = value;
            OnChange?.Invoke();
        }
    }

    public bool IsIdle => State.Kind == RecordingStateKind.Idle;
    public bool IsStarting => State.Kind == RecordingStateKind.Starting;
    public bool IsRecording => State.Kind == RecordingStateKind.Recording;

    private ControllerState _state = new(RecordingStateKind.Idle);

    /// <summary>Sessions that have been stopped but whose output has not been written yet.</summary>
    private readonly List<TSession> _saving = [];
    /// <summary>
    /// Keyed by reference, so two sessions that compare equal still keep separate entries.
    /// </summary>
    private readonly Dictionary<TSession, (double Elapsed, RecordingStop Why)> _stops = new(ReferenceEqualityComparer.Instance);

    public IReadOnlyList<TSession> Saving => _saving;
    public bool IsSaving => _saving.Count > 0;
    public bool IsBusy => !IsIdle || IsSaving;

    /// <summary>When the current take started, or null when nothing is being recorded.</summary>
    public DateTime? StartDate => IsRecording ? State.Since : null;

    /// <summary>
    /// Takes still saving count alongside the running one. Saving takes of 30 s and 45 s plus 20 s
    /// running give 95.
    /// </summary>
    public double UnsavedSeconds => _stops.Values.Sum(s => s.Elapsed) + Elapsed;

    /// <summary>How long the current take has run, with anything spent paused taken off it.</summary>
    public double Elapsed =>
        StartDate is { } start
            ? Math.Max(0, (Now() - start).TotalSeconds - _pausedTotal - (PausedSince is { } p ? (Now() - p).TotalSeconds : 0))
            : 0;

    /// <summary>
    /// This is the sum of finished pauses in the current take. An open pause is counted from
    /// PausedSince instead. Both are reset when a take starts or stops.
    /// </summary>
    private double _pausedTotal;

    /// <summary>When the current take was paused, or null while it is running.</summary>
    public DateTime? PausedSince { get; private set; }
    public bool IsPaused => PausedSince is not null;

    /// <summary>How long a take may run before it is ended on its own, or none for no limit.</summary>
    public double? Limit { get; set; }

    /// <summary>True when a running take is close enough to its limit to say so.</summary>
    public bool IsNearLimit => Limit is { } limit && IsRecording && limit - Elapsed <= WarningLead;

    /// <summary>What the controller reads from its surroundings, each of which can be replaced.</summary>
    public double BytesPerSecond { get; set; } = 1_500_000;
    public System.Func<long?> FreeSpace { get; set; } = () => null;
    public System.Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;
    public System.Action<System.Action> Post { get; set; }

    /// <summary>
    /// The session being started or recorded, where there is one.
    /// </summary>
    public TSession? Current => State.Session;

    public System.Action? OnChange { get; set; } = null;
    public System.Action<TSession, string, double, RecordingStop>? OnSaved { get; set; } = null;
    public System.Action<System.Exception>? OnFailed { get; set; } = null;

    /// <summary>
    /// Posts work back to the context the controller was made on, or to the thread pool
    /// when there is none.
    /// </summary>
    public RecordingController()
    {
        var context = SynchronizationContext.Current;
        Post = context == null
            ? a => ThreadPool.QueueUserWorkItem(_ => a())
            : a => context.Post(_ => a(), null);
    }

    /// <summary>Begins a recording, or ends the one in progress.</summary>
    public void Toggle(System.Func<TSession> make)
    {
        switch (State.Kind)
        {
            case RecordingStateKind.Idle:
                Start(make);
                break;
            case RecordingStateKind.Starting:
                CancelStart();
                break;
            case RecordingStateKind.Recording:
                Stop();
                break;
        }
    }

    private readonly List<System.Action> _idleWaiters = [];

    public void Start(System.Func<TSession> make)
    {
        if (!IsIdle) return;

        // A drive without room for the shortest useful recording would end the take on an
        // early space check. Refusing here says so on the spot.
        if (FreeSpace() is { } free && free < Reserve + (long)(BytesPerSecond * MinimumSeconds))
        {
            // With the defaults a start needs 2,180,000,000 bytes free: the 2,000,000,000 reserve
            // plus 120 s at 1,500,000 bytes a second. Unknown free space never refuses a start.
            OnFailed?.Invoke(new RecordingError(RecordingError.Kinds.NotEnoughSpace));
            return;
        }

        TSession session;
        // A factory that throws leaves the controller idle and reports the error.
        try { session = make(); }
        catch (Exception e)
        {
            OnFailed?.Invoke(e);
            return;
        }

        // A session that fails on its own ends the take, with the error as the reason, as long
        // as it is still the one being recorded.
        session.OnFailure = error =>
        {
            if (!ReferenceEquals(Current, session)) return;
            // A failure while the take is still starting is left to RunStart, which sees it as a
            // thrown StartAsync.
            if (IsRecording) Stop(RecordingStop.Failed(Describe(error)));
        };

        State = new ControllerState(RecordingStateKind.Starting, session);
        // Start returns in Starting before StartAsync runs, so a Toggle meanwhile cancels rather
        // than starting twice.
        Post(() => _ = RunStart(session));
    }

    private async Task RunStart(TSession session)
    {
        try
        {
            await session.StartAsync();

            // The take was cancelled, or another session took its place while this one started.
            // This session is discarded and the state is left alone.
            if (!IsStarting || !ReferenceEquals(State.Session, session))
            {
                session.Discard();
                return;
            }

            // The first space check comes SpaceCheckInterval seconds after capture begins, not on
            // the first tick.
            _lastSpaceCheck = Now();
            PausedSince = null;
            _pausedTotal = 0;
            State = new ControllerState(RecordingStateKind.Recording, session, Now());
        }
        catch (Exception e)
        {
            // Discarded even when no longer current, so a failed start keeps nothing.
            session.Discard();

            // Only the current start reports its failure. A stale one fails silently.
            if (!IsStarting || !ReferenceEquals(State.Session, session)) return;

            State = new ControllerState(RecordingStateKind.Idle);
            NotifyIfIdle();
            OnFailed?.Invoke(e);
        }
    }

    /// <summary>Cancels a recording that has not begun capturing yet.</summary>
    public void CancelStart()
    {
        if (!IsStarting) return;
        // The session is not discarded here. RunStart discards it once StartAsync returns and sees
        // the state changed.
        State = new ControllerState(RecordingStateKind.Idle);
        NotifyIfIdle();
    }

    /// <summary>
    /// Pauses the recording in progress.
    /// </summary>
    public void Pause()
    {
        if (!IsRecording || PausedSince is not null) return;
        State.Session!.Pause();
        PausedSince = Now();
        OnChange?.Invoke();
    }

    /// <summary>Resumes a paused recording, or does nothing.</summary>
    public void Resume()
    {
        if (!IsRecording || PausedSince is not { } start) return;
        State.Session!.Resume();
        // Pauses add up: pauses of 10 s and then 5 s take 15 s off Elapsed.
        _pausedTotal += (Now() - start).TotalSeconds;
        PausedSince = null;
        OnChange?.Invoke();
    }

    /// <summary>Pauses a running take, or resumes a paused one.</summary>
    public void TogglePause()
    {
        if (IsPaused) Resume();
        else Pause();
    }

    public void Stop() => Stop(RecordingStop.User);
    public void Stop(RecordingStop reason)
    {
        if (!IsRecording) return;

        var session = State.Session!;
        // Elapsed is read before the pause fields are reset. Resetting first would count an open
        // pause as recorded time.
        _stops[session] = (Elapsed, reason);
        PausedSince = null;
        _pausedTotal = 0;

        // The session joins _saving before the state goes idle, so IsBusy stays true throughout
        // and idle waiters are not woken early.
        _saving.Add(session);
        OnChange?.Invoke();

        // The controller is free for a new recording while this one saves.
        State = new ControllerState(RecordingStateKind.Idle);

        // Finished always runs through Post, on the same context as the rest of the controller's
        // work.
        session.Finish(result => Post(() => Finished(session, result)));
    }

    /// <summary>
    /// Asks the recording to end, and discards what it has written.
    /// </summary>
    public void Discard()
    {
        // Nothing is put in _stops or _saving, so neither OnSaved nor OnFailed is called for a
        // discarded take.
        if (!IsRecording) return;

        var session = State.Session!;
        PausedSince = null;
        _pausedTotal = 0;

        State = new ControllerState(RecordingStateKind.Idle);

        session.Discard();
        NotifyIfIdle();
    }

    // MARK: Space

    private System.DateTime _lastSpaceCheck = DateTime.MinValue;

    /// <summary>
    /// Ends a running take that has reached its limit, or that the drive no longer has room
    /// for, checking free space at most every <see cref="SpaceCheckInterval"/> seconds.
    /// </summary>
    public void Tick()
    {
        if (!IsRecording) return;

        // The limit is checked on every tick. Free space is only checked once per interval.
        if (Limit is { } limit && Elapsed >= limit)
        {
            Stop(RecordingStop.Limit(limit));
            return;
        }

        var now = Now();
        // With a tick every second, free space is read on every fifth tick.
        if ((now - _lastSpaceCheck).TotalSeconds < SpaceCheckInterval) return;
        _lastSpaceCheck = now;

        // While recording only the reserve counts, not the start's margin for a minimum-length
        // take. Unknown free space never stops a take.
        if (FreeSpace() is { } free && free < Reserve)
            Stop(RecordingStop.DiskFull);
    }

    /// <summary>
    /// Stops whatever is recording, then calls <paramref name="done"/> once nothing is
    /// left to save.
    ///
    /// For quitting.
    /// </summary>
    public void FinishAll(System.Action done)
    {
        // Each call does nothing in states it does not apply to, so the pair ends whichever state
        // is current.
        CancelStart();
        Stop();

        // Sessions still saving are told the rest is left for the next launch.
        foreach (var s in _saving.ToList())
            s.LeaveTheRestForNextLaunch();

        if (IsBusy)
        {
            // Run from NotifyIfIdle once the last save finishes.
            _idleWaiters.Add(done);
        }
        else
        {
            done();
        }
    }

    private void Finished(TSession session, RecordingResult result)
    {
        _saving.RemoveAll(s => ReferenceEquals(s, session));
        OnChange?.Invoke();

        // A finish with no recorded stop reads as a user stop of zero seconds.
        var stop = _stops.Remove(session, out var saved)
            ? saved
            : (Elapsed: 0, Why: RecordingStop.User);

        // On error no file is reported and OnSaved is not called.
        if (result.Error is { } error)
            OnFailed?.Invoke(error);
        else
            OnSaved?.Invoke(session, result.File ?? "", stop.Elapsed, stop.Why);

        NotifyIfIdle();
    }

    private void NotifyIfIdle()
    {
        if (IsBusy) return;
        // Copied and cleared first, so no waiter runs twice and one added by a waiter is not run
        // in this pass.
        var waiters = _idleWaiters.ToList();
        _idleWaiters.Clear();
        foreach (var w in waiters) w();
    }

    internal static string Describe(Exception error)
    {
        var text = error.Message;
        // A trailing full stop is removed, so the text reads well after "Recording stopped: ".
        return text.EndsWith('.') ? text[..^1] : text;
    }
}
