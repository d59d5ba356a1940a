/*
 * Writes an H.264 MP4-style file from NV12 Direct3D 11 textures, with optional stereo AAC tracks,
 * through a Media Foundation sink writer. The constructor sets up the whole pipeline: it binds the
 * process-wide DXGI device manager, adds one video stream and one stream per audio track,
 * configures the encoder, and begins writing. Callers then feed frames with WriteVideo, pacing
 * themselves with IsReadyForVideo, feed audio with WriteAudio, and call Finish before Dispose.
 * Keyframes are forced periodically through ICodecAPI when the encoder exposes it, so GOP
 * boundaries stay short for editing.
 */
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.MediaFoundation;
using SharpGen.Runtime;
using Clap.Platform;

namespace Clap.Media.Recording;

/// <summary>
/// GPU H.264 writer. Hardware encoder when available, else a software one.
/// </summary>
public sealed class H264Writer : IDisposable
{
	/// <summary>
	/// Media Foundation attribute keys and type identifiers, declared locally so they can be passed
	/// straight to IMFAttributes.Set.
	/// </summary>
	static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
	static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
	static readonly Guid MF_MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
	static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
	static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
	static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-98b82f5e2163");
	static readonly Guid MF_MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
	static readonly Guid MF_MT_MPEG2_PROFILE = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
	static readonly Guid MF_MT_MAX_KEYFRAME_SPACING = new("c16eb52b-73a1-476f-8d62-839d6a020652");

	// sRGB tags so YouTube/VLC don't assume BT.709 limited-range.
	static readonly Guid MF_MT_VIDEO_PRIMARIES = new("dbfbe4d7-0740-4ee0-8192-850ab0e21935");
	static readonly Guid MF_MT_TRANSFER_FUNCTION = new("5fb0fce9-be5c-4935-a811-ec838f8eed93");
	static readonly Guid MF_MT_YUV_MATRIX = new("3e23d450-2c75-4d25-a00e-b91670d12327");
	static readonly Guid MF_MT_VIDEO_NOMINAL_RANGE = new("c21b8ee5-b956-4071-8daf-325edf5cab11");

	static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
	static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
	static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
	static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
	static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322de230-9eeb-43bd-ab7a-ff412251541d");

	static readonly Guid MF_SINK_WRITER_D3D_MANAGER = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
	static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");
	static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
	static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
	static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00AA00389B71");
	static readonly Guid H264 = new("34363248-0000-0010-8000-00AA00389B71");
	static readonly Guid NV12 = new("3231564E-0000-0010-8000-00AA00389B71");
	static readonly Guid AAC = new("00001610-0000-0010-8000-00AA00389B71");
	static readonly Guid Float = new("00000003-0000-0010-8000-00AA00389B71");
	static readonly Guid IID_Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

	/// <summary>Sink-writer D3D device manager for hardware encoding. One per process.</summary>
	static IMFDXGIDeviceManager? _manager;
	static readonly System.Threading.Lock ManagerLock = new();

	/// <summary>
	/// Creates the shared manager lazily under the lock, so concurrent first callers get the same
	/// instance. Every writer reuses it and therefore GraphicsDevice.Shared's device.
	/// </summary>
	static IMFDXGIDeviceManager Manager()
	{
		using var guard = ManagerLock.EnterScope();
		if (_manager is not null)
			return _manager;
		MediaFactory.MFStartup(false).CheckError();
		_manager = MediaFactory.MFCreateDXGIDeviceManager();
		_manager.ResetDevice(GraphicsDevice.Shared.Device).CheckError();
		return _manager;
	}

