using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using CGMath = Clap.Core.CGMath;

namespace Clap.Scroll;

/// <summary>Column ranges for every tile, on the same grid for every frame.</summary>
public sealed class TileLayout : IEquatable<TileLayout> {
   internal readonly IntRange[] tiles;

   public int Width { get; }
   public IReadOnlyList<IntRange> Tiles => tiles;
   public int Count => tiles.Length;

   /// <summary>The number of equal tiles, i.e. all but the ribbon at the right edge.</summary>
   public int MatchCount => tiles.Length - 1;

   /// <summary>Cuts a frame into equal tiles and a ribbon at the right edge.</summary>
   public TileLayout(int width, double scale = 2) {
      Width = width;

      // The ribbon at the right edge: 16 px per unit of scale, at least 6, at most a sixth of the width.
      int ribbon = Math.Min(Math.Max(6, (int) CGMath.Rounded(16 * scale)), width / 6);
      int inner = width - ribbon;

      // Tile count targets 48 px per unit of scale, capped at 24 and never below 1. Example: width
      // 1000 at scale 2 gives ribbon min(max(6, 32), 166) = 32, inner 968, and 968 / 96 = 10
      // tiles.
      int n = Math.Max(1, Math.Min(24, inner / Math.Max(1, (int) (48 * scale))));
      var tiles = new IntRange[n + 1];

      // Integer division spreads the remainder over the inner tiles.
      for (int t = 0; t < n; t++)
         tiles[t] = new(inner * t / n, inner * (t + 1) / n);

      // The ribbon always sits at index n, which is why MatchCount excludes the last tile.
      tiles[n] = new(inner, width);
      this.tiles = tiles;
   }

   public bool Equals(TileLayout? other) =>
      other != null && (ReferenceEquals(this, other) || Width == other.Width && tiles.AsSpan().SequenceEqual(other.tiles));
   public override bool Equals(object? obj) => Equals(obj as TileLayout);
   /// <summary>
   /// This hashes the same fields Equals compares, so equal layouts hash equally.
   /// </summary>
   public override int GetHashCode() { var h = new HashCode(); h.Add(Width); foreach (var t in tiles) h.Add(t); return h.ToHashCode(); }
   public static bool operator ==(TileLayout? a, TileLayout? b) => a is null ? b is null : a.Equals(b);
   public static bool operator !=(TileLayout? a, TileLayout? b) => !(a == b);
}
