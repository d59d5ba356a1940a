using System;
using System.Collections.Generic;
using Clap.Media.Editing;
using Clap.Media.Recording;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.MediaFoundation;

namespace Clap.Media.Decoding;

/// <summary>The Media Foundation video decoder: decodes on the GPU and converts each
/// frame to BGRA.</summary>
public sealed partial class VideoReader : IVideoSource
{
	public string Path { get; }

	public int Width { get; }

	public int Height { get; }

	public double Duration { get; }

	public double NominalFrameRate { get; }

	public string Codec { get; }

	/// <summary>
	/// The source reader's constant meaning the first video stream.
	/// </summary>
	const int FirstVideoStream = unchecked((int)0xFFFFFFFC);

	const int MediaSource = -1;

	static readonly Guid MF_SOURCE_READER_D3D_MANAGER = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");

	static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("a634a91c-822b-41b9-a494-4de4643612b0");

	static readonly Guid MF_MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");

	static readonly Guid MF_MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");

	static readonly Guid MF_MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");

	static readonly Guid MF_MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");

	// The two attributes a decoder's type carries about how its picture is encoded.
	static readonly Guid MF_MT_YUV_MATRIX = new("3e23d450-2c75-4d25-a00e-b91670d12327");
	static readonly Guid MF_MT_VIDEO_NOMINAL_RANGE = new("c21b8ee5-b956-4071-8daf-325edf5cab11");

	static readonly Guid MF_PD_DURATION = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");

	static readonly Guid MFSampleExtension_CleanPoint = new("9cdf01d8-a0f0-43ba-b077-eaa06cbd728a");

	static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");

	static readonly Guid NV12 = new("3231564E-0000-0010-8000-00AA00389B71");

	static readonly Guid IID_Texture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

	readonly IMFSourceReader _reader;

	ColorSpaceType _colorSpace;

	VideoScaler? _converter;

	readonly List<VideoScaler> _retired = new();

	public VideoReader(string path)
	{
		Path = path;
		MediaFactory.MFStartup(false).CheckError();

		using IMFAttributes attributes = MediaFactory.MFCreateAttributes(3);
		attributes.Set(MF_SOURCE_READER_D3D_MANAGER, DeviceManager.Shared);
		attributes.Set(MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1u);
		_reader = MediaFactory.MFCreateSourceReaderFromURL(path, attributes);
		// Every stream is deselected first, so only video is decoded and no audio samples queue up
		// unread.
		_reader.SetStreamSelection(-2, false); // MF_SOURCE_READER_ALL_STREAMS
		_reader.SetStreamSelection(FirstVideoStream, true);

		using (IMFMediaType native = _reader.GetNativeMediaType(FirstVideoStream, 0))
		{
			Guid subtype = native.GetGUID(MF_MT_SUBTYPE);
			byte[] raw = subtype.ToByteArray();
			// A video subtype's first four bytes hold its four-character code, in order.
			char[] tag = { (char)raw[0], (char)raw[1], (char)raw[2], (char)raw[3] };
			Codec = new string(tag);
			ulong frameSize = native.GetUInt64(MF_MT_FRAME_SIZE);
			// Frame size packs width in the high 32 bits and height in the low 32.
			Width = (int)(frameSize >> 32);
			Height = (int)(frameSize & 0xFFFFFFFF);
			// MF_MT_FRAME_RATE isn't guaranteed on every stream;
			// never present means "no nominal rate", not an error.
			try
			{
				ulong rate = native.GetUInt64(MF_MT_FRAME_RATE);
				double numerator = rate >> 32, denominator = rate & 0xFFFFFFFF;
				NominalFrameRate = denominator > 0 ? numerator / denominator : 0;
			}
			catch (SharpGenException)
			{
				NominalFrameRate = 0;
			}
		}

		using (IMFMediaType ask = MediaFactory.MFCreateMediaType())
		{
			ask.Set(MF_MT_MAJOR_TYPE, MFMediaType_Video);
			ask.Set(MF_MT_SUBTYPE, NV12);
			// Asking only for NV12 leaves the decoder to pick the size and rate; the converter
			// expects NV12 input.
			_reader.SetCurrentMediaType(FirstVideoStream, ask);
		}

		_colorSpace = CurrentColorSpace();
		try
		{
			Variant raw = _reader.GetPresentationAttribute(MediaSource, MF_PD_DURATION);
			// The duration attribute is in 100 ns units; 1e7 gives seconds. Any failure to read it
			// leaves 0 instead of failing the open.
			Duration = Convert.ToInt64(raw.Value) / 1e7;
		}
		catch (Exception exception) when (exception is SharpGenException or InvalidCastException or FormatException)
		{
			Duration = 0;
		}
	}

	/// <summary>The YCbCr color space a decoder's media type declares: BT.601 or BT.709 by
	/// its matrix, with an unknown matrix decided by the picture height, and full or studio
	/// range by its nominal range.</summary>
	internal static ColorSpaceType ColorSpaceOf(uint? matrix, uint? range, int height)
	{
		bool bt601 = matrix switch
		{
			2 => true, // MFVideoTransferMatrix_BT601
			0 or null => height < 720, // unknown: standard definition is BT.601
			_ => false, // BT.709 and everything else
		};
		// Only an explicit full range counts; missing or unknown means studio range.
		bool full = range == 1; // MFNominalRange_0_255
		return bt601
			? (full ? ColorSpaceType.YcbcrFullG22LeftP601 : ColorSpaceType.YcbcrStudioG22LeftP601)
			: (full ? ColorSpaceType.YcbcrFullG22LeftP709 : ColorSpaceType.YcbcrStudioG22LeftP709);
	}