	/// <summary>
	/// COM import whose methods must stay in the interface's vtable order. PreserveSig makes each
	/// call return the raw HRESULT instead of throwing, and only SetValue is called here.
	/// </summary>
	[ComImport]
	[Guid("901db4c7-31ce-41a2-85dc-8fa0bf41b8da")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface ICodecAPI
	{
		[PreserveSig] int IsSupported(in Guid api);
		[PreserveSig] int IsModifiable(in Guid api);
		[PreserveSig] int GetParameterRange(in Guid api, nint min, nint max, nint step);
		[PreserveSig] int GetParameterValues(in Guid api, nint values, out uint count);
		[PreserveSig] int GetDefaultValue(in Guid api, nint value);
		[PreserveSig] int GetValue(in Guid api, nint value);
		[PreserveSig] int SetValue(in Guid api, nint value);
	}

	static readonly Guid IID_ICodecAPI = new("901db4c7-31ce-41a2-85dc-8fa0bf41b8da");
	static readonly Guid CODECAPI_AVEncMPVGOPSize = new("95f31b26-95a4-41aa-9303-246a7fc6eef1");
	static readonly Guid CODECAPI_AVEncCommonRateControlMode = new("1c0608e9-370c-4710-8a58-cb6181c42423");
	static readonly Guid CODECAPI_AVEncCommonMeanBitRate = new("f7222374-2144-4815-b550-a37f8e12ee52");
	static readonly Guid CODECAPI_AVEncVideoForceKeyFrame = new("398c1b98-8353-475a-9ef2-8f265d260345");

	public string Path { get; }
	public int Width { get; }
	public int Height { get; }
	public int FrameRate { get; }
	/// <summary>Distance between editable keyframes. Editing GOP length: a short GOP makes every
	/// delete/retime re-encode a small batch per boundary.</summary>
	public const double EditingKeyFrameSeconds = 0.5;
	public int FramesWritten { get; private set; }
	public string EncoderName { get; private set; } = "?";

	public H264Writer(string path, int width, int height, int bitrate,
		int frameRate = 60, int audioTracks = 0, int maxInFlight = 5,
		double keyFrameSeconds = EditingKeyFrameSeconds)
	{
		Path = path;
		Width = width;
		Height = height;
		FrameRate = frameRate;
		// Sample duration in 100 ns ticks, using integer division: 60 fps gives 166666. A
		// frameRate of 0 throws DivideByZeroException.
		_frameDuration = 10_000_000L / frameRate;
		_maxInFlight = maxInFlight;
		// GOP length in frames, never below 1: 60 fps × 0.5 s = 30. At 1 fps, Math.Round(0.5) is
		// 0, so the minimum gives 1.
		int gop = Math.Max(1, (int)Math.Round(frameRate * keyFrameSeconds));
		_gop = gop;
		// At 60 fps the 30-frame GOP gives a forced keyframe every 26 frames, which is within the
		// 30-frame maximum spacing.
		_keyInterval = Math.Max(1, gop - 4);   // force a keyframe a little before each boundary
		// Any existing file at the path is removed before the sink writer creates it.
		if (File.Exists(path))
			File.Delete(path);

		// The 4 is only an initial capacity. Three attributes are set: the device manager,
		// hardware transforms and no throttling.
		using (var attrs = MediaFactory.MFCreateAttributes(4))
		{
			attrs.Set(MF_SINK_WRITER_D3D_MANAGER, Manager());
			attrs.Set(MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1U);
			attrs.Set(MF_SINK_WRITER_DISABLE_THROTTLING, 1U);

			_writer = MediaFactory.MFCreateSinkWriterFromURL(path, null!, attrs);
			{
				using var output = MediaFactory.MFCreateMediaType();
				output.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
				output.Set(MF_MT_SUBTYPE, H264);
				output.Set(MF_MT_AVG_BITRATE, (uint)bitrate);
				output.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize((uint)width, (uint)height));
				output.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(frameRate, 1));
				output.Set(MF_MT_PIXEL_ASPECT_RATIO, MediaFactory.PackRatio(1, 1));
				output.Set(MF_MT_INTERLACE_MODE, 2U);        // progressive
				output.Set(MF_MT_MPEG2_PROFILE, 100U);
				output.Set(MF_MT_MAX_KEYFRAME_SPACING, (uint)_gop);
				output.Set(MF_MT_VIDEO_PRIMARIES, 2U);       // BT.709
				output.Set(MF_MT_TRANSFER_FUNCTION, 7U);     // sRGB
				output.Set(MF_MT_YUV_MATRIX, 1U);            // BT.709
				// Input and output carry the same colour tags, so the NV12 frames are read as
				// studio-range BT.709 primaries and matrix with an sRGB curve.
				output.Set(MF_MT_VIDEO_NOMINAL_RANGE, 2U);   // 16..235
				// The H.264 output stream is added first, because its index is needed to attach
				// the NV12 input type.
				_video = _writer.AddStream(output);
			}
			{
				using var input = MediaFactory.MFCreateMediaType();
				input.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
				input.Set(MF_MT_SUBTYPE, NV12);
				input.Set(MF_MT_FRAME_SIZE, MediaFactory.PackSize((uint)width, (uint)height));
				input.Set(MF_MT_FRAME_RATE, MediaFactory.PackRatio(frameRate, 1));
				input.Set(MF_MT_PIXEL_ASPECT_RATIO, MediaFactory.PackRatio(1, 1));
				input.Set(MF_MT_INTERLACE_MODE, 2U);         // progressive
				input.Set(MF_MT_VIDEO_PRIMARIES, 2U);        // BT.709
				input.Set(MF_MT_TRANSFER_FUNCTION, 7U);      // sRGB
				input.Set(MF_MT_YUV_MATRIX, 1U);             // BT.709
				input.Set(MF_MT_VIDEO_NOMINAL_RANGE, 2U);    // 16..235
				// Setting the input type makes the sink writer place a converter/encoder between
				// NV12 and H.264 for this stream.
				_writer.SetInputMediaType(_video, input, null!);
			}

			// Each entry holds the sink writer stream index for one audio track, and WriteAudio
			// indexes this array by track.
			_audio = new int[audioTracks];
			for (int track = 0; track < audioTracks; track++)
			{
				using (var output = MediaFactory.MFCreateMediaType())
				{
					output.Set(MF_MT_MAJOR_TYPE, MFMediaType_Audio);
					output.Set(MF_MT_SUBTYPE, AAC);
					output.Set(MF_MT_AUDIO_SAMPLES_PER_SECOND, 48_000U);
					output.Set(MF_MT_AUDIO_NUM_CHANNELS, 2U);
					output.Set(MF_MT_AUDIO_BITS_PER_SAMPLE, 16U);
					output.Set(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 20_000U);   // 160 kbit/s
					_audio[track] = _writer.AddStream(output);
				}
				using var input = MediaFactory.MFCreateMediaType();
				input.Set(MF_MT_MAJOR_TYPE, MFMediaType_Audio);
				input.Set(MF_MT_SUBTYPE, Float);
				input.Set(MF_MT_AUDIO_SAMPLES_PER_SECOND, 48_000U);
				input.Set(MF_MT_AUDIO_NUM_CHANNELS, 2U);
				// 32-bit float stereo: 2 × 4 = 8 bytes per frame, and 48,000 × 8 = 384,000 bytes
				// per second.
				input.Set(MF_MT_AUDIO_BITS_PER_SAMPLE, 32U);
				input.Set(MF_MT_AUDIO_BLOCK_ALIGNMENT, 8U);
				input.Set(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 384_000U);
				_writer.SetInputMediaType(_audio[track], input, null!);
			}

			// Runs after every input type is set, so the video stream's transforms exist to be
			// queried, and before BeginWriting.
			ConfigureEncoder(bitrate, frameRate);
			_writer.BeginWriting();
		}
	}

	/// <summary>
	/// Every failure here is logged and swallowed. The writer still works with encoder defaults and
	/// a null _codec, which turns off forced keyframes in WriteVideo.
	/// </summary>
	void ConfigureEncoder(int bitrate, int frameRate)
	{
		try
		{
			using (var ex = ((ComObject)_writer).QueryInterfaceOrNull<IMFSinkWriterEx>())
			{
				if (ex is not null)
				{
					// MF picks the encoder itself; report the friendly name of the stream's transforms.
					for (int i = 0; i < 4; i++)
					{
						try
						{
							ex.GetTransformForStream(_video, i, out _, out var mft);
							using (mft)
							{
								try
								{
									EncoderName = mft.Attributes.GetString(
										new Guid("314ffbae-5b41-4c95-9c19-4e7d586face3"));
								}
								catch (Exception) { }
							}
						}
						catch (SharpGenException) { break; }
					}
				}

				// Returns a raw interface pointer, or 0 when the stream exposes no ICodecAPI. In
				// that case _codec stays null.
				nint raw = _writer.GetServiceForStream(_video, Guid.Empty, IID_ICodecAPI);
				if (raw == 0)
				{
					Log.Info("encode", $"{EncoderName}: no ICodecAPI");
					return;
				}
				// The wrapper holds its own reference, so the pointer's reference from
				// GetServiceForStream is released right away. Dispose later releases the wrapper.
				var codec = (ICodecAPI)Marshal.GetObjectForIUnknown(raw);
				Marshal.Release(raw);

				// Applies the GOP size, rate-control mode and mean bitrate. Their HRESULTs are not
				// checked.
				SetUInt(codec, CODECAPI_AVEncMPVGOPSize, (uint)_gop);
				SetUInt(codec, CODECAPI_AVEncCommonRateControlMode, 2);   // 2 = unconstrained VBR
				SetUInt(codec, CODECAPI_AVEncCommonMeanBitRate, (uint)bitrate);
				_codec = codec;
			}
		}
		catch (Exception ex) when (ex is COMException or SharpGenException or InvalidCastException)
		{
			Log.Info("encode", $"encoder settings left at defaults: {ex.Message}");
		}
	}

	// uint32 PROPVARIANT.
	unsafe static int SetUInt(ICodecAPI codec, Guid api, uint value)
	{
		// Builds a 24-byte PROPVARIANT on the stack, zeroed, with the type tag at offset 0 and the
		// value at offset 8. The returned HRESULT is negative on failure.
		var v = stackalloc byte[24];
		new Span<byte>(v, 24).Clear();
		*(ushort*)v = 19;   // VT_UI4
		*(uint*)(v + 8) = value;
		return codec.SetValue(in api, (nint)v);
	}

	/// <summary>Whether the encoder has room for another frame: with throttling off the sink
	/// writer never blocks, so callers wait while more than the allowed number of frames it
	/// received are not encoded yet.</summary>
	public bool IsReadyForVideo
	{
		get
		{
			SinkWriterStatistics statistics = _writer.GetStatistics(_video);
			// Frames still waiting in the encoder: with _maxInFlight 5, the writer is ready while
			// 0–4 frames are pending.
			return (long)(statistics.NumSamplesReceived - statistics.NumSamplesEncoded) < _maxInFlight;
		}
	}

	/// <summary>Submit one NV12 frame on the host-clock timeline.</summary>
	public void WriteVideo(ID3D11Texture2D nv12, long time100ns)
	{
		using var buffer = MediaFactory.MFCreateDXGISurfaceBuffer(IID_Texture2D, nv12, 0, false);
		using (var twoD = buffer.QueryInterface<IMF2DBuffer>())
			buffer.CurrentLength = twoD.ContiguousLength;

		using var sample = MediaFactory.MFCreateSample();
		sample.AddBuffer(buffer);
		sample.SampleTime = time100ns;
		sample.SampleDuration = _frameDuration;
		// The first frame is skipped. After that, _sinceKey counts frames and a keyframe is
		// requested when it reaches _keyInterval: with interval 26, on frames 26, 52, and so on.
		// The counter resets only if SetValue succeeds, so a failed request is retried on the next
		// frame.
		if (_codec is not null && FramesWritten > 0 && ++_sinceKey >= _keyInterval)
			if (SetUInt(_codec, CODECAPI_AVEncVideoForceKeyFrame, 1) >= 0)
				_sinceKey = 0;
		_writer.WriteSample(_video, sample);
		FramesWritten++;
	}

	/// <summary>Submit interleaved stereo float samples (−1..1) at 48 kHz starting at time100ns.</summary>
	public unsafe void WriteAudio(int track, ReadOnlySpan<float> interleaved, long time100ns)
	{
		// The buffer is sized in bytes, 4 per float, and filled by a single byte copy while it is
		// locked.
		int bytes = interleaved.Length * sizeof(float);
		using var buffer = MediaFactory.MFCreateMemoryBuffer(bytes);
		buffer.Lock(out nint pointer, out int _, out int _);
		MemoryMarshal.AsBytes(interleaved).CopyTo(new Span<byte>((void*)pointer, bytes));
		buffer.Unlock();
		buffer.CurrentLength = bytes;

		using var sample = MediaFactory.MFCreateSample();
		sample.AddBuffer(buffer);
		sample.SampleTime = time100ns;
		// The duration comes from stereo frames, not floats. 960 floats are 480 frames, and 480 ×
		// 10,000,000 / 48,000 = 100,000 ticks (10 ms). Multiplying before dividing keeps the
		// precision.
		sample.SampleDuration = interleaved.Length / 2 * 10_000_000L / 48_000L;
		// The track must be below the audioTracks count given to the constructor, or the array
		// index throws.
		_writer.WriteSample(_audio[track], sample);
	}

	public void Finish()
	{
		// The flag makes repeated calls harmless, so Finalize runs at most once.
		if (_finished)
			return;
		_finished = true;
		_writer.Finalize();
	}

	/// <summary>
	/// Stream indices assigned by AddStream, plus the timing and keyframe settings fixed at
	/// construction.
	/// </summary>
	readonly IMFSinkWriter _writer;
	readonly int _video;
	readonly int[] _audio;
	readonly long _frameDuration;
	readonly int _maxInFlight;
	readonly int _keyInterval;
	readonly int _gop;
	/// <summary>
	/// Null when ICodecAPI was unavailable or configuration failed. _sinceKey counts frames since
	/// the last successful forced keyframe.
	/// </summary>
	ICodecAPI? _codec;
	int _sinceKey;
	bool _finished;

	/// <summary>
	/// Dispose does not call Finish, so callers finalize the file first and only then dispose.
	/// </summary>
	public void Dispose()
	{
		if (_codec is not null)
		{
			Marshal.ReleaseComObject(_codec);
			_codec = null;
		}
		((DisposeBase)_writer).Dispose();
	}
}
