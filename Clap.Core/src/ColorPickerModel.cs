using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Clap.Core
{
	/// <summary>
	/// The colour picker a colour well opens: a saturation/brightness field, a hue slider, a hex
	/// field, and <see cref="Palette" /> beside it, in a rounded panel. Platform-free:
	/// it holds the colour in HSB and draws nothing, so it cannot drift between the Mac and the Windows pickers.
	/// </summary>
	public sealed class ColorPickerModel
	{
		public const double Width = 240;
		public const double Pad = 12;
		public const double Radius = 18;

		/// <summary>The palette's sixteen colours, as pasteable hex.</summary>
		public static readonly IReadOnlyList<uint> Palette =
		[
			0x0a84ff, 0x5e5ce6, 0xbf5af2, 0xff375f, 0xff453a, 0xff9f0a, 0xffd60a, 0x30d158,
			0x64d2ff, 0x40c8e0, 0x00c7be, 0xac8e68, 0xffffff, 0x8e8e93, 0x3a3a3c, 0x000000,
		];

		public ColorPickerModel(SrgbColor color)
		{
			// The starting colour raises no Changed event.
			Set(color, notify: false);
		}

		/// <summary>
		/// The bool is true while a drag is still going and false when a change is final.
		/// </summary>
		public event Action<SrgbColor, bool>? Changed;

		/// <summary>0..1; hue is kept while saturation is 0 so a grey drags back to its colour unchanged.</summary>
		public double Hue { get; private set; }
		public double Saturation { get; private set; }
		public double Brightness { get; private set; }

		/// <summary>
		/// The hex field's text. Held while it is being typed, so a mid-entry "#12F" is neither reformatted nor
		/// thrown away when the number readout beside it renders.
		/// </summary>
		public string FieldText { get; private set; } = "";

		/// <summary>Exactly what was set, where a round trip through HSB would round it.</summary>
		private SrgbColor? _exact;
		private bool _typing;

		/// <summary>
		/// The exact colour wins until a drag changes HSB, so a set colour reads back without
		/// rounding.
		/// </summary>
		public SrgbColor Color => _exact ?? FromHsb(Hue, Saturation, Brightness);

		/// <summary>The colour as the sRGB hex people paste around.</summary>
		public static string HexOf(SrgbColor c) => c.Hex;

		/// <summary>
		/// "#RGB", "#RRGGBB", "RRGGBB": what somebody pastes or types back. Anything else (a name,
		/// half a typed hex) comes back as <c>null</c>, and the app keeps the previous colour.
		/// </summary>
		public static SrgbColor? Parse(string text)
		{
			string s = text.Trim();
			if (s.StartsWith('#'))
			{
				s = s[1..];
			}

			if (s.Length == 3)
			{
				// "#1F3" becomes "11FF33" by doubling each digit.
				s = string.Concat(s.Select(ch => $"{ch}{ch}"));
			}

			uint hex;
			// Only exactly six hex digits parse; a sign, a space or a seventh digit gives null.
			return s.Length == 6 && uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out hex)
				? SrgbColor.FromHex(hex)
				: null;
		}

		public void Set(SrgbColor c, bool notify)
		{
			_exact = c;
			(double h, double s, double v) = ToHsb(c);
			// For a grey, or for black, the hue stays as it was, so dragging back out of grey
			// returns to the same colour.
			if (s > 0.001 && v > 0.001)
			{
				Hue = h;
			}

			Saturation = s;
			Brightness = v;
			Refresh();
			if (notify)
			{
				Changed?.Invoke(Color, false);
			}
		}

		/// <summary>A drag on the saturation/brightness field. <paramref name="continuing" /> false at the end of one.</summary>
		public void DragField(double saturation, double brightness, bool continuing)
		{
			Saturation = CGMath.Clamp(saturation, 0, 1);
			Brightness = CGMath.Clamp(brightness, 0, 1);
			DidChange(continuing);
		}

		public void DragHue(double hue, bool continuing)
		{
			// The upper bound stays below 1, which would wrap back round to red at the slider's
			// end.
			Hue = CGMath.Clamp(hue, 0, 0.9999);
			DidChange(continuing);
		}

		private void DidChange(bool continuing)
		{
			// A drag moves away from the exact colour, so the colour is rebuilt from HSB from now
			// on.
			_exact = null;
			Refresh();
			Changed?.Invoke(Color, continuing);
		}

		private void Refresh()
		{
			// While typing, the field keeps what the user entered instead of the normalised hex.
			if (!_typing)
			{
				FieldText = HexOf(Color);
			}
		}

		/// <summary>
		/// The hex field changed. A parseable "#RRGGBB" becomes the colour (and is held while it is being typed);
		/// anything else is held as the text and left alone.
		/// </summary>
		public void Typed(string text)
		{
			FieldText = text;
			if (!(Parse(text) is { } c))
			{
				return;
			}

			// The flag is cleared in finally, so a throwing Changed handler cannot leave the field
			// stuck in typing mode.
			_typing = true;
			try
			{
				Set(c, true);
			}
			finally
			{
				_typing = false;
			}
		}

		/// <summary>Enter or losing focus: settle the field on what the colour really is.</summary>
		public void CommitHex()
		{
			FieldText = HexOf(Color);
		}

		/// <summary>Whether the well's current colour is this preset, down to the pasteable hex.</summary>
		public bool IsChosen(uint hex)
		{
			// The comparison goes by hex, so colours that differ only below hex precision still
			// count as chosen.
			return HexOf(SrgbColor.FromHex(hex)) == HexOf(Color);
		}

		/// <summary>HSB, each 0..1 with the hue wrapping around, as an opaque sRGB colour.</summary>
		public static SrgbColor FromHsb(double h, double s, double v)
		{
			// Wraps any hue into 0..1 before scaling to 0..6; for example -0.25 becomes 0.75, then
			// 4.5.
			h = ((h % 1) + 1) % 1 * 6;
			int sector = (int)Math.Floor(h);
			double f = h - sector;
			double p = v * (1 - s);
			double q = v * (1 - (s * f));
			double t = v * (1 - (s * (1 - f)));
			// A hue of exactly 1 after wrapping cannot reach 6, but the modulo keeps the sector
			// inside 0..5 anyway.
			return (sector % 6) switch
			{
				0 => new SrgbColor(v, t, p, 1),
				1 => new SrgbColor(q, v, p, 1),
				2 => new SrgbColor(p, v, t, 1),
				3 => new SrgbColor(p, q, v, 1),
				4 => new SrgbColor(t, p, v, 1),
				_ => new SrgbColor(v, p, q, 1),
			};
		}

		public static (double H, double S, double B) ToHsb(SrgbColor c)
		{
			double max = Math.Max(c.R, Math.Max(c.G, c.B));
			double min = Math.Min(c.R, Math.Min(c.G, c.B));
			double delta = max - min;
			double s = max > 0 ? delta / max : 0;
			double h = 0;
			if (delta > 0)
			{
				if (max == c.R)
				{
					// A red-max hue can come out negative here, for example -0.5 for magenta-red,
					// and it is lifted back into 0..1 below.
					h = ((c.G - c.B) / delta) % 6;
				}
				else if (max == c.G)
				{
					h = ((c.B - c.R) / delta) + 2;
				}
				else
				{
					h = ((c.R - c.G) / delta) + 4;
				}

				h /= 6;
				if (h < 0)
				{
					h++;
				}
			}

			// Brightness is the largest channel; for example (1, 0.5, 0) gives hue 1/12,
			// saturation 1 and brightness 1.
			return (h, s, max);
		}
	}
}
