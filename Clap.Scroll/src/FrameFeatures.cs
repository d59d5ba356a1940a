using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace Clap.Scroll;

/// <summary>
///    Everything the matcher needs from one frame, computed in a single pass:
///    per tile an exact identity hash, the sum, and the spread of grey values;
///    per pixel the grey value, which is what the tall tiles are compared with.
/// </summary>
public sealed class FrameFeatures {

   /// <summary>A tile too flat to tell frames apart — two near-flat frames agree regardless of content.</summary>
   public const byte InformativeSpread = 12;

   private const ulong FnvOffset = 14695981039346656037UL;
   private const ulong FnvPrime = 1099511628211UL;

   public GrayImage Gray { get; }
   public TileLayout Layout { get; }

   /// <summary>Identity per tile. 64 bits, mixed with the tile length.</summary>
   public ulong[] Hash { get; }

   /// <summary>Sum of the grey values per tile — the mean without the division.</summary>
   public uint[] Sum { get; }
   public byte[] Spread { get; }

   /// <summary>Smallest grey value per tile.</summary>
   public byte[] Low { get; }

   public int Width => Gray.Width;
   public int Height => Gray.Height;

   public FrameFeatures(PixelFrame frame, TileLayout layout)
      : this((frame ?? throw new ArgumentNullException(nameof(frame))).Gray(), layout) { }

