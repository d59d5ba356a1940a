using System.Diagnostics;
using System.Numerics;
using Clap.Core;
using Clap.Media.Camera;
using Clap.Media.Editing;
using Clap.Platform;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Format = Vortice.DXGI.Format;

namespace Clap.Media.Recording;

/// Burns the pointer into a recording's frames on the GPU. A copy of what was under the
/// pointer is kept, so it can be put back before the pointer is drawn somewhere else. Once
/// this PC can't keep up, the pointer is given up on, and from then on the screen's own
/// frames are handed on as they are.
public sealed class PointerBurner(int width, int height, double pixelsPerPoint, int frameRate = 60) : IDisposable
{
	/// How far behind the present moment a frame for a still pointer is made.
	public const double StillLag = 0.05;

	/// How many times a second the pointer is looked at between frames.
	public const int PollRate = 120;

	/// How far a frame is moved on, in ticks, when it would land at or before the
	/// previous one.
	private const long Nudge = 10_000;

	/// The bytes in one row of the label.
	private const int RowBytes = 1024;

	private readonly int _frameRate = frameRate;
	private readonly double _pixelsPerPoint = pixelsPerPoint;

	private readonly BurnPace _pace = new(frameRate);
	private readonly LivePointer _pointer = new();
	private readonly Dictionary<int, (PointerImage Shape, BgraImage Image)> _cursors = new();
	private readonly byte[] _label = new byte[RowBytes * 16];

	/// The recording's frame: a copy of the screen's, drawn into and handed on.
	private ID3D11Texture2D? _frame;

	/// The label in its top rows, and below them a copy of what was under the pointer.
	private ID3D11Texture2D? _patch;
	private ID3D11RenderTargetView? _patchTarget;

	/// The label copied into the top of <see cref="_patch"/>; uploaded again only when its
	/// area changes.
	private ID3D11Texture2D? _labelPicture;
	private VideoCompositor? _compositor;
	private VideoScaler? _scaler;
	private bool _labelled;
	private CGRect? _labelArea;

	private bool _hasFrame;

	private CGRect? _lastArea;
	private (CGPoint Point, int Cursor)? _lastDrawn;
	private bool _saidNothing;
	private bool _disposed;

	public int Width { get; } = width;
	public int Height { get; } = height;

	/// Receives each finished frame: the image, where it was taken from, where it goes in
	/// the recording, and the patch when there is one to give. Returns whether the encoder
	/// took it.
	public Func<ID3D11Texture2D, RectI, long, ID3D11Texture2D?, bool>? OnFrame { get; set; }

	/// When the pointer stopped being drawn into the recording's frames.
	public double? PointerUntil { get; private set; }

	/// How many frames the pointer was drawn into.
	public int PointerFrames { get; private set; }

	/// How many frames were made between the screen's own, and how long the slowest timed
	/// frame took.
	public int FramesMade { get; private set; }
	public double SlowestFrame { get; private set; }

	/// How long the timed frames took on average, and how many of them took longer than
	/// a frame. Counted only while the pointer is being drawn.
	public double AverageFrame => _totalTime / Math.Max(_timedFrames, 1);
	public int LateFrames { get; private set; }

	/// Added to the cost of every timed frame.
	public double ExtraFrameTime { get; set; }

	/// Whether the frames still carry the pointer; false once it has had to be given up.
	public bool IsDrawing
	{
		get
		{
			// The lock is taken because the pointer is given up on from frame, tick and stop
			// calls, which may come from other threads.
			using (_gate.EnterScope())
				return _drawing;
		}
	}

	private readonly Lock _gate = new();
	private double _totalTime;
	private int _timedFrames;

	/// The latest moment so far, in ticks.
	private long _lastTime = long.MinValue;

	/// The latest moment a frame was given at, in ticks; a frame at or before it is given
	/// one <see cref="Nudge"/> later instead.
	private long _lastOut = long.MinValue;
	private bool _drawing = true;

