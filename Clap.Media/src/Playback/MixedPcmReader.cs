using Clap.Core;

namespace Clap.Media.Playback;

// Cut-and-mix audio: every track advanced in step, chunk by chunk, and what is playing summed at
// each track's level. Each track contributes as much audio as it has; the mix ends once all are
// spent.
public sealed class MixedPcmReader : IPcmReader
{
    private sealed class Source(IPcmReader reader, float level)
    {
        public readonly IPcmReader Reader = reader;
        public readonly float Level = level;
        public readonly Queue<(int Frame, float[] Data)> Buffered = new();
        public bool Ended;
    }

    private readonly List<Source> _sources;
    private int _at;
    private readonly int _end;
    /// <summary>
    /// 4800 frames is 0.1 s at 48 kHz. The last chunk before _end can be shorter.
    /// </summary>
    private const int Chunk = 4800;

    // from..to picks the range of frames handed out.
    public MixedPcmReader(IReadOnlyList<(IPcmReader Reader, float Level)> tracks, int from, int to = int.MaxValue)
    {
        _sources = [.. tracks.Select(t => new Source(t.Reader, t.Level))];
        _at = from;
        _end = to;
    }

    public (int Frame, float[] Data)? Next()
    {
        if (_at >= _end) return null;
        // long so that _at near int.MaxValue doesn't overflow.
        int to = (int)Math.Min(_at + (long)Chunk, _end);
        foreach (var s in _sources)
        {
            // Reads until the buffered audio reaches the chunk's end. This relies on each reader
            // handing out runs in increasing frame order.
            while (!s.Ended && (s.Buffered.Count == 0 || s.Buffered.Last().Frame + s.Buffered.Last().Data.Length / 2 < to))
            {
                var next = s.Reader.Next();
                if (next != null) s.Buffered.Enqueue(next.Value);
                else s.Ended = true;
            }
        }
        if (_sources.All(s => s.Ended && s.Buffered.Count == 0)) return null;
        // Silence wherever no track has audio.
        var mix = new float[(to - _at) * 2];
        bool overlapped = false;
        foreach (var s in _sources)
        {
            foreach (var (frame, data) in s.Buffered)
            {
                int n = data.Length / 2;
                int from = Math.Max(frame, _at), till = Math.Min(frame + n, to);
                for (int i = from; i < till; i++)
                {
                    mix[2 * (i - _at)] += data[2 * (i - frame)] * s.Level;
                    mix[2 * (i - _at) + 1] += data[2 * (i - frame) + 1] * s.Level;
                }
                if (till > from) overlapped = true;
            }
            // A run reaching past this chunk stays for the next one.
            while (s.Buffered.Count > 0 && s.Buffered.Peek().Frame + s.Buffered.Peek().Data.Length / 2 <= to)
                s.Buffered.Dequeue();
        }
        _at = to;
        // Once every track is spent and nothing fell in this chunk, the mix is over.
        if (!overlapped && _sources.All(s => s.Ended && s.Buffered.Count == 0)) return null;
        // The chunk's first frame.
        return (_at - mix.Length / 2, mix);
    }

    public void Dispose()
    {
        foreach (var s in _sources) s.Reader.Dispose();
    }
}
