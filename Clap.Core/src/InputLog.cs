using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// Record of everything the pointer and keyboard did during a recording:
/// presses, moves with their cursor shape, key times, window frames and cursors.
/// </summary>
public sealed class InputLog
{
    public List<Press> Presses { get; set; } = new();
    public List<Move> Moves { get; set; } = new();
    public List<double> Keys { get; set; } = [];
    public List<PointerTrack.WindowFrame> WindowFrames { get; set; } = [];
    public List<PointerTrack.Cursor> Cursors { get; set; } = [];

    /// <summary>A copy with every pause removed and its times shifted to match. Presses inside a pause are dropped.</summary>
    public InputLog RemovingPauses(PauseTimeline timeline)
    {
        // With no pauses nothing moves in time, so a plain copy is enough.
        if (timeline.Pauses.IsEmpty) return Copy();
        var out_ = Copy();
        out_.Presses = Presses.Select(p =>
        {
            // A press whose start falls inside a pause has no place on the cut timeline and is
            // dropped.
            if (timeline.Shifted(p.T) is not {} t) return default;
            var q   = p;
            q.T     = t;
            // A release inside a pause is moved to that pause's stop, so a press that began before
            // the pause still ends.
            q.Up    = p.Up is {} u ? (timeline.Shifted(u) ?? timeline.Stop(u)) : null;
            return (Press?)q;
        }).OfType<Press>().ToList();
        // A move inside a pause would be lost, so the last one is kept and
        // placed where the pause ends.
        out_.Moves    = ShiftedMoves(timeline);
        // Key times inside a pause are dropped the same way as presses.
        out_.Keys     = Keys.Select(k => timeline.Shifted(k)).OfType<double>().ToList();
        out_.WindowFrames = WindowFrames.Select(f => timeline.Shifted(f.T) is {} t ? new PointerTrack.WindowFrame(t, f.Frame) : (PointerTrack.WindowFrame?)null).OfType<PointerTrack.WindowFrame>().ToList();
        return out_;
    }

    /// <summary>
    /// Moves are walked in time order, and only the last move seen inside a run of paused time is
    /// kept.
    /// </summary>
    List<Move> ShiftedMoves(PauseTimeline timeline)
    {
        var result = new List<Move>();
        Move? resting = null;
        foreach (var move in Moves.OrderBy(m => m.T))
        {
            if (timeline.Contains(move.T)) { resting = move; continue; }
            if (resting is {} rest)
            {
                // Where the move lands once the paused time before it is removed.
                var at = move.T - timeline.PausedBefore(move.T);
                // Where the last pause before this move ends, so the pointer
                // is already there when playback resumes, but never after the
                // move itself.
                double? walking = null;
                for (int i = timeline.Pauses.Count - 1; i >= 0; i--)
                    if (timeline.Pauses[i].Item2 is {} end && end <= move.T) { walking = end - timeline.PausedBefore(end); break; }
                // Min keeps the resting move from landing after the move that follows it.
                result.Add(new Move(Math.Min(walking ?? at, at), rest.Point, rest.Cursor));
                resting = null;
            }
            result.Add(new Move(move.T - timeline.PausedBefore(move.T), move.Point, move.Cursor));
        }
        // A move still resting when the moves run out is placed where its pause stops.
        if (resting is {} last && timeline.Stop(last.T) is {} stop)
            result.Add(new Move(stop, last.Point, last.Cursor));
        return result;
    }

    /// <summary>A copy.</summary>
    public InputLog Copy() => new()
    {
        Presses      = [.. Presses],
        Moves        = [.. Moves],
        Keys         = [.. Keys],
        WindowFrames = [.. WindowFrames],
        Cursors      = [.. Cursors],
    };

    /// <summary>A button went down.</summary>
    public void AddPress(double t, CGPoint p, int button) => Presses.Add(new Press(t, p, button));

    /// <summary>A button let go.</summary>
    public void Release(double t, int button)
    {
        // Searched from the newest press back, so a release closes the latest open press on that
        // button.
        for (int i = Presses.Count - 1; i >= 0; i--)
        {
            if (Presses[i].Button != button || Presses[i].Up is not null) continue;
            var p = Presses[i]; p.Up = t; Presses[i] = p;
            return;
        }
    }

    /// <summary>
    /// The pointer moved or changed shape. A move at the same point with the
    /// same shape as the one before it is skipped.
    /// </summary>
    public void AddMove(double t, CGPoint p, int cursor)
    {
        // A move can arrive late, so it is inserted in time order.
        int i = Moves.Count;
        while (i > 0 && Moves[i - 1].T > t) i--;
        // The duplicate check looks only at the neighbour just before the insert point, not at the
        // one after it.
        if (i > 0)
            if (Moves[i - 1].Point == p && Moves[i - 1].Cursor == cursor) return;
        Moves.Insert(i, new Move(t, p, cursor));
    }

    /// <summary>One button going down and later coming up.</summary>
    public record struct Press(double T, CGPoint Point, int Button, double? Up = null);

    /// <summary>Where the pointer was, and what shape it was showing, from this moment until the next.</summary>
    public record struct Move(double T, CGPoint Point, int Cursor);
}
