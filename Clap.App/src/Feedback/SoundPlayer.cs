// Native WinMM playback of the bundled WAVs (Assets/Sounds/*.wav) with per-clip volume. A restart
// play keeps one voice per clip name: a re-trigger stops the previous instance (waveOutReset).

using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Clap.Platform;

namespace Clap.App.Feedback;

public static partial class SoundPlayer
{
    // Assets/Sounds next to the binary; otherwise walk up from it to the repo's
    // windows/src/Clap.App/Assets/Sounds or src/Clap.App/Assets/Sounds. Missing folder = silence.
    public static string? Folder { get; set; } = FindFolder();

    // Loaded PCM per clip name (e.g. "shutter"); misses are cached as null so a missing file
    // warns once instead of per play.
    private static readonly ConcurrentDictionary<string, Clip?> Clips = new();
    /// <summary>
    /// The currently playing restart voice per clip name.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Voice> Exclusive = new();

    private static string? FindFolder()
    {
        var sounds = Path.Combine(AppContext.BaseDirectory, "Assets", "Sounds");
        if (Directory.Exists(sounds)) return sounds;
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
        {
            var repo = Path.Combine(d.FullName, "windows", "src", "Clap.App", "Assets", "Sounds");
            if (Directory.Exists(repo)) return repo;
            var prefix = Path.Combine(d.FullName, "src", "Clap.App", "Assets", "Sounds");
            if (Directory.Exists(prefix)) return prefix;
        }
        return null;
    }

    /// <summary>Off-thread play. restart: repeated events share one voice --
    /// a re-trigger stops the previous instance first rather than stacking.</summary>
    public static void Play(string name, double volume, bool restart = false) =>
        Task.Run(() => PlayAsync(name, volume, restart, false));

    // Concurrent ticks cap: each held voice is a native buffer plus a thread-pool task. Ticks are
    // pure feedback -- dropping one over the cap loses no capture signal.
    private static int _activeTicks;

    /// <summary>Off-thread tick with the voice cap (see _activeTicks).</summary>
    public static void Tick(string name, double volume)
    {
        // At most 4 ticks held at once; a tick over the cap is dropped rather than queued.
        if (Volatile.Read(ref _activeTicks) >= 4) return;
        Interlocked.Increment(ref _activeTicks);
        Task.Run(async () =>
        {
            try { await PlayAsync(name, volume, false, true); }
            finally { Interlocked.Decrement(ref _activeTicks); }
        });
    }

    private static async Task PlayAsync(string name, double volume, bool restart, bool tick)
    {
        try
        {
            var clip = Load(name);
            if (clip == null) return;
            // The previous voice of the same clip is stopped before the new one opens, so
            // restarted clips never overlap.
            if (restart && Exclusive.TryRemove(name, out var prev)) prev.Stop();
            // using disposes the native voice after the wait, on a Stop, or on any exception
            // below.
            using var voice = Voice.Start(clip.Pcm, clip.Rate, clip.Channels, volume);
            if (voice == null) return;
            if (restart) Exclusive[name] = voice;
            await voice.WaitAsync(clip.Seconds);
            // The pair overload removes the entry only if it is still this voice, so a newer
            // superseder stays registered.
            if (restart) Exclusive.TryRemove(new KeyValuePair<string, Voice>(name, voice));
        }
        catch (Exception ex) { Log.Warn("sound", $"{name}: {ex.Message}"); }
    }

    public static double Duration(string name) => Load(name)?.Seconds ?? 0;

    /// <summary>
    /// GetOrAdd caches each result, including null, so a later Folder change does not reload a clip
    /// that already loaded or missed.
    /// </summary>
    private static Clip? Load(string name) => Clips.GetOrAdd(name, n =>
    {
        if (Folder == null) return null;
        var path = Path.Combine(Folder, n + ".wav");
        if (!File.Exists(path))
        {
            Log.Warn("sound", $"missing {n}.wav");
            return null;
        }
        return ReadWav(File.ReadAllBytes(path));
    });

    /// <summary>Decoded PCM ready to write (16-bit signed stereo/mono).</summary>
    private sealed record Clip(byte[] Pcm, int Rate, int Channels, double Seconds);