	/// Draws a stand-in pointer a few times so the first real frame doesn't pay for it, and
	/// gives up on the pointer when even the quickest of those runs takes longer than a frame.
	public void WarmUp()
	{
		lock (_gate)
		{
			// Once the pointer is given up on there is nothing to warm up, and after disposal the
			// textures are gone.
			if (!_drawing || _disposed)
				return;
			var standIn = EditorSprites.Arrow;
			var scale = _pixelsPerPoint / PointerImage.Arrow.Scale;
			var area = new CGRect(0, 0, Math.Min(256, Width), Math.Min(256, Height));
			var sprite = new Sprite(
				standIn,
				Matrix3x2.CreateScale((float)scale),
				1,
				false);
			var worst = double.PositiveInfinity;
			// Four runs, and the quickest is the one that counts, so a single slow first run,
			// which pays for setting things up, can't give up on the pointer alone.
			for (var i = 0; i < 4; i++)
			{
				var started = Stopwatch.GetTimestamp();
				if (!KeepBeneath(area) || !Draw(sprite, area))
				{
					GiveUp(double.NegativeInfinity, "it couldn't be drawn");
					return;
				}

				// Waiting for the GPU makes the time measured include the drawing itself, not just
				// queueing it.
				GpuFence.Wait();
				// Math.Min keeps the quickest run; "worst" starts at infinity so the first run
				// always replaces it.
				worst = Math.Min(
					worst,
					Stopwatch.GetElapsedTime(started).TotalSeconds + ExtraFrameTime);
			}

			if (worst > _pace.FrameTime)
				GiveUp(
					double.NegativeInfinity,
					$"this PC takes {(int)(worst * 1000)} ms a frame");
		}
	}

	public void StopDrawingPointer()
	{
		lock (_gate)
		{
			// With no frame handed on yet there is no moment to stop at, so the pointer is given
			// up on from the very start.
			if (_lastOut == long.MinValue)
			{
				GiveUp(double.NegativeInfinity, "what's beneath it can't be kept");
				return;
			}

			GiveUpAfterFrame("what's beneath it can't be kept");
		}
	}

	/// Where the pointer is at a moment.
	public void PointerMoved(CGPoint point, double t)
	{
		lock (_gate)
			_pointer.Moved(point, t);
	}

	public void PointerShaped(int cursor, double t)
	{
		lock (_gate)
			_pointer.Shaped(cursor, t);
	}

	/// A cursor's picture, with the shape it belongs to.
	public void AddCursor(int id, PointerImage shape, BgraImage image)
	{
		lock (_gate)
			_cursors[id] = (shape, image);
	}

	/// Makes a frame of its own for a pointer that moved since it was last drawn, when no
	/// frame has been made for most of a frame.
	public void Tick(double now)
	{
		lock (_gate)
		{
			if (_disposed || !_drawing || !_hasFrame)
				return;

			// A still frame is made a little in the past so pointer moves that arrive late are
			// already known for that moment.
			var t = now - StillLag;
			// At 60 fps this waits until 0.9 / 60 = 15 ms have passed since the latest frame, so
			// screen frames that arrive on time aren't doubled by made ones.
			if (t - _lastTime / (double)TimeSpan.TicksPerSecond < 0.9 / _frameRate
			    || t <= _lastOut / (double)TimeSpan.TicksPerSecond
			    || !PointerMovedAt(t))
				return;
			var started = Stopwatch.GetTimestamp();
			MakeStillFrame(HostClock.ToTicks(t));
			Timed(started, t);
		}
	}

	/// Copies a frame from the screen, draws the pointer into it and hands it on. Once the
	/// pointer has been given up on, the screen's frame is handed on as it is.
	public void ScreenFrame(ID3D11Texture2D texture, RectI crop, long time)
	{
		lock (_gate)
		{
			if (_disposed)
				return;
			if (!_drawing)
			{
				PassOn(texture, crop, time);
				return;
			}

			var started = Stopwatch.GetTimestamp();
			if (!Copy(texture, crop))
			{
				// no room for a full frame to draw into doesn't mean no room to give it as it
				// was: the screen's own frames keep going out without the pointer in them
				GiveUp(time / (double)TimeSpan.TicksPerSecond, "no room for a copy of the frame");
				PassOn(texture, crop, time);
				return;
			}

			// Until a screen frame has been copied, _frame holds nothing to put the pointer back
			// onto or hand on again, so ticks and Finish wait for this.
			_hasFrame = true;
			var patch = DrawPointer(time) ?? NothingPatch();
			// _lastTime stays the latest moment even when frames arrive out of order.
			_lastTime = Math.Max(_lastTime, time);
			// Frame times handed on must keep rising: a frame at or before the last one is put
			// 10,000 ticks (1 ms) after it.
			var mine = time <= _lastOut ? _lastOut + Nudge : time;
			_lastOut = mine;
			Hand(_frame!, new RectI(0, 0, Width, Height), mine, patch);
			Timed(started, time / (double)TimeSpan.TicksPerSecond);
		}
	}

