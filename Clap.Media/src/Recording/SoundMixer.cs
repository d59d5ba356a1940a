namespace Clap.Media.Recording;


// THE SYSTEM’S SOUND AND THE MICROPHONE’S: two captures at their own pace, gaps in both kinds of
// them and not always at the start — once they are made into one stream of 48000 samples a second
// in two channels. `time` is moments of 100ns, what the capturing hands round.
public sealed class SoundMixer
{
    private const int Rate = 48000;

    private readonly Action<float[], long> _output;             // interleaved, `time` of what comes FIRST
    private readonly List<float>[] _pending;                    // per track, where its own samples stand
    private readonly long[] _from;                              // in 48000ths from `time` ZERO
    private readonly bool[] _ended;                             // what has nothing more to come
    private long _emitted;                                      // in 48000ths from `time` ZERO

    public SoundMixer(int tracks, Action<float[], long> output)
    {
        _output = output;
        _pending = Enumerable.Range(0, tracks).Select(_ => new List<float>()).ToArray();
        _from = new long[tracks]; _ended = new bool[tracks];
    }

    // A BUFFER OF THE TRACK, beginning at `time`.
    public void Add(int track, float[] interleaved, long time)
    {
        // 100ns moments to 48000ths: 10_000_000 moments is one second, so time 5_000_000 gives at
        // = 24000.
        long at = (long)Math.Round(time * Rate / 10_000_000d);
        var pending = _pending[track];
        // Samples are stereo pairs, so the count of floats halves to a count of 48000ths.
        long placed = _from[track] + pending.Count / 2;
        // A TRACK WITH NOTHING WAITING picks up where the mix has got to.
        if (pending.Count == 0 && placed < _emitted) { _from[track] = _emitted; placed = _emitted; }
        // A GAP IS FILLED WITH SILENCE; samples that overlap what is already placed are dropped.
        int overlap = 0;
        if (at > placed)
        {
            for (long silence = placed; silence < at; silence++)
            { pending.Add(0); pending.Add(0); }
        }
        else if (at < placed)
        {
            // Capped at the buffer's own length, so a buffer that lies wholly behind is dropped
            // entirely.
            overlap = (int)Math.Min(interleaved.Length / 2, placed - at);
        }
        for (int i = overlap * 2; i < interleaved.Length; i++) pending.Add(interleaved[i]);
        Emit();
    }

    public void End(int track) { _ended[track] = true; Emit(); }

    public void Flush()
    {
        for (int t = 0; t < _ended.Length; t++) _ended[t] = true;
        Emit(final: true);
    }

    // WHATEVER ALL THE TRACKS HAVE COME TO: what none of them can still change is mixed and handed on.
    private void Emit(bool final = false)
    {
        long upTo = long.MaxValue, reached = _emitted;
        for (int t = 0; t < _pending.Length; t++)
        {
            long end = _from[t] + _pending[t].Count / 2;
            reached = Math.Max(reached, end);
            // Only tracks still to come hold the mix back; an ended track can no longer change
            // what lies before its end.
            if (!_ended[t]) upTo = Math.Min(upTo, end);
        }
        // With every track ended, all that any track reached is handed on; otherwise nothing is.
        if (upTo == long.MaxValue) upTo = final || _ended.All(e => e) ? reached : _emitted;
        while (upTo > _emitted)
        {
            // At most a second of sound is handed on per call, so one long gap does not make one
            // huge buffer.
            int count = (int)Math.Min(upTo - _emitted, Rate);
            var mix = new float[count * 2];
            for (int t = 0; t < _pending.Length; t++)
            {
                var pending = _pending[t];
                // Negative where the track starts after the mix; those samples are left out as
                // silence.
                int at = (int)(_emitted - _from[t]);               // WHERE THIS TRACK STANDS, in 48000ths
                for (int i = 0; i < count * 2; i++)
                {
                    int s = at * 2 + i;
                    if (s >= 0 && s < pending.Count) mix[i] += pending[s];
                }
            }
            // Two tracks summed can pass full scale; clamping keeps each sample within -1 to 1.
            for (int i = 0; i < mix.Length; i++) mix[i] = Math.Clamp(mix[i], -1f, 1f);
            _output(mix, (long)Math.Round(_emitted * 10_000_000d / Rate));
            _emitted += count;
            for (int t = 0; t < _pending.Length; t++)              // WHAT’S HANDED ON IS GONE
            {
                // Only what lies before _emitted and within the track is dropped, never more than
                // it holds.
                int used = (int)Math.Clamp(_emitted - _from[t], 0, _pending[t].Count / 2);
                _pending[t].RemoveRange(0, used * 2);
                _from[t] += used;
                // WITH NOTHING LEFT OF IT, the track’s next buffer starts from where the mix has got to.
                if (_from[t] < _emitted && _pending[t].Count == 0) _from[t] = _emitted;
            }
        }
    }
}
