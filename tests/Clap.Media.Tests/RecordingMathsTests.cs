using Clap.Core;
using Clap.Media.Camera;
using Clap.Media.Decoding;
using Clap.Media.Playback;
using Clap.Media.Recording;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics;

namespace Clap.Media.Tests;

public class RecordingMathsTests
{
    [Fact]
    public void TheWebcamPatchGrowsEvenlyInsideTheFrame()
    {
        // Wide enough already: left alone.
        Assert.Equal((10.0, 200.0), WebcamBurner.Grow(10, 200, 160, 1920));
        // 40 missing: 20 each side; 38 missing: 18 to the left (even), 20 to the right.
        Assert.Equal((80.0, 200.0), WebcamBurner.Grow(100, 180, 120, 1920));
        Assert.Equal((82.0, 202.0), WebcamBurner.Grow(100, 182, 120, 1920));
        // Against the low edge the growth moves to the high side, against the high edge back.
        Assert.Equal((0.0, 160.0), WebcamBurner.Grow(4, 64, 160, 1920));
        Assert.Equal((1760.0, 1920.0), WebcamBurner.Grow(1850, 1910, 160, 1920));
        // A frame narrower than the least size can't hold it: left alone.
        Assert.Equal((10.0, 20.0), WebcamBurner.Grow(10, 20, 160, 100));
    }

    [Fact]
    public void ChangedPartsAreClippedToTheCropAndJoinedWhenThereAreMany()
    {
        var crop = new RectI(100, 0, 50, 50);
        // Counting as new, or with no dirty list: the whole crop.
        Assert.Equal([new RectI(0, 0, 50, 50)], FrameChanges.Parts([new RectInt32(0, 0, 1, 1)], crop, whole: true));
        Assert.Equal([new RectI(0, 0, 50, 50)], FrameChanges.Parts(null, crop, whole: false));
        // Clipped into the crop's own coordinates; one wholly outside is dropped.
        Assert.Equal([new RectI(0, 0, 10, 10)],
            FrameChanges.Parts([new RectInt32(90, 0, 20, 10), new RectInt32(0, 0, 50, 50)], crop, whole: false));
        // Past MaxParts they become their bounding rectangle.
        var many = Enumerable.Range(0, FrameChanges.MaxParts + 1).Select(i => new RectInt32(100 + i * 5, i * 5, 2, 2)).ToList();
        Assert.Equal([new RectI(0, 0, 42, 42)], FrameChanges.Parts(many, crop, whole: false));
    }

    [Fact]
    public void TheSyntheticCamerasCounterReadsBackThroughDimmingAndScaling()
    {
        // Frame 2730 (0b101010101010) painted white and black, dimmed as the ramp does.
        const int frame = 0b1010_1010_1010;
        (int, int, int) Pixel(int x, int y, double scale)
        {
            int cell = (int)(x / scale) / SyntheticCamera.CounterBlock;
            byte v = (frame >> cell & 1) != 0 ? (byte)(255 * 0.625) : (byte)0;
            return (v, v, v);
        }
        Assert.Equal(frame, SyntheticCamera.ReadCounter((x, y) => Pixel(x, y, 1)));
        Assert.Equal(frame, SyntheticCamera.ReadCounter((x, y) => Pixel(x, y, 0.5), 0.5));
    }

    [Fact]
    public void TheDecodersColourSpaceFollowsItsMatrixHeightAndRange()
    {
        Assert.Equal(ColorSpaceType.YcbcrStudioG22LeftP601, VideoReader.ColorSpaceOf(2, null, 1080));
        Assert.Equal(ColorSpaceType.YcbcrStudioG22LeftP709, VideoReader.ColorSpaceOf(1, 0, 480));
        // Unknown matrix: standard definition is BT.601, HD is BT.709.
        Assert.Equal(ColorSpaceType.YcbcrFullG22LeftP601, VideoReader.ColorSpaceOf(null, 1, 576));
        Assert.Equal(ColorSpaceType.YcbcrFullG22LeftP709, VideoReader.ColorSpaceOf(0, 1, 720));
    }

    [Fact]
    public void OneHundredTwentyFramesOnlyWhereTheScreenAndSizeAllowIt()
    {
        Assert.Equal(120, RecordingRules.FrameRate(RecordingFrameRate.Fps120, 144, 1920, 1080));
        Assert.Equal(60, RecordingRules.FrameRate(RecordingFrameRate.Fps120, 60, 1920, 1080));
        Assert.Equal(60, RecordingRules.FrameRate(RecordingFrameRate.Fps120, 144, 2560, 1080));
        Assert.Equal(60, RecordingRules.FrameRate(RecordingFrameRate.Fps60, 144, 1280, 720));
    }

    [Fact]
    public void ThePointersOutcomeFollowsHowItWasRecorded()
    {
        // Captured in the frames: nothing drawn, capture kept.
        Assert.Equal(new PointerOutcome(null, null, null, false, true), RecordingRules.PointerOutcome(false, true, 5, true));
        // Left out and never drawn, or stopped at the start: pointer free, the patch goes.
        Assert.Equal(new PointerOutcome(true, null, 0, true, true), RecordingRules.PointerOutcome(true, false, 5, true));
        Assert.Equal(new PointerOutcome(true, null, 0, true, true), RecordingRules.PointerOutcome(true, true, 0, true));
        // Drawn without a patch to undo it: the capture isn't kept.
        Assert.Equal(new PointerOutcome(null, null, 5, false, false), RecordingRules.PointerOutcome(true, true, 5, false));
        var drawn = RecordingRules.PointerOutcome(true, true, 5, true);
        Assert.Equal(5, drawn.Drawn?.Until);
        Assert.True(drawn.KeepsCapture);
    }

    [Fact]
    public void SoundTracksAndTagsFollowTheAudioSource()
    {
        Assert.Equal(["system", "microphone"], RecordingRules.SoundTracks(AudioSource.Both));
        Assert.Equal(["system"], RecordingRules.SoundTracks(AudioSource.System));
        Assert.Empty(RecordingRules.SoundTracks(AudioSource.None));
        Assert.Equal(" · mic + audio · camera", RecordingRules.AudioTag(AudioSource.Both, true));
        Assert.Equal(AudioSource.Both, WebcamFormat.WithMicrophone(AudioSource.System));
        Assert.Null(WebcamFormat.WithMicrophone(AudioSource.Mic));
    }

    [Fact]
    public void CodecsAreNamedAsPeopleCallThem()
    {
        Assert.Equal("H.264", EditorMedia.CodecName(" avc1 "));
        Assert.Equal("HEVC", EditorMedia.CodecName("hvc1"));
        Assert.Equal("ProRes", EditorMedia.CodecName("apch"));
        Assert.Equal("AV1", EditorMedia.CodecName("av01"));
    }

    [Fact]
    public void ZeroSizedContentStillCropsToOnePixel()
    {
        var monitor = new Clap.Platform.MonitorInfo(0, "", new CGRect(0, 0, 1920, 1080), new CGRect(0, 0, 1920, 1080), 1, 96, 60, true);
        Assert.Equal(new RectI(0, 0, 1, 1), new RecordingTarget.Display(monitor).Crop(0, 0));
    }
}