	ColorSpaceType CurrentColorSpace()
	{
		using IMFMediaType type = _reader.GetCurrentMediaType(FirstVideoStream);
		return ColorSpaceOf(TryUInt32(type, MF_MT_YUV_MATRIX),
			TryUInt32(type, MF_MT_VIDEO_NOMINAL_RANGE), Height);
	}

	void TypeChanged()
	{
		ColorSpaceType colors = CurrentColorSpace();
		// An unchanged color space keeps the current converter.
		if (colors == _colorSpace) return;
		_colorSpace = colors;
		// A frame already converted at the old colors may still be in use, so the old
		// converter is retired until Dispose, not disposed now.
		if (_converter != null) _retired.Add(_converter);
		_converter = null;
	}

	static uint? TryUInt32(IMFMediaType type, Guid key)
	{
		try { return type.GetUInt32(key); }
		catch (SharpGenException) { return null; }
	}

	/// <summary>Whether Media Foundation yields frames from this file - a codec it has
	/// and a container its parser accepts - and if not, why.</summary>
	public static bool CanDecode(string path, out string reason)
	{
		try
		{
			using VideoReader reader = new(path);
			using DecodedFrame? frame = reader.ReadNext();
			reason = frame is null ? "no frames" : "";
			return frame is not null;
		}
		catch (Exception exception) when (exception is SharpGenException or System.Runtime.InteropServices.COMException)
		{
			reason = exception.Message;
			return false;
		}
	}

	/// <summary>The next frame, converted to BGRA. Its texture belongs to this reader's
	/// converter, so copy from it before reading the next frame.</summary>
	public DecodedFrame? ReadNext()
	{
		while (true)
		{
			IMFSample? sample = _reader.ReadSample(FirstVideoStream, SourceReaderControlFlag.None,
				out _, out SourceReaderFlag flags, out long timestamp);
			// A format change mid-stream: the colors can change with it
			if ((flags & SourceReaderFlag.CurrentMediaTypeChanged) != 0) TypeChanged();
			if ((flags & SourceReaderFlag.EndOfStream) != 0)
			{
				sample?.Dispose();
				return null;
			}
			// A null sample without end of stream, such as a gap, is skipped rather than ending
			// the read.
			if (sample is null) continue;

			// A sample without the clean-point attribute counts as not a key frame.
			bool keyFrame = false;
			try
			{
				keyFrame = sample.GetUInt32(MFSampleExtension_CleanPoint) != 0;
			}
			catch (SharpGenException)
			{
				// attribute absent on this sample, leaving keyFrame false
			}
			double duration = sample.SampleDuration / 1e7;

			using IMFMediaBuffer buffer = sample.GetBufferByIndex(0);
			using IMFDXGIBuffer dxgi = buffer.QueryInterface<IMFDXGIBuffer>();
			IntPtr resource = dxgi.GetResource(IID_Texture2D);
			// Decoders often output one texture array, and each frame lives at its own index in
			// it.
			int subresource = (int)dxgi.SubresourceIndex;
			using ID3D11Texture2D texture = new(resource);
			Texture2DDescription description = texture.Description;
			// The converter is built lazily so it uses the color space current at the first frame,
			// or after a type change.
			if (_converter is null)
				_converter = new VideoScaler(Width, Height, 4, Format.B8G8R8A8_UNorm,
					inputIsVideo: true, videoColorSpace: _colorSpace);
			// The decoder's texture can be larger than the picture (coded sizes are padded),
			// so only the visible part is converted.
			ID3D11Texture2D converted = _converter.Process(texture, new RectI(0, 0,
				Math.Min(Width, (int)description.Width), Math.Min(Height, (int)description.Height)),
				subresource);
			// The GPU must be done reading the decoder's surface before it goes back.
			GpuFence.Wait();
			// Disposing the sample hands the decoder's own surface back to the decoder;
			// the DecodedFrame's owner is a no-op: the converted texture is the converter's.
			sample.Dispose();
			return new DecodedFrame(converted, 0, timestamp / 1e7, duration, keyFrame, NoOwner.Instance);
		}
	}

	private sealed class NoOwner : IDisposable
	{
		public static readonly NoOwner Instance = new();
		public void Dispose() { }
	}

	/// <summary>Moves the reader to the key frame at or before <paramref name="seconds"/>;
	/// the frames read next start there.</summary>
	public void Seek(double seconds)
	{
		// The source reader's position is in 100 ns units.
		_reader.SetCurrentPosition((long)(Math.Max(0, seconds) * 1e7));
	}

	/// <summary>The source's picture at <paramref name="seconds"/>: the latest frame
	/// starting at or before it, or the first frame after it when there is none.</summary>
	public DecodedFrame? FrameAt(double seconds)
	{
		Seek(seconds);
		// Read straight through from where Seek landed; the first frame past the
		// position means the one before it is the answer.
		const double tolerance = 1e-6;
		DecodedFrame? latest = null;
		while (true)
		{
			DecodedFrame? frame = ReadNext();
			if (frame is null)
				break;
			// The tolerance keeps a frame whose time rounds a hair past the probe from being
			// treated as later.
			if (frame.Time > seconds + tolerance)
			{
				// first one past the probe: the previous when there is one.
				if (latest is null)
					return frame; // no frame before it.
				frame.Dispose();
				return latest;
			}
			// Each earlier frame is disposed as a later one replaces it; only the answer stays
			// alive.
			latest?.Dispose();
			latest = frame;
		}
		return latest;
	}

	public void Dispose()
	{
		_converter?.Dispose();
		foreach (VideoScaler retired in _retired)
			retired.Dispose();
		_reader.Dispose();
	}
}
