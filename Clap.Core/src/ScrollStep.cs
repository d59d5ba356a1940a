namespace Clap.Core;

/// One processed frame's outcome during autoscroll motion: a `Kind` plus a pixel payload that only `Moved` and `NotPainted` carry.
public readonly record struct ScrollStep
{
	public StepKind Kind { get; }

	public int Pixels { get; }

	ScrollStep(StepKind kind, int pixels)
	{
		Kind = kind;
		Pixels = pixels;
	}

	/// The page moved by `pixels`.
	public static ScrollStep Moved(int pixels) => new(StepKind.Moved, pixels);

	/// The frame comparison saw no change while the app was still moving the page by `pixels` — a benign paint-lag freeze mid-flight.
	public static ScrollStep NotPainted(int pixels) => new(StepKind.NotPainted, pixels);

	/// An app reading of 0 is `Still`; a moving app with `pixels == 0` is `NotPainted(app)`, otherwise `Moved(app)`. Without an app reading, nonzero pixels are `Moved(pixels)`, zero is `Still`, and no reading at all is `Unknown`.
	public static ScrollStep Decide(int? app, int? pixels)
	{
		if (app is { } a)
		{
			// An app reading of 0 wins over any pixel difference, so the step is Still even when
			// frames differ.
			if (a == 0) return Still;
			// A null pixels value is not 0, so a moving app without a frame comparison counts as
			// Moved.
			return pixels == 0 ? NotPainted(a) : Moved(a);
		}
		if (pixels is not { } p) return Unknown;
		return p != 0 ? Moved(p) : Still;
	}

	public override string ToString() =>
		Kind is StepKind.Moved or StepKind.NotPainted ? $"{Kind}({Pixels})" : Kind.ToString();

	/// Nothing changed between consecutive processed frames.
	public static readonly ScrollStep Still = new(StepKind.Still, 0);

	/// The motion could not be decided.
	public static readonly ScrollStep Unknown = new(StepKind.Unknown, 0);

	public enum StepKind
	{
		Moved,
		Still,
		NotPainted,
		Unknown,
	}
}
