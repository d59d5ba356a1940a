using Clap.Core;
using Clap.Media.Playback;
using Clap.Media.Recording;

namespace Clap.Media.Tests;

public class SoundMixingTests
{
    /// <summary>
    /// Interleaved two-channel samples: 480 frames make 960 floats.
    /// </summary>
    static float[] Stereo(int frames, float value) => Enumerable.Repeat(value, frames * 2).ToArray();

    /// <summary>
    /// Each mixed chunk is kept with its time so a test can join them in order.
    /// </summary>
    static (List<(float[] Samples, long Time)> Out, SoundMixer Mixer) Mixer(int tracks)
    {
        var output = new List<(float[], long)>();
        return (output, new SoundMixer(tracks, (samples, time) => output.Add((samples, time))));
    }

    [Fact]
    public void TwoTracksAreSummedAndClampedToFullScale()
    {
        var (output, mixer) = Mixer(2);
        // 0.75 + 0.5 = 1.25 is past full scale, so every sample must come out as exactly 1.
        mixer.Add(0, Stereo(480, 0.75f), 0);
        mixer.Add(1, Stereo(480, 0.5f), 0);
        var mixed = output.SelectMany(o => o.Samples).ToArray();
        Assert.Equal(960, mixed.Length);
        Assert.All(mixed, s => Assert.Equal(1f, s));
        Assert.Equal(0, output[0].Time);
    }

    [Fact]
    public void TheMixWaitsForTheTrackThatIsBehind()
    {
        var (output, mixer) = Mixer(2);
        mixer.Add(0, Stereo(480, 0.25f), 0);
        // Nothing is mixed until every track has reached a time.
        Assert.Empty(output);
        // The microphone reaches half of it: only that half can be mixed.
        mixer.Add(1, Stereo(240, 0.25f), 0);
        Assert.Equal(480, output.Sum(o => o.Samples.Length));
        // Once the second track ends, the rest of the first goes out alone.
        mixer.End(1);
        var all = output.SelectMany(o => o.Samples).ToArray();
        Assert.Equal(960, all.Length);
        // The first 240 frames hold both tracks, 0.25 + 0.25. The last frame holds the first track
        // alone.
        Assert.Equal(0.5f, all[0]);
        Assert.Equal(0.25f, all[^1]);
    }

    [Fact]
    public void AGapIsSilenceAndAnOverlapIsDropped()
    {
        var (output, mixer) = Mixer(1);
        mixer.Add(0, Stereo(480, 0.5f), 0);
        // 20 ms later (960 samples at 48 kHz): 480 samples of silence before it.
        mixer.Add(0, Stereo(480, 0.25f), 200_000);
        // Starts 5 ms before the end of what is placed: only its last 240 samples are new.
        mixer.Add(0, Stereo(480, 1f), 250_000);
        mixer.Flush();
        var all = output.SelectMany(o => o.Samples).ToArray();
        // Three packets, the 480-frame gap and the 240 new frames of the last packet, two samples
        // each.
        Assert.Equal((480 + 480 + 480 + 240) * 2, all.Length);
        // Index 2 * f is the left sample of frame f. These pick out each boundary of the four
        // stretches.
        Assert.Equal(0.5f, all[2 * 479]);
        Assert.Equal(0f, all[2 * 480]);
        Assert.Equal(0f, all[2 * 959]);
        Assert.Equal(0.25f, all[2 * 960]);
        Assert.Equal(0.25f, all[2 * 1439]);
        Assert.Equal(1f, all[2 * 1440]);
    }

    /// <summary>
    /// A track that hands out its queued runs (start frame, interleaved samples) in order, then
    /// null, and records being disposed.
    /// </summary>
    sealed class Runs(params (int Frame, float[] Data)[] runs) : IPcmReader
    {
        readonly Queue<(int Frame, float[] Data)> _runs = new(runs);
        public bool Disposed;
        public (int Frame, float[] Data)? Next() => _runs.Count > 0 ? _runs.Dequeue() : null;
        public void Dispose() => Disposed = true;
    }

    [Fact]
    public void TracksAreMixedAtTheirLevelsWithSilenceBetweenRuns()
    {
        var first = new Runs((0, Stereo(100, 1f)), (200, Stereo(100, 1f)));
        var second = new Runs((50, Stereo(200, 0.5f)));
        // Levels 0.5 and 0.2 over frames 0 to 300. The first track's runs cover 0–99 and 200–299,
        // the second's cover 50–249.
        using var reader = new MixedPcmReader([(first, 0.5f), (second, 0.2f)], 0, 300);
        var chunk = reader.Next();
        Assert.NotNull(chunk);
        var (frame, data) = chunk.Value;
        Assert.Equal(0, frame);
        Assert.Equal(600, data.Length);
        Assert.Equal(0.5f, data[2 * 10], 5);        // first only
        // 1 × 0.5 + 0.5 × 0.2.
        Assert.Equal(0.6f, data[2 * 60], 5);        // both
        Assert.Equal(0.1f, data[2 * 150], 5);       // second only, over the first's gap
        Assert.Equal(0.6f, data[2 * 220], 5);
        // Frame 260 is past the second track's run, which ends at 249.
        Assert.Equal(0.5f, data[2 * 260], 5);
        // The range ends at frame 300, so nothing follows the one chunk.
        Assert.Null(reader.Next());
        reader.Dispose();
        Assert.True(first.Disposed && second.Disposed);
    }

    [Fact]
    public void TheRangeCutsRunsAndTheMixEndsWhenTracksAreSpent()
    {
        // i / 2 is integer division, so both samples of frame f hold f / 10000: 10 000 frames
        // rising from 0.
        var only = new Runs((0, Enumerable.Range(0, 20000).Select(i => i / 2 / 10000f).ToArray()));
        using var reader = new MixedPcmReader([(only, 1f)], 5000);
        var chunk = reader.Next()!.Value;
        Assert.Equal(5000, chunk.Frame);
        // Frames 5000..9999 of the run: the mix stops where the track does.
        Assert.Equal(0.5f, chunk.Data[0], 5);
        // The first chunk stops at 4800 frames though 5000 remain.
        Assert.Equal(4800 * 2, chunk.Data.Length);
        var rest = reader.Next()!.Value;
        // This is 5000 + 4800. Frame 10 000, which is 200 frames into this chunk, lies past the
        // run and reads as silence.
        Assert.Equal(9800, rest.Frame);
        Assert.Equal(0f, rest.Data[2 * 200]);
        Assert.Null(reader.Next());
    }
}