	/// Gives the final moment a frame if the pointer moved since it was last drawn.
	public void Finish(long time)
	{
		lock (_gate)
		{
			if (_disposed || !_drawing || !_hasFrame
			    || time <= _lastOut
			    || !PointerMovedAt(time / (double)TimeSpan.TicksPerSecond))
				return;
			MakeStillFrame(time);
		}
	}

	/// Hands a frame on as it is, at the next free moment.
	private void PassOn(ID3D11Texture2D texture, RectI crop, long time)
	{
		_lastTime = Math.Max(_lastTime, time);
		// The same rule as for drawn frames, so given-up and drawn frames share one rising
		// timeline.
		var outTime = time <= _lastOut ? _lastOut + Nudge : time;
		_lastOut = outTime;
		Hand(texture, crop, outTime, NothingPatch());
	}

	private void MakeStillFrame(long time)
	{
		// A still frame never goes at or before one already handed on, and needs a copied screen
		// frame to draw into.
		if (time <= _lastOut || !_hasFrame)
			return;

		// the pointer was drawn into the last frame's texture over its own corner, and has to
		// be taken out again first or it stays there after it is gone
		if (!PutBack())
		{
			GiveUp(time / (double)TimeSpan.TicksPerSecond, "what's beneath it couldn't be put back");
			return;
		}

		var patch = DrawPointer(time) ?? NothingPatch();
		FramesMade++;
		// Both clocks move here because a made frame is never nudged: the check above already put
		// it after _lastOut.
		_lastTime = time;
		_lastOut = time;
		Hand(_frame!, new RectI(0, 0, Width, Height), time, patch);
	}

	/// Hands a finished frame over for encoding. When a frame carrying a patch is turned
	/// down, the pointer is drawn again and "nothing" said again on later frames.
	private void Hand(ID3D11Texture2D frame, RectI crop, long time, ID3D11Texture2D? patch)
	{
		bool taken;
		try
		{
			// With no handler the frame counts as taken, so nothing is said again.
			taken = OnFrame?.Invoke(frame, crop, time, patch) ?? true;
		}
		catch (Exception ex)
		{
			Log.Error("recorder", "a frame with the pointer in it: its handler failed", ex);
			taken = false;
		}

		if (patch is not null && !taken)
		{
			// the patch never reached the recorder, so what it was meant to say has to be
			// said again
			_lastDrawn = null;
			_saidNothing = false;
		}
	}

