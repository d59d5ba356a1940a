namespace Clap.Core.Mp4;

/// <summary>One top-level box, located rather than read.</summary>
/// <param name="Type">The box's four-character type.</param>
/// <param name="Offset">Where the box's first byte sits in the file.</param>
/// <param name="Size">Its full size, header bytes included.</param>
/// <param name="HeaderSize">The header's own size (8, or 16 behind a 64-bit size field).</param>
public readonly record struct Mp4TopBox(string Type, long Offset, long Size, int HeaderSize);
