namespace Clap.Media.Decoding;

/// <summary>A video decoder: the file's facts, and its frames in presentation order from the
/// last <see cref="Seek"/> on (see <see cref="VideoSource.FrameAt"/> for the contract).</summary>
public interface IVideoSource : IDisposable
{
	int Width { get; }
	int Height { get; }
	double Duration { get; }
	double NominalFrameRate { get; }
	string Codec { get; }

	/// <summary>Moves the read position so that the next frames read include the one
	/// showing at <paramref name="seconds"/>.</summary>
	void Seek(double seconds);

	/// <summary>The next frame, or null at the end.</summary>
	DecodedFrame? ReadNext();
}
