/*
 * Maps recorder audio and quality enums to labels, capture limits and encoder bitrates.
 */
namespace Clap.Core;

/// <summary>What the recorder's audio and quality choices mean in words and numbers.</summary>
public static class RecorderValueExtensions
{
    /// <summary>
    /// The discard arm labels Both, and any other value, as both sources.
    /// </summary>
    public static string Label(this AudioSource a) => a switch
    {
        AudioSource.None   => "None",
        AudioSource.System => "System Audio",
        AudioSource.Mic    => "Microphone",
        _                  => "Microphone and System Audio"
    };

    public static bool RecordsMicrophone(this AudioSource a)
        => a is AudioSource.Mic or AudioSource.Both;

    public static bool RecordsSystem(this AudioSource a)
        => a is AudioSource.System or AudioSource.Both;

    public static string Label(this VideoQuality q)     => q == VideoQuality.K4 ? "4K" : "1080p (web)";
    public static string ShortLabel(this VideoQuality q)=> q == VideoQuality.K4 ? "4K" : "1080p";
    /// <summary>
    /// Largest frame size per quality: 3840×2160 for 4K, otherwise 1920×1080.
    /// </summary>
    public static (int Width, int Height) MaxSize(this VideoQuality q) => q == VideoQuality.K4 ? (3840, 2160) : (1920, 1080);
    public static int Bitrate(this VideoQuality q)       => q == VideoQuality.K4 ? 30_000_000 : 10_000_000;

    /// <summary>
    /// Above 60 fps the base rate is multiplied by 1.5: 4K rises from 30,000,000 to 45,000,000 and
    /// 1080p from 10,000,000 to 15,000,000. Exactly 60 fps keeps the base rate.
    /// </summary>
    public static int Bitrate(this VideoQuality q, int frameRate) => frameRate > 60 ? q.Bitrate() * 3 / 2 : q.Bitrate();
}
