using Clap.Media.Audio;

namespace Clap.Media.Tests;

public class SoundTimelineTests
{
    static long Ticks(long frames) => frames * 10_000_000 / AudioTimeline.Rate;

    readonly List<(float[] Samples, long Time)> _out = [];
    AudioTimeline Timeline() => new((samples, time) => _out.Add((samples, time)));
    static float[] Stereo(int frames, float value) => Enumerable.Repeat(value, frames * 2).ToArray();

    [Fact]
    public void PacketsOnTimePassThroughUnchanged()
    {
        var timeline = Timeline();
        timeline.Push(Stereo(480, 0.5f), 480, 1_000_000);
        timeline.Push(Stereo(480, 0.25f), 480, 1_000_000 + Ticks(480));
        Assert.Equal(1_000_000, timeline.Origin);
        Assert.Equal(960, timeline.Written);
        Assert.Equal([1_000_000, 1_000_000 + Ticks(480)], _out.Select(o => o.Time));
        Assert.Equal(Stereo(480, 0.25f), _out[1].Samples);
    }

    [Fact]
    public void ALateGapIsSilenceAndAnEarlyPacketLosesItsHead()
    {
        var timeline = Timeline();
        timeline.Push(Stereo(480, 0.5f), 480, 0);
        // 100 ms in: 4320 frames of silence come first.
        timeline.Push(Stereo(480, 0.5f), 480, Ticks(4800));
        Assert.Equal(5280, timeline.Written);
        Assert.Equal(4320 * 2, _out[1].Samples.Length);
        Assert.All(_out[1].Samples, s => Assert.Equal(0f, s));
        // Starting 3600 frames before the end: only its last 1200 frames are kept.
        timeline.Push(Stereo(4800, 1f), 4800, Ticks(5280 - 3600));
        Assert.Equal(5280 + 1200, timeline.Written);
        // Wholly older than the end: nothing.
        timeline.Push(Stereo(480, 1f), 480, 0);
        Assert.Equal(6480, timeline.Written);
    }

    [Fact]
    public void ASmallLagIsResampledAwayAtAtMostTheLimit()
    {
        var timeline = Timeline();
        timeline.Push(Stereo(4800, 0.5f), 4800, 0);
        // 10 ms late: under the gap threshold, so stretched at 1 + 0.002 rather than filled.
        timeline.Push(Stereo(4800, 0.5f), 4800, Ticks(4800 + 480));
        long stretched = timeline.Written - 4800;
        Assert.InRange(stretched, 4805, 4812);
        Assert.All(_out[1].Samples, s => Assert.Equal(0.5f, s, 5));
    }

    [Fact]
    public void FillingToTheStopAddsSilenceOnlyPastTheEnd()
    {
        var timeline = Timeline();
        timeline.FillTo(Ticks(4800));
        Assert.Empty(_out);
        timeline.Push(Stereo(480, 0.5f), 480, 0);
        timeline.FillTo(Ticks(240));
        Assert.Equal(480, timeline.Written);
        timeline.FillTo(Ticks(48_000 + 48_480));
        // A second at most per output: 48 000, then the rest.
        Assert.Equal(480 + 96_000, timeline.Written);
        Assert.Equal(48_000 * 2, _out[1].Samples.Length);
    }

    [Fact]
    public void PacketTimesFollowTheDeviceUntilItDisagrees()
    {
        Clap.Platform.Log.FilePath = Path.Combine(Path.GetTempPath(), "clap-media-tests.log");
        var clock = new PacketClock();
        long length = Ticks(480);
        long now = 50_000_000;
        // Agreeing with arrival: the device's own time.
        Assert.Equal(now - length - 1000, clock.Stamp((ulong)(now - length - 1000), 0, 480, now));
        // A timestamp error: timed by length for this packet only, following the last one.
        long next = now - 1000;
        Assert.Equal(next, clock.Stamp(12345, 4, 480, now + length));
        Assert.Equal(now + 5 * length, clock.Stamp((ulong)(now + 5 * length), 0, 480, now + 6 * length));
        // Two seconds off: counted by length from then on, even when it agrees again.
        long after = clock.Stamp((ulong)(now + 100_000_000), 0, 480, now + 7 * length);
        Assert.Equal(now + 6 * length, after);
        Assert.Equal(after + length, clock.Stamp((ulong)(now + 7 * length), 0, 480, now + 8 * length));
        // A discontinuity restarts from arrival.
        Assert.Equal(now + 20 * length - length, clock.Stamp(0, 1, 480, now + 20 * length));
    }
}