   public unsafe FrameFeatures(GrayImage gray, TileLayout layout) {
      ArgumentNullException.ThrowIfNull(gray);
      ArgumentNullException.ThrowIfNull(layout);

      if (gray.Width != layout.Width)
         throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "A {0} px wide frame with a {1} px layout", gray.Width, layout.Width), nameof(layout));

      Gray = gray;
      Layout = layout;
      var w = layout.Count;
      var h = gray.Height;
      int iw = gray.Width;
      // Row-major per tile row: cell index = y * layout.Count + t, the same index that
      // Informative, Substantial and Mean take.
      var hash = new ulong[h * w];
      var sum = new uint[h * w];
      var spread = new byte[h * w];
      var low = new byte[h * w];
      var cols = layout.tiles;

      // CellScalar and CellVector build the same digest.
      bool vector = Vector128.IsHardwareAccelerated;

      fixed (byte* p = gray.Pixels)
         for (int y = 0; y < h; y++) {
            byte* row = p + (y * iw);

            for (int t = 0; t < cols.Length; t++) {
               var c = cols[t];
               // Both paths must give identical results, because hashes are compared across
               // frames.
               var s = vector ? CellVector(row + c.LowerBound, c.Count) : CellScalar(row + c.LowerBound, c.Count);
               int at = (y * w) + t;

               hash[at] = s.Hash;
               sum[at] = s.Sum;
               // High >= Low always holds after at least one byte, so the subtraction stays in
               // 0..255.
               spread[at] = unchecked((byte) (s.High - s.Low));
               low[at] = s.Low;
            }
         }

      Hash = hash;
      Sum = sum;
      Spread = spread;
      Low = low;
   }

   /// <summary>True when the tile's grey spread is too large for two frames to merely agree.</summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public bool Informative(int cell) => Spread[cell] >= InformativeSpread;

   /// <summary>
   ///    True when the values on both sides of the tile's spread are cashed on a healthy part of
   ///    the tile rather than single outliers; false when !Informative(cell).
   /// </summary>
   public bool Substantial(int cell, int tile) {
      if (!Informative(cell)) return false;

      // The tile width in pixels converts per-pixel bounds into sums.
      int width = Layout.tiles[tile].Count;
      int lo = Low[cell];
      int hi = lo + Spread[cell];
      int total = (int) Sum[cell];

      // 12 is InformativeSpread as a ratio, so that the deviation stays in the integers.
      return Math.Min(total - (lo * width), (hi * width) - total) * InformativeSpread >= Spread[cell] * width;
   }

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   public int Mean(int cell, int tile) => (int) Sum[cell] / Math.Max(1, Layout.tiles[tile].Count);

   /// <summary>Hash, sum and grey range of one tile row.</summary>
   internal readonly record struct CellStats(ulong Hash, uint Sum, byte Low, byte High);

   internal static unsafe CellStats CellVector(byte* p, int n) {
      // Seeding with the length keeps tiles of different widths from sharing a digest.
      var hv = FnvOffset + (ulong) n;
      var mn = Vector128.Create(byte.MaxValue);
      var mx = Vector128<byte>.Zero;
      var acc = Vector128<ushort>.Zero;
      var acc2 = Vector128<ushort>.Zero;
      int i = 0;

      // Each 16-bit lane takes one byte per block, so at most 257 blocks (4112 columns) fit before
      // a lane wraps.
      for (; i + 16 <= n; i += 16) {
         var v = Vector128.Load(p + i);
         mn = Vector128.Min(mn, v);
         mx = Vector128.Max(mx, v);

         // Horizontal sum in 16-bit lanes, widened once at the end.
         (var lo, var hi) = Vector128.Widen(v);
         acc += lo; acc2 += hi;

         // Both 8-byte words of the block go into the hash.
         hv = Mix(hv, Unsafe.ReadUnaligned<ulong>(p + i), Unsafe.ReadUnaligned<ulong>(p + i + 8));
      }

      byte lo8 = byte.MaxValue, hi8 = 0;
      // This folds the 16 per-lane minima and maxima into one tile range.
      for (int k = 0; k < 16; k++) { var a = Vector128.GetElement(mn, k); var b = Vector128.GetElement(mx, k); if (a < lo8) lo8 = a; if (b > hi8) hi8 = b; }
      uint sum = Vector128.Sum(Vector128.WidenLower(acc)) + Vector128.Sum(Vector128.WidenUpper(acc))
               + Vector128.Sum(Vector128.WidenLower(acc2)) + Vector128.Sum(Vector128.WidenUpper(acc2));

      // Bytes past the last full 16-byte block go through Tail one at a time.
      return Tail(p, n, i, hv, sum, lo8, hi8);
   }

   internal static unsafe CellStats CellScalar(byte* p, int n) {
      var hv = FnvOffset + (ulong) n;
      byte lo = byte.MaxValue, hi = 0;
      // Like the vector lanes, each counter holds up to 257 blocks of 255 before wrapping.
      ushort s0 = 0, s1 = 0, s2 = 0, s3 = 0, s4 = 0, s5 = 0, s6 = 0, s7 = 0, s8 = 0, s9 = 0, sa = 0, sb = 0, sc = 0, sd = 0, se = 0, sf = 0;
      int i = 0;

      for (; i + 16 <= n; i += 16) {
         // The fallback without Vector128: one 16-bit sum per byte position, as in CellVector.
         byte* q = p + i;
         for (int k = 0; k < 16; k++) { var c = q[k]; if (c < lo) lo = c; if (c > hi) hi = c; }
         s0 += q[0]; s1 += q[1]; s2 += q[2]; s3 += q[3]; s4 += q[4]; s5 += q[5]; s6 += q[6]; s7 += q[7];
         s8 += q[8]; s9 += q[9]; sa += q[10]; sb += q[11]; sc += q[12]; sd += q[13]; se += q[14]; sf += q[15];
         hv = Mix(hv, Unsafe.ReadUnaligned<ulong>(q), Unsafe.ReadUnaligned<ulong>(q + 8));
      }

      uint sum = (uint) s0 + s1 + s2 + s3 + s4 + s5 + s6 + s7 + s8 + s9 + sa + sb + sc + sd + se + sf;
      return Tail(p, n, i, hv, sum, lo, hi);
   }

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   private static ulong Mix(ulong hv, ulong a, ulong b) {
      hv = (hv ^ a) * FnvPrime; hv ^= hv >> 29;
      hv = (hv ^ b) * FnvPrime; hv ^= hv >> 29;
      return hv;
   }

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   private static unsafe CellStats Tail(byte* p, int n, int i, ulong hv, uint s, byte lo, byte hi) {
      // Tail is shared by both paths, so remainder handling cannot diverge.
      for (; i < n; i++) { var v = p[i]; if (v < lo) lo = v; if (v > hi) hi = v; s += v; hv = (hv ^ v) * FnvPrime; }
      return new(hv, s, lo, hi);
   }

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   internal static unsafe bool CellsMatch(byte* a, int ya, byte* b, int yb, int width, IntRange cols) {
      int n = cols.Count;
      // An empty column range always matches.
      if (n <= 0) return true;

      // Only the columns the decision rests on, not the whole frame.
      byte* ra = a + (ya * width) + cols.LowerBound, rb = b + (yb * width) + cols.LowerBound;

      // Two checks: the mean difference first, then single outliers.
      if (PixelMath.Sad(ra, rb, n) * 16 > 48 * n) return false;       // mean grey within ±3
      return PixelMath.BigDiffCount(ra, rb, n, 24) == 0;      // no pixel more than 24 apart
   }
}
