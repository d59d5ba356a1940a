using System.IO;
using Clap.Core;
using Sdcb.SimdCodecs.Gif;
using Vortice.Direct3D11;

namespace Clap.Media.Editing;

/// <summary>Collects the rendered frames of a GIF save and writes the animation into a
/// temporary file in the destination folder when it is finished.</summary>
public sealed class GifExportWriter : IDisposable
{
	readonly int _width, _height;
	readonly List<(byte[] Rgba, double Seconds)> _frames = new();

	public GifExportWriter(string folder, int width, int height)
	{
		_width = width;
		_height = height;
		WorkPath = CaptureFiles.TemporaryPath(folder, "gif");
	}

	/// <summary>Where <see cref="Finish"/> writes the animation.</summary>
	public string WorkPath { get; }

	/// <summary>Reads the compositor's frame back and keeps it for
	/// <paramref name="seconds"/>.</summary>
	public void WriteFrame(ID3D11Texture2D frame, double seconds) =>
		Add(GraphicsDevice.Shared.ReadBack(frame), seconds);

	/// <summary>Keeps a picture for <paramref name="seconds"/>; a picture equal to the one
	/// before only lengthens it.</summary>
	internal void Add(BgraImage image, double seconds)
	{
		// The compositor's pixels are premultiplied BGRA; the GIF takes straight RGBA.
		BgraImage straight = WindowShot.Unpremultiplied(image);
		byte[] rgba = new byte[_width * _height * 4];
		int width = Math.Min(_width, straight.Width), height = Math.Min(_height, straight.Height);
		for (int y = 0; y < height; y++)
		{
			Span<byte> row = straight.Row(y);
			Span<byte> target = rgba.AsSpan(y * _width * 4, _width * 4);
			for (int x = 0; x < width; x++)
			{
				target[x * 4] = row[x * 4 + 2];
				target[x * 4 + 1] = row[x * 4 + 1];
				target[x * 4 + 2] = row[x * 4];
				target[x * 4 + 3] = row[x * 4 + 3];
			}
		}
		if (_frames.Count > 0 && _frames[^1].Rgba.AsSpan().SequenceEqual(rgba))
			_frames[^1] = (_frames[^1].Rgba, _frames[^1].Seconds + seconds);
		else
			_frames.Add((rgba, seconds));
	}

	/// <summary>Encodes the frames, looping forever, into <see cref="WorkPath"/> and
	/// answers that path.</summary>
	public string Finish()
	{
		if (_frames.Count == 0)
			throw new IOException("no frames to write");
		var frames = _frames.Select(f => new GifAnimationFrame(f.Rgba, TimeSpan.FromSeconds(f.Seconds))).ToList();
		byte[] gif = GifEncoder.EncodeAnimation(frames, _width, _height, 4,
			new GifEncodeOptions { LoopCount = 0, Dither = true });
		File.WriteAllBytes(WorkPath, gif);
		_frames.Clear();
		return WorkPath;
	}

	public void Dispose() => _frames.Clear();
}