	/// Draws the pointer as of <paramref name="time"/> into the frame, keeping what was under
	/// it in the patch. Returns the patch, or null once the pointer has been given up on.
	private ID3D11Texture2D? DrawPointer(long time)
	{
		if (!_drawing)
		{
			_lastArea = null;
			return null;
		}

		// The pointer's track is kept in seconds, while frames are timed in ticks.
		var t = time / (double)TimeSpan.TicksPerSecond;
		Sprite? sprite = null;
		// where the pointer is drawn in the frame — null while it isn't on the recording
		CGRect? area = null;

		if (_pointer.Position(t) is { } point)
		{
			var cursor = _pointer.Shape(t);
			var (shape, image) = _cursors.TryGetValue(cursor, out var found)
				? found
				: (PointerImage.Arrow, EditorSprites.Arrow);
			// the pointer is in the screen's logical points, and the frames' rows run the
			// other way
			var transform = RecordingFrame.PointerTransform(
				shape,
				new CGPoint(point.X, Height - point.Y),
				_pixelsPerPoint / shape.Scale);
			var shown = new CGRect(0, 0, image.Width, image.Height).Applying(transform);
			// Two pixels of margin cover the sprite's soft edges, and even coordinates keep the
			// rectangle on whole chroma pixels.
			shown = Even(shown.InsetBy(-2, -2));
			// Only the part inside the frame is kept; a pointer half off the edge keeps a smaller
			// patch.
			var patchAt = shown.Intersection(new CGRect(0, 0, Width, Height));
			// the pointer off the side of the screen means there is nothing of it in the frame
			if (!patchAt.IsNull && !patchAt.IsEmpty)
			{
				if (!PointerPatch.Fits(patchAt))
				{
					GiveUp(
						t,
						$"a pointer {(int)patchAt.Width} × {(int)patchAt.Height} is bigger than what's kept");
					return null;
				}
				// From here on the area is in the picture's rows, top down, matching the textures.
				var inPicture = RecordingFrameRenderer.Flipped(patchAt, Height);
				var placement = RecordingFrameRenderer.Flipped(
					transform,
					image.Height,
					Height) * Matrix3x2.CreateTranslation(
						(float)-inPicture.X,
						(float)-inPicture.Y);
				sprite = new Sprite(image, placement, 1, false);
				area = inPicture;
			}

			// Remembered even when the pointer is off the frame, so a still pointer there doesn't
			// make frame after frame.
			_lastDrawn = (point, cursor);
		}

		// Runs with a null area too, so the patch still carries a fresh label saying nothing is
		// beneath.
		if (!KeepBeneath(area))
		{
			GiveUp(t, "no room for what's beneath it");
			return null;
		}

		// Set before drawing, so a later PutBack restores exactly what this frame covered.
		_lastArea = area;
		if (sprite is not null && area is { } drawnArea)
		{
			if (!Draw(sprite, drawnArea))
			{
				GiveUp(t, "it couldn't be drawn");
				return null;
			}

			PointerFrames++;
		}

		return _patch;
	}

	/// Whether the pointer is on the screen and has moved or changed shape since it was
	/// last drawn.
	private bool PointerMovedAt(double t)
	{
		if (_pointer.Position(t) is not { } point)
			return false;
		// Not drawn yet, moved, or a different cursor shape all count as a change.
		return _lastDrawn is not ({ } drawn, var cursor) || drawn != point
		                                                 || cursor != _pointer.Shape(t);
	}

	/// Writes the label for <paramref name="area"/> into the patch's top rows, uploading it
	/// only when the area changed, and copies what's under the area in the frame below it.
	private unsafe bool KeepBeneath(CGRect? area)
	{
		try
		{
			MakeTextures();
			var device = GraphicsDevice.Shared;
			// The label only has to be uploaded when the area it describes changes; the first call
			// always uploads it.
			if (!_labelled || _labelArea != area)
			{
				PointerPatch.WriteLabel(area, _label, RowBytes);
				fixed (byte* picture = _label)
					using (device.ContextLock.EnterScope())
						device.Context.UpdateSubresource(
							_labelPicture!,
							0,
							null,
							(nint)picture,
							RowBytes,
							0);

				_labelled = true;
				_labelArea = area;
			}

			using (device.ContextLock.EnterScope())
			{
				var context = device.Context;
				// Cleared to opaque black so no rows left from an earlier, larger area stay in the
				// patch.
				context.ClearRenderTargetView(_patchTarget!, new Vortice.Mathematics.Color4(0, 0, 0, 1));
				context.CopySubresourceRegion(
					_patch!,
					0,
					0,
					0,
					0,
					_labelPicture!,
					0,
					new Box(0, 0, 0, 256, 16, 1));
				// What lies beneath goes at row 16, under the label's 16 rows, clipped to 256 ×
				// 256 and to the frame's edge.
				if (area is { } stored)
					context.CopySubresourceRegion(
						_patch!,
						0,
						0,
						16,
						0,
						_frame!,
						0,
						new Box(
							(int)stored.MinX,
							(int)stored.MinY,
							0,
							Math.Min(Width, (int)stored.MinX + 256),
							Math.Min(Height, (int)stored.MinY + 256),
							1));
			}

			return true;
		}
		catch (Exception ex) when (ScreenRecordingWriter.IsMediaError(ex))
		{
			Log.Error("recorder", "couldn’t keep what's beneath the pointer: " + ex.Message);
			return false;
		}
	}

