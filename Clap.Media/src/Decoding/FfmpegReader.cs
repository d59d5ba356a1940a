using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;
using Vortice.Direct3D11;
using Vortice.DXGI;
using ID3D11Texture2D = Vortice.Direct3D11.ID3D11Texture2D;

namespace Clap.Media.Decoding;

/// <summary>The fallback decoder for files Media Foundation can't play: ffmpeg's DLLs from
/// an "ffmpeg" folder beside the app, decoding in software, with each frame converted to
/// BGRA and uploaded to the GPU.</summary>
public sealed partial class FfmpegReader : IVideoSource
{
	// Loaded the first time a file actually needs this decoder, not when the app starts.
	static readonly Lazy<bool> Loaded = new(Load);

	/// <summary>
	/// Keyed by path, file size and write time, so a file that changes on disk is scanned again.
	/// </summary>
	static readonly Dictionary<(string, long, DateTime), double> Scanned = new();

	static string Folder => System.IO.Path.Combine(AppContext.BaseDirectory, "ffmpeg");

	static bool Load()
	{
		try
		{
			// No avcodec DLL in the folder means no fallback, reported as unavailable instead of
			// failing on the first call.
			if (!Directory.Exists(Folder) || !Directory.EnumerateFiles(Folder, "avcodec-*.dll").Any())
				return false;
			ffmpeg.RootPath = Folder;
			// The first call into the DLLs: it fails here if they can't be loaded.
			uint version = ffmpeg.avcodec_version();
			Clap.Platform.Log.Info("video",
				$"FFmpeg fallback loaded (avcodec {version >> 16}.{(version >> 8) & 0xFF}.{version & 0xFF})");
			return true;
		}
		catch (Exception exception) when (exception is DllNotFoundException
			or EntryPointNotFoundException or NotSupportedException)
		{
			// The DLLs beside the app can't be loaded, e.g. a build for another architecture.
			Clap.Platform.Log.Warn("video", "FFmpeg fallback unavailable: " + exception.Message);
			return false;
		}
	}

	unsafe AVFormatContext* _format;

	unsafe AVCodecContext* _codec;

	unsafe SwsContext* _sws;

	unsafe AVFrame* _frame;

	unsafe AVPacket* _packet;

	readonly int _stream;

	readonly double _timeBase;

	int _next;

	// The BGRA textures decoded frames are uploaded into, used in turn.
	readonly ID3D11Texture2D[] _ring = new ID3D11Texture2D[4];

	readonly byte[] _bgra;

	bool _draining;

	double _last;

	double _lastDuration;

	public string Path { get; }

	public int Width { get; }

	public int Height { get; }

	public double Duration { get; }

	public double NominalFrameRate { get; }

	public string Codec { get; }

	public static unsafe bool IsAvailable => Loaded.Value;

	public unsafe FfmpegReader(string path)
	{
		if (!IsAvailable)
			throw new NotSupportedException("FFmpeg isn't available");

		Path = path;
		AVFormatContext* format = null;
		Check(ffmpeg.avformat_open_input(&format, path, null, null), "open");
		_format = format;
		Check(ffmpeg.avformat_find_stream_info(_format, null), "stream info");

		AVCodec* codec = null;
		_stream = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &codec, 0);
		// A negative result (no video stream) throws here, before the index is used to read the
		// stream array.
		Check(_stream, "no video stream");
		AVStream* stream = (*_format).streams[_stream];

		_codec = ffmpeg.avcodec_alloc_context3(codec);
		Check(ffmpeg.avcodec_parameters_to_context(_codec, stream->codecpar), "parameters");
		// Decoder threads follow the core count, capped at 16.
		_codec->thread_count = System.Math.Min(16, System.Environment.ProcessorCount);
		Check(ffmpeg.avcodec_open2(_codec, codec, null), "open decoder");

		Width = _codec->width;
		Height = _codec->height;
		_timeBase = ffmpeg.av_q2d(stream->time_base);
		// When the container doesn't give the stream's own duration, the file is scanned for it.
		Duration = _format->duration_estimation_method == AVDurationEstimationMethod.AVFMT_DURATION_FROM_STREAM && stream->duration > 0
			? stream->duration * _timeBase
			: ScannedDuration(path, _stream);
		// A zero denominator means the rate is unknown; reported as 0, not divided.
		NominalFrameRate = stream->avg_frame_rate.den > 0
			? ffmpeg.av_q2d(stream->avg_frame_rate) : 0;