    // Only 16-bit PCM is accepted. Skips LIST/fact chunks by walking the RIFF rather than assuming
    // a 44-byte header.
    private static Clip? ReadWav(byte[] b)
    {
        // 44 bytes is the smallest RIFF/WAVE header with fmt and data chunks; anything shorter or
        // with other magic values is rejected.
        if (b.Length < 44 || BinaryPrimitives.ReadUInt32LittleEndian(b) != 0x46464952 /*RIFF*/
                          || BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(8)) != 0x45564157 /*WAVE*/) return null;
        int rate = 0, ch = 0, bits = 0, off = 12;
        while (off + 8 <= b.Length)
        {
            var id = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(off));
            var size = (int)BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(off + 4));
            var body = off + 8;
            // A size above int.MaxValue casts negative, and a chunk running past the end stops the
            // walk with no clip.
            if (size < 0 || body + size > b.Length) break;
            if (id == 0x20746D66 /*fmt */)
            {
                ch = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(body + 14));
            }
            else if (id == 0x61746164 /*data*/ && bits == 16 && ch > 0)
                return new Clip(b.AsSpan(body, size).ToArray(), rate, ch, (double)size / (rate * ch * 2));
            // RIFF chunks are padded to even length, so an odd size skips one extra byte.
            off = body + size + (size & 1);
        }
        return null;
    }

    /// <summary>winmm voice on WAVE_MAPPER with a polling end-of-clip (no window procedure: WAITABLE
    /// buys nothing over polling DONE).</summary>
    private sealed partial class Voice : IDisposable
    {
        private const uint WaveMapper = 0xFFFFFFFF;
        private const uint WhdrDone = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveFormatEx
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        [DllImport("winmm.dll")] private static extern int waveOutOpen(out nint hwo, uint device, ref WaveFormatEx format, nint callback, nint instance, uint flags);
        [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(nint hwo, nint hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(nint hwo, nint hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutWrite(nint hwo, nint hdr, uint size);
        [DllImport("winmm.dll")] private static extern int waveOutReset(nint hwo);
        [DllImport("winmm.dll")] private static extern int waveOutClose(nint hwo);

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHdr
        {
            public nint lpData; public uint dwBufferLength, dwBytesRecorded; public nint dwUser;
            public uint dwFlags, dwLoops; public nint lpNext, reserved;
        }

        private nint _hwo, _hdr, _data;
        private volatile bool _stopped;

        public static unsafe Voice? Start(byte[] pcm, int rate, int channels, double volume)
        {
            var format = new WaveFormatEx
            {
                wFormatTag = 1, nChannels = (ushort)channels, nSamplesPerSec = (uint)rate,
                wBitsPerSample = 16, nBlockAlign = (ushort)(channels * 2),
                nAvgBytesPerSec = (uint)(rate * channels * 2)
            };
            // Callback and flags 0 mean no notification; completion is found by polling WHDR_DONE.
            if (waveOutOpen(out var hwo, WaveMapper, ref format, 0, 0, 0) != 0) return null;
            var voice = new Voice { _hwo = hwo };
            // Per-clip volume is applied by scaling the samples into the native buffer.
            voice._data = Marshal.AllocHGlobal(pcm.Length);
            var gain = Math.Clamp(volume, 0, 1);
            var src = MemoryMarshal.Cast<byte, short>(pcm);
            var dst = new Span<short>((void*)voice._data, src.Length);
            // Gain scales each 16-bit sample with rounding, e.g. 1000 * 0.35 = 350. The clamp
            // keeps rounding inside the short range.
            for (var k = 0; k < src.Length; k++) dst[k] = (short)Math.Clamp(Math.Round(src[k] * gain), -32768, 32767);
            voice._hdr = Marshal.AllocHGlobal(sizeof(WaveHdr));
            *(WaveHdr*)voice._hdr = new WaveHdr { lpData = voice._data, dwBufferLength = (uint)pcm.Length };
            // On failure, Dispose closes the device and frees both native buffers.
            if (waveOutPrepareHeader(hwo, voice._hdr, (uint)sizeof(WaveHdr)) != 0 ||
                waveOutWrite(hwo, voice._hdr, (uint)sizeof(WaveHdr)) != 0)
            { voice.Dispose(); return null; }
            return voice;
        }

        /// <summary>Wait the clip's length, then poll for the device to finish (at most 100 polls
        /// of 10 ms). A Stop() cuts the wait short: an exclusive superseder stops this voice.</summary>
        public async Task WaitAsync(double seconds)
        {
            await Task.Delay(TimeSpan.FromSeconds(seconds)).ConfigureAwait(false);
            // After the nominal length, this waits at most 100 * 10 ms = 1 s more for the device
            // before returning.
            for (var i = 0; i < 100 && !_stopped && !IsDone(); i++)
                await Task.Delay(10).ConfigureAwait(false);
        }

        /// <summary>The device has played the whole buffer and handed the header back.</summary>
        private unsafe bool IsDone() => _hdr != 0 && (((WaveHdr*)_hdr)->dwFlags & WhdrDone) != 0;

        public void Stop()
        {
            _stopped = true;
            if (_hwo != 0) waveOutReset(_hwo);   // ends the voice now
        }

        public unsafe void Dispose()
        {
            if (_hwo != 0)
            {
                // Reset returns the header to the app so it can be unprepared; only then may the
                // device close and the buffers be freed.
                waveOutReset(_hwo);
                if (_hdr != 0) waveOutUnprepareHeader(_hwo, _hdr, (uint)sizeof(WaveHdr));
                waveOutClose(_hwo);
                _hwo = 0;
            }
            // The buffers are freed only after the device is closed, since the device reads from
            // them until then.
            if (_hdr != 0) Marshal.FreeHGlobal(_hdr);
            if (_data != 0) Marshal.FreeHGlobal(_data);
            _hdr = _data = 0;
        }
    }
}