	/// Rounds a rectangle out to even coordinates.
	private static CGRect Even(CGRect r)
	{
		// For example, 3..9 becomes 2..10: the edges go outward, so the pointer is never cut off.
		var left = Math.Floor(r.MinX / 2) * 2;
		var bottom = Math.Floor(r.MinY / 2) * 2;
		return new CGRect(
			left,
			bottom,
			Math.Ceiling(r.MaxX / 2) * 2 - left,
			Math.Ceiling(r.MaxY / 2) * 2 - bottom);
	}

	/// Draws the pointer over the copy of what's under it and copies the result into the
	/// frame, over the same rectangle. Returns whether it could be.
	private bool Draw(Sprite sprite, CGRect area)
	{
		try
		{
			using (SharedDrawing.Hold())
				_compositor!.Render(
					new FrameRecipe
					{
						Width = 256,
						Height = 256,
						Content = new CGRect(
							0,
							0,
							area.Width,
							area.Height),
						Moments = new[]
						{
							// what's under the pointer sits below the label's rows in the patch
							new SourceMoment(_patch!, Matrix3x2.CreateTranslation(0, -16), 1, new[] { sprite }),
						},
					});
			var device = GraphicsDevice.Shared;
			using (device.ContextLock.EnterScope())
			{
				// Only the pointer's area is written back, so the rest of the frame stays as the
				// screen gave it.
				device.Context.CopySubresourceRegion(
					_frame!,
					0,
					(uint)area.MinX,
					(uint)area.MinY,
					0,
					_compositor.Output,
					0,
					new Box(0, 0, 0, (int)area.Width, (int)area.Height, 1));
			}

			return true;
		}
		catch (Exception ex) when (ScreenRecordingWriter.IsMediaError(ex))
		{
			Log.Error("recorder", "couldn’t draw into the recording: " + ex.Message);
			return false;
		}
	}

	/// Puts what was under the pointer back into the frame and forgets where it was.
	/// Returns whether it could.
	private bool PutBack()
	{
		// With nothing drawn since the last put-back, there is nothing to undo.
		if (_lastArea is not { } area)
			return true;

		try
		{
			var device = GraphicsDevice.Shared;
			using (device.ContextLock.EnterScope())
				device.Context.CopySubresourceRegion(
					_frame!,
					0,
					(uint)area.MinX,
					(uint)area.MinY,
					0,
					_patch!,
					0,
					new Box(
						0,
						16,
						0,
						(int)area.Width,
						16 + (int)area.Height,
						1));
			_lastArea = null;
			return true;
		}
		catch (Exception ex) when (ScreenRecordingWriter.IsMediaError(ex))
		{
			Log.Error("recorder", "couldn’t put back what's beneath the pointer: " + ex.Message);
			return false;
		}
	}

	/// The patch with no pointer in it, given once after the pointer has been given up on.
	private ID3D11Texture2D? NothingPatch()
	{
		// "Nothing beneath" is said once, only after the pointer has been given up on and a frame
		// exists; Hand clears _saidNothing when the recorder turns it down.
		if (PointerUntil is null || _saidNothing || !_hasFrame || !KeepBeneath(null))
			return null;

		_saidNothing = true;
		return _patch;
	}

	/// Counts a frame's cost, and gives up on the pointer when the pace says so.
	private void Timed(long started, double t)
	{
		if (!_drawing)
			return;

		var took = Stopwatch.GetElapsedTime(started).TotalSeconds + ExtraFrameTime;
		SlowestFrame = Math.Max(SlowestFrame, took);
		_totalTime += took;
		_timedFrames++;
		if (took > _pace.FrameTime)
			LateFrames++;
		// The pace decides from the run of costs, so a single late frame alone may not give up on
		// the pointer.
		if (_pace.Took(took))
			GiveUpAfterFrame("it couldn't keep up");
	}

