/*
 * Holds captured frames as tightly packed BGRA bytes and reduces them to one grey byte per pixel.
 * A frame can come from an exact array, or be built row by row from a strided span or native
 * memory. PixelMath does the grey conversion, the sum of absolute differences and the count of
 * large differences. Each of these has a scalar loop and a Vector128 loop, picked at call time by
 * Vector128.IsHardwareAccelerated, and SAD also uses PSADBW when SSE2 is supported. Vector loops
 * take 16 items per step and pass the remainder to a scalar tail, so every path returns the same
 * number for any length.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Clap.Scroll;

/// <summary>A frame grabbed from the capture, BGRA with 4 bytes per pixel and the rows packed to width * 4.</summary>
public sealed class PixelFrame {
   public int Width { get; }
   public int Height { get; }
   /// <summary>
   /// Pixel (x, y) starts at byte (y * Width + x) * 4, in the order blue, green, red, alpha.
   /// </summary>
   public byte[] Pixels { get; }

   /// <summary>Row pitch; equals <see cref="Width"/> * 4 — capture rows may be wider.</summary>
   public int BytesPerRow => Width * 4;

   /// <summary>
   /// Keeps the caller's array without copying it, so later writes to that array change this frame.
   /// </summary>
   public PixelFrame(int width, int height, byte[] pixels) {
      ArgumentNullException.ThrowIfNull(pixels);

      // The product is taken in long so that a large size such as 32768 × 32768 × 4 does not wrap
      // around in int and slip past the check.
      if (width < 0 || height < 0 || pixels.Length != (long) width * height * 4)
         throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "{0} bytes for a {1}×{2} BGRA frame", pixels.Length, width, height), nameof(pixels));

      Width = width;
      Height = height;
      Pixels = pixels;
   }

   /// <summary>Packs BGRA rows out of a wider surface, e.g. a DXGI row pitch.</summary>
   public PixelFrame(int width, int height, ReadOnlySpan<byte> source, int bytesPerRow) {
      if (width < 0 || height < 0) throw new ArgumentOutOfRangeException(nameof(width));

      int row = width * 4;

      // The last row needs only width * 4 bytes, not a full pitch. For example, width 100, pitch
      // 512 and height 3 need 2 * 512 + 400 = 1424 bytes. With height 0 the check is skipped and
      // the frame is empty.
      if (height > 0 && (bytesPerRow < row || source.Length < (long) (height - 1) * bytesPerRow + row))
         throw new ArgumentException("The source is smaller than the frame", nameof(source));

      // Leaving the array uninitialized is fine because the loop below writes all row * height
      // bytes.
      var pixels = GC.AllocateUninitializedArray<byte>(row * height);

      // Each row starts at y * bytesPerRow in the source, and only its first width * 4 bytes are
      // kept, so the pitch padding is dropped.
      for (int y = 0; y < height; y++)
         source.Slice(y * bytesPerRow, row).CopyTo(pixels.AsSpan(y * row, row));

      Width = width;
      Height = height;
      Pixels = pixels;
   }

   /// <summary>A frame under memory mapped by a capture backend; copied out immediately, backends may pool their maps.</summary>
   public unsafe PixelFrame(int width, int height, nint baseAddress, int bytesPerRow)
      : this(width, height, new ReadOnlySpan<byte>((void*) baseAddress, height == 0 ? 0 : checked(((height - 1) * bytesPerRow) + (width * 4))), bytesPerRow) { }

   /// <summary>A region of this frame; x and y count from the top left, i.e. in capture orientation.</summary>
   public PixelFrame Cropped(int x = 0, int y = 0, int? width = null, int? height = null) =>
      new(width ?? Width - x, height ?? Height - y, Pixels.AsSpan((y * BytesPerRow) + (x * 4)), BytesPerRow);

   /// <summary>BT.601 integer weights (77, 150, 29) / 256.</summary>
   public unsafe GrayImage Gray() {
      int n = Width * Height;
      var gray = GC.AllocateUninitializedArray<byte>(n);

      // Both arrays are pinned so that the raw pointers stay valid while PixelMath walks them.
      fixed (byte* src = Pixels, dst = gray) {
         if (System.Runtime.Intrinsics.Vector128.IsHardwareAccelerated) PixelMath.GrayVector(src, dst, n);
         else PixelMath.GrayScalar(src, dst, n);
      }

      return new(Width, Height, gray);
   }
}

/// <summary>A PixelFrame reduced to 8 bit grey, one byte per pixel.</summary>
public sealed class GrayImage {
   public int Width { get; }
   public int Height { get; }
   /// <summary>
   /// One byte per pixel; pixel (x, y) is at y * Width + x.
   /// </summary>
   public byte[] Pixels { get; }

   public GrayImage(int width, int height, byte[] pixels) {
      ArgumentNullException.ThrowIfNull(pixels);

      if (width < 0 || height < 0 || pixels.Length != (long) width * height)
         throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "{0} bytes for a {1}×{2} grey image", pixels.Length, width, height), nameof(pixels));

      Width = width;
      Height = height;
      Pixels = pixels;
   }
}

/// <summary>
///    Grey conversion, SAD and the big-difference counter. Without Vector128 the scalar
///    variants take over.
/// </summary>
internal static class PixelMath {
   internal static unsafe void GrayScalar(byte* src, byte* dst, int n) {
      for (int i = 0, j = 0; i < n; i++, j += 4) {
         // BGRA order puts blue at offset 0. The weights add up to 256, so white gives 255 * 256
         // >> 8 = 255 and the result always fits in a byte. Pure red gives 255 * 77 >> 8 = 76.
         uint b = src[j], g = src[j + 1], r = src[j + 2];
         dst[i] = (byte) ((r * 77 + g * 150 + b * 29) >> 8);
      }
   }

#pragma warning disable CLAP0009
   internal static unsafe void GrayVector(byte* src, byte* dst, int n) {
      int i = 0;

      // Each step converts 16 pixels (64 bytes) as four uint vectors of four pixels each. Two
      // narrowing passes, uint to ushort and then ushort to byte, pack them into one 16-byte
      // store. The values are at most 255, so narrowing loses nothing.
      for (; i + 16 <= n; i += 16) {
         var p = src + (i * 4);
         var lo = System.Runtime.Intrinsics.Vector128.Narrow(Luma(System.Runtime.Intrinsics.Vector128.Load((uint*) p)), Luma(System.Runtime.Intrinsics.Vector128.Load((uint*) (p + 16))));
         var hi = System.Runtime.Intrinsics.Vector128.Narrow(Luma(System.Runtime.Intrinsics.Vector128.Load((uint*) (p + 32))), Luma(System.Runtime.Intrinsics.Vector128.Load((uint*) (p + 48))));
         System.Runtime.Intrinsics.Vector128.Store(System.Runtime.Intrinsics.Vector128.Narrow(lo, hi), dst + i);
      }

      // Leftover pixels go through the scalar formula. For example, n = 20 gives one vector step
      // and 4 scalar pixels.
      if (i < n) GrayScalar(src + (i * 4), dst + i, n - i);
   }

   /// <summary>BT.601 × 256 on four pixels per vector.</summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   private static System.Runtime.Intrinsics.Vector128<uint> Luma(System.Runtime.Intrinsics.Vector128<uint> px) {
      var mask = System.Runtime.Intrinsics.Vector128.Create(255u);
      // On a little-endian load the first byte, blue, is in the low 8 bits. Green and red follow
      // at shifts of 8 and 16, and alpha at 24 is masked away.
      var b = px & mask;
      var g = System.Runtime.Intrinsics.Vector128.ShiftRightLogical(px, 8) & mask;
      var r = System.Runtime.Intrinsics.Vector128.ShiftRightLogical(px, 16) & mask;
      return System.Runtime.Intrinsics.Vector128.ShiftRightLogical((r * 77) + (g * 150) + (b * 29), 8);
   }
#pragma warning restore CLAP0009

   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   internal static unsafe int Sad(byte* a, byte* b, int n) =>
      System.Runtime.Intrinsics.Vector128.IsHardwareAccelerated ? SadVector(a, b, n) : SadScalar(a, b, n);

   internal static unsafe int SadScalar(byte* a, byte* b, int n) {
      int s = 0;
      for (int i = 0; i < n; i++) s += Math.Abs(a[i] - b[i]);
      return s;
   }

#pragma warning disable CLAP0009
   /// <summary><c>SadSse2</c> uses PSADBW; without SSE2 the widening path runs.</summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   internal static unsafe int SadVector(byte* a, byte* b, int n) =>
      System.Runtime.Intrinsics.X86.Sse2.IsSupported ? SadSse2(a, b, n) : SadWiden(a, b, n);

   /// <summary>16 bytes per <c>psadbw</c>; two sums per step are folded into the 64 bit accumulator.</summary>
   internal static unsafe int SadSse2(byte* a, byte* b, int n) {
      int i = 0;
      var acc = System.Runtime.Intrinsics.Vector128<ulong>.Zero;

      // PSADBW yields two 64-bit partial sums per step, one for each 8-byte half, so they are
      // added up per lane and combined afterwards.
      for (; i + 16 <= n; i += 16)
         acc += System.Runtime.Intrinsics.Vector128.AsUInt64(System.Runtime.Intrinsics.X86.Sse2.SumAbsoluteDifferences(System.Runtime.Intrinsics.Vector128.Load(a + i), System.Runtime.Intrinsics.Vector128.Load(b + i)));

      ulong s = System.Runtime.Intrinsics.Vector128.GetElement(acc, 0) + System.Runtime.Intrinsics.Vector128.GetElement(acc, 1);

      for (; i < n; i++) s += (ulong) Math.Abs(a[i] - b[i]);
      return (int) s;
   }

   /// <summary>No PSADBW: Max/Min/Widen, flushed into the accumulator every 250 vectors (16-bit lanes).</summary>
   internal static unsafe int SadWiden(byte* a, byte* b, int n) {
      int i = 0;
      ulong s = 0;
      var lo = System.Runtime.Intrinsics.Vector128<ushort>.Zero;
      var hi = System.Runtime.Intrinsics.Vector128<ushort>.Zero;
      int flush = 0;

      for (; i + 16 <= n; i += 16) {
         var va = System.Runtime.Intrinsics.Vector128.Load(a + i);
         var vb = System.Runtime.Intrinsics.Vector128.Load(b + i);
         (var l, var h) = System.Runtime.Intrinsics.Vector128.Widen(System.Runtime.Intrinsics.Vector128.Max(va, vb) - System.Runtime.Intrinsics.Vector128.Min(va, vb));

         lo += l; hi += h;

         // A 16-bit lane gains at most 255 per step. After 250 steps that is 63750, which is still
         // under 65535, so flushing then keeps the lanes from overflowing.
         if (++flush == 250) { s += Widen(lo) + Widen(hi); lo = hi = System.Runtime.Intrinsics.Vector128<ushort>.Zero; flush = 0; }
      }

      s += Widen(lo) + Widen(hi);
      // The tail handles the last n % 16 bytes one at a time.
      for (; i < n; i++) s += (ulong) Math.Abs(a[i] - b[i]);
      return (int) s;
   }

   /// <summary>Cells whose difference exceeds <paramref name="limit"/>.</summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   internal static unsafe int BigDiffCount(byte* a, byte* b, int n, byte limit) =>
      System.Runtime.Intrinsics.Vector128.IsHardwareAccelerated ? BigDiffCountVector(a, b, n, limit) : BigDiffCountScalar(a, b, n, limit);

   internal static unsafe int BigDiffCountScalar(byte* a, byte* b, int n, byte limit) {
      int c = 0;
      for (int i = 0; i < n; i++) if (Math.Abs(a[i] - b[i]) > limit) c++;
      return c;
   }

   /// <summary>One mask out of a comparison per 16 bytes.</summary>
   internal static unsafe int BigDiffCountVector(byte* a, byte* b, int n, byte limit) {
      int c = 0, i = 0;
      var l = System.Runtime.Intrinsics.Vector128.Create(limit);

      for (; i + 16 <= n; i += 16) {
         var va = System.Runtime.Intrinsics.Vector128.Load(a + i);
         var vb = System.Runtime.Intrinsics.Vector128.Load(b + i);
         // This is the same unsigned absolute difference as in SadWiden.
         var d = System.Runtime.Intrinsics.Vector128.Max(va, vb) - System.Runtime.Intrinsics.Vector128.Min(va, vb);
         // GreaterThan sets a lane to all ones where the difference is above the limit. The top
         // bits become a 16-bit mask, and its popcount is the number of such lanes. A strict
         // comparison matches the scalar ">".
         c += System.Numerics.BitOperations.PopCount(System.Runtime.Intrinsics.Vector128.ExtractMostSignificantBits(System.Runtime.Intrinsics.Vector128.GreaterThan(d, l)));
      }

      for (; i < n; i++) if (Math.Abs(a[i] - b[i]) > limit) c++;
      return c;
   }
#pragma warning restore CLAP0009

   /// <summary>
   /// Widens the eight 16-bit lanes to 32 bits before summing, because eight lanes near 65535 would
   /// overflow a ushort total.
   /// </summary>
   [MethodImpl(MethodImplOptions.AggressiveInlining)]
   private static ulong Widen(System.Runtime.Intrinsics.Vector128<ushort> v) =>
      (ulong) System.Runtime.Intrinsics.Vector128.Sum(System.Runtime.Intrinsics.Vector128.WidenLower(v)) + (ulong) System.Runtime.Intrinsics.Vector128.Sum(System.Runtime.Intrinsics.Vector128.WidenUpper(v));
}
