using System.Globalization;

namespace Clap.Scroll;

/// <summary>A half-open range of columns: <see cref="LowerBound"/> inclusive, <see cref="UpperBound"/> exclusive.</summary>
public readonly record struct IntRange(int LowerBound, int UpperBound) {
   /// <summary>
   /// Bounds are not checked here; Count and IsEmpty assume UpperBound &gt;= LowerBound.
   /// </summary>
   public int Count => UpperBound - LowerBound;
   public bool IsEmpty => UpperBound == LowerBound;

   public bool Contains(int value) => value >= LowerBound && value < UpperBound;

   public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{LowerBound}..<{UpperBound}");
}