	/// Gives up on the pointer, putting back what's beneath it and handing the frame on once
	/// more without it.
	private void GiveUpAfterFrame(string why)
	{
		if (!_drawing)
			return;

		// The clean frame goes one nudge after the last frame handed on, so it takes over from
		// there in the recording.
		var mine = _lastOut;
		var removed = _hasFrame && _lastArea is not null && PutBack();
		GiveUp(mine / (double)TimeSpan.TicksPerSecond, why);
		// If the pointer couldn't be taken out of the frame, handing it on again would repeat the
		// pointer, so nothing more is sent.
		if (!removed)
			return;

		_lastOut = mine + Nudge;
		Hand(_frame!, new RectI(0, 0, Width, Height), _lastOut, NothingPatch());
	}

	private void GiveUp(double t, string why)
	{
		if (!_drawing)
			return;
		// Every path ends here, and only the first reason and moment are kept.
		_drawing = false;
		PointerUntil = t;
		_lastArea = null;
		Log.Error("recorder",
			$"the pointer stopped being drawn into the recording at {t:F2}: {why}");
	}

	/// Copies the screen's frame into <see cref="_frame"/>, scaling it when its size is not
	/// the recording's.
	private bool Copy(ID3D11Texture2D texture, RectI crop)
	{
		try
		{
			MakeTextures();
			var device = GraphicsDevice.Shared;
			if (crop.Width == Width && crop.Height == Height)
			{
				using (device.ContextLock.EnterScope())
					device.Context.CopySubresourceRegion(
						_frame!,
						0,
						0,
						0,
						0,
						texture,
						0,
						new Box(crop.Left, crop.Top, 0, crop.Right, crop.Bottom, 1));
				return true;
			}

			// Made on the first frame whose size differs from the recording's, then reused.
			_scaler ??= new VideoScaler(
				Width,
				Height,
				2,
				Format.B8G8R8A8_UNorm,
				false,
				Vortice.DXGI.ColorSpaceType.YcbcrStudioG22LeftP709);
			var scaled = _scaler.Process(texture, crop, 0);
			using (device.ContextLock.EnterScope())
				TextureCopy.Whole(device.Context, _frame!, scaled, 0, Width, Height);
			return true;
		}
		catch (Exception ex) when (ScreenRecordingWriter.IsMediaError(ex))
		{
			Log.Error("recorder", "couldn’t copy a frame to draw the pointer into: " + ex.Message);
			return false;
		}
	}

	private static ID3D11Texture2D NewTexture(int width, int height)
	{
		var device = GraphicsDevice.Shared.Device;
		var description = new Texture2DDescription
		{
			Width = (uint)width,
			Height = (uint)height,
			MipLevels = 1,
			ArraySize = 1,
			Format = Format.B8G8R8A8_UNorm,
			SampleDescription = new SampleDescription(1, 0),
			Usage = ResourceUsage.Default,
			BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
		};
		return device.CreateTexture2D(description);
	}

	/// The textures above, made on the first frame that goes in and kept from then on.
	private void MakeTextures()
	{
		// The compositor is made last, so its presence means every texture before it exists.
		if (_compositor is not null)
			return;
		var device = GraphicsDevice.Shared;
		_frame ??= NewTexture(Width, Height);
		// 272 rows: 16 for the label and 256 for what lies beneath the pointer.
		_patch ??= NewTexture(256, 272);
		_patchTarget ??= device.Device.CreateRenderTargetView(_patch);
		_labelPicture ??= NewTexture(256, 16);
		_compositor = new VideoCompositor(256, 256);
	}

	public void Dispose()
	{
		using (_gate.EnterScope())
		{
			if (_disposed)
				return;
			_disposed = true;
			_compositor?.Dispose();
			_compositor = null;
			_scaler?.Dispose();
			_scaler = null;
			_labelPicture?.Dispose();
			_patchTarget?.Dispose();
			_patch?.Dispose();
			_frame?.Dispose();
			_labelPicture = null;
			_patchTarget = null;
			_patch = null;
			_frame = null;
		}
	}
}