		uint tag = stream->codecpar->codec_tag;
		// The four-character code is stored little-endian, so its first character is the lowest
		// byte.
		char[] raw = { (char)(tag & 0xFF), (char)((tag >> 8) & 0xFF), (char)((tag >> 16) & 0xFF), (char)((tag >> 24) & 0xFF) };
		string tagName = new string(raw);
		// Tags with non-printable bytes (often an all-zero tag) fall back to the decoder's own
		// name.
		Codec = tagName.All(c => c >= 32 && c <= 126)
			? tagName : Marshal.PtrToStringAnsi((nint)codec->name) ?? "?";

		_frame = ffmpeg.av_frame_alloc();
		_packet = ffmpeg.av_packet_alloc();
		// One BGRA frame at 4 bytes per pixel: 1920x1080 needs 8,294,400 bytes.
		_bgra = new byte[Width * Height * 4];

		for (int i = 0; i < _ring.Length; i++)
			_ring[i] = GraphicsDevice.Shared.Device.CreateTexture2D(new Texture2DDescription
			{
				Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
				Format = Format.B8G8R8A8_UNorm,
				SampleDescription = new SampleDescription(1, 0), Usage = ResourceUsage.Default,
				BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget
			});
	}

	static unsafe void Check(int result, string what)
	{
		if (result >= 0)
			return;
		// A fixed 256-byte buffer for the message; av_strerror truncates longer ones.
		byte* buffer = stackalloc byte[256];
		ffmpeg.av_strerror(result, buffer, 256);
		throw new InvalidDataException(
			$"FFmpeg {what}: " + Marshal.PtrToStringAnsi((nint)buffer));
	}

	public unsafe DecodedFrame? ReadNext()
	{
		while (true)
		{
			// Take a decoded frame if the decoder has one; EAGAIN means it needs more packets.
			int received = ffmpeg.avcodec_receive_frame(_codec, _frame);
			if (received == 0)
				return Convert();
			if (received == ffmpeg.AVERROR_EOF)
				return null;
			// EAGAIN is the only negative result that isn't an error here: it means feed more
			// input.
			if (received != ffmpeg.AVERROR(ffmpeg.EAGAIN))
				Check(received, "decode");

			// Once the flush packet has been sent, EAGAIN cannot be answered with more input, so
			// reading stops.
			if (_draining)
				return null;

			// Feed the decoder the next packet of this stream.
			while (true)
			{
				// Nothing left to read: flush so the receive loop gets whatever's left, then EOF.
				if (ffmpeg.av_read_frame(_format, _packet) < 0)
				{
					_draining = true;
					// A null packet puts the decoder into drain mode; later receives give buffered
					// frames, then EOF.
					ffmpeg.avcodec_send_packet(_codec, null);
					break;
				}
				try
				{
					// Packets from other streams are skipped; the finally still unreferences them
					// before the next read.
					if ((*_packet).stream_index != _stream)
						continue;
					int sent = ffmpeg.avcodec_send_packet(_codec, _packet);
					if (sent < 0 && sent != ffmpeg.AVERROR(ffmpeg.EAGAIN))
						Check(sent, "send");
					break;
				}
				finally
				{
					// Every packet read must be unreferenced, including skipped and failed ones,
					// or its buffer is never released.
					ffmpeg.av_packet_unref(_packet);
				}
			}
		}
	}

	/// <summary>Moves to the key frame at or before <paramref name="seconds"/>; the frames read
	/// next start there.</summary>
	public unsafe void Seek(double seconds)
	{
		long target = (long)(Math.Max(0, seconds) / _timeBase);
		Check(ffmpeg.av_seek_frame(_format, _stream, target, ffmpeg.AVSEEK_FLAG_BACKWARD), "seek");
		// Frames the decoder still holds belong to the old position.
		ffmpeg.avcodec_flush_buffers(_codec);
		_draining = false;
		_last = 0;
		_lastDuration = 0;
	}

	/// <summary>The decoded frame as BGRA, uploaded into the next texture of the ring.</summary>
	unsafe DecodedFrame Convert()
	{
		AVFrame* frame = _frame;
		_sws = ffmpeg.sws_getCachedContext(_sws, frame->width, frame->height, (AVPixelFormat)frame->format,
			Width, Height, AVPixelFormat.AV_PIX_FMT_BGRA, ffmpeg.SWS_BILINEAR, null, null, null);
		if (_sws == null)
			throw new InvalidDataException("FFmpeg convert: no converter for this pixel format");
		fixed (byte* bgra = _bgra)
		{
			byte_ptrArray4 planes = default;
			int_array4 strides = default;
			planes[0] = bgra;
			strides[0] = Width * 4;
			ffmpeg.sws_scale(_sws, frame->data, frame->linesize, 0, frame->height, planes, strides);
		}

		// A frame without a time follows the one before it.
		long pts = frame->best_effort_timestamp;
		double time = pts != ffmpeg.AV_NOPTS_VALUE ? pts * _timeBase : _last + _lastDuration;
		double duration = frame->duration > 0 ? frame->duration * _timeBase
			: NominalFrameRate > 0 ? 1 / NominalFrameRate : _lastDuration;
		_last = time;
		_lastDuration = duration;
		bool keyFrame = (frame->flags & ffmpeg.AV_FRAME_FLAG_KEY) != 0;

		ID3D11Texture2D texture = _ring[_next];
		_next = (_next + 1) % _ring.Length;
		GraphicsDevice gpu = GraphicsDevice.Shared;
		lock (gpu.ContextLock)
			gpu.Context.UpdateSubresource(_bgra, texture, 0, (uint)(Width * 4));
		ffmpeg.av_frame_unref(frame);
		return new DecodedFrame(texture, 0, time, duration, keyFrame, Nothing.Instance);
	}

	/// <summary>The stream's duration read from its packets, for containers that don't say it;
	/// kept per file so the scan runs once.</summary>
	static unsafe double ScannedDuration(string path, int streamIndex)
	{
		FileInfo file = new(path);
		(string, long, DateTime) key = (file.FullName, file.Length, file.LastWriteTimeUtc);
		lock (Scanned)
			if (Scanned.TryGetValue(key, out double known))
				return known;

		AVFormatContext* format = null;
		Check(ffmpeg.avformat_open_input(&format, path, null, null), "open");
		AVPacket* packet = ffmpeg.av_packet_alloc();
		double end = 0;
		try
		{
			Check(ffmpeg.avformat_find_stream_info(format, null), "stream info");
			double timeBase = ffmpeg.av_q2d(format->streams[streamIndex]->time_base);
			while (ffmpeg.av_read_frame(format, packet) >= 0)
			{
				if (packet->stream_index == streamIndex && packet->pts != ffmpeg.AV_NOPTS_VALUE)
					end = Math.Max(end, (packet->pts + Math.Max(0, packet->duration)) * timeBase);
				ffmpeg.av_packet_unref(packet);
			}
		}
		finally
		{
			ffmpeg.av_packet_free(&packet);
			ffmpeg.avformat_close_input(&format);
		}
		lock (Scanned)
			Scanned[key] = end;
		return end;
	}

	public unsafe void Dispose()
	{
		// Textures go before the native contexts; the contexts are freed through locals because
		// the free calls null the pointer they are handed.
		foreach (ID3D11Texture2D texture in _ring)
			texture?.Dispose();
		if (_sws != null)
		{
			ffmpeg.sws_freeContext(_sws);
			_sws = null;
		}
		if (_frame != null)
		{
			AVFrame* frame = _frame;
			ffmpeg.av_frame_free(&frame);
			_frame = null;
		}
		if (_packet != null)
		{
			AVPacket* packet = _packet;
			ffmpeg.av_packet_free(&packet);
			_packet = null;
		}
		if (_codec != null)
		{
			AVCodecContext* codec = _codec;
			ffmpeg.avcodec_free_context(&codec);
			_codec = null;
		}
		if (_format != null)
		{
			AVFormatContext* format = _format;
			// Closing the input last: the codec context was built from its stream parameters.
			ffmpeg.avformat_close_input(&format);
			_format = null;
		}
	}

	private sealed class Nothing : IDisposable
	{
		public static readonly Nothing Instance = new();
		public void Dispose() { }
	}
}
