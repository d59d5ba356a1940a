using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// A whole document: its items, viewport, tool, stored styles and export options. Decoded
/// through <c>ScratchJson</c> rather than the serializer's defaults.
/// </summary>
[JsonConverter(typeof(ScratchDocumentJsonConverter))]
public partial struct ScratchDocument : IEquatable<ScratchDocument>
{
    public sealed partial class NewerVersionException : Exception
    {
        /// <summary>
        /// Chains to the message constructor with the bare number 2; that overload is the one
        /// taking the text, not the version.
        /// </summary>
        public NewerVersionException() : this(2) { }
        public NewerVersionException(string message) : base(message) { }
        public NewerVersionException(string message, Exception inner) : base(message, inner) { }

        /// <summary>
        /// The version the newer file names; 0 when the exception was made without one.
        /// </summary>
        public int Version { get; }
    }

    /// <summary>
    /// A freshly built document takes this version.
    /// </summary>
    public const int CurrentVersion = 1;

    public int Version;

    public ImmutableArray<ScratchItem> Items;
    public ScratchViewport Viewport;
    public string Tool;

    /// <summary>
    /// The stored named/custom styles from the file.
    /// </summary>
    public ImmutableDictionary<string, ScratchStyle> Styles;

    public ScratchExportOptions Export;

    /// <summary>
    /// The distinct asset ids the items reference, compared ordinally.
    /// </summary>
    public readonly HashSet<string> Assets
      => Items
        .Where(i => i.Asset != null)
        .Select(i => i.Asset!)
        .ToHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Gives the same defaults a file's missing parts would: no items, origin viewport at zoom 1,
    /// the pen tool, no styles and default export options.
    /// </summary>
    public ScratchDocument()
    {
        Version = CurrentVersion;
        Items = [];
        Viewport = new ScratchViewport();
        Tool = "pen";
        Styles = ImmutableDictionary<string, ScratchStyle>.Empty;
        Export = new ScratchExportOptions();
    }

    public static ScratchDocument Decode(ReadOnlyMemory<byte> utf8)
    {
        // The parsed document is disposed on return, so FromJson must copy out everything it keeps
        // from the root element.
        using var doc = ScratchJson.Parse(utf8);
        return ScratchDocumentJsonConverter.FromJson(doc.RootElement);
    }

    /// <summary>
    /// A document from its JSON text, read as UTF-8.
    /// </summary>
    public static ScratchDocument Decode(string json)
      => Decode(System.Text.Encoding.UTF8.GetBytes(json));

    public readonly bool Equals(ScratchDocument other)
    {
        // Items are compared in order, so the same items in a different order are not equal.
        if (Version != other.Version
          || Viewport != other.Viewport
          || Tool != other.Tool
          || Export != other.Export
          || !Items.AsSpan().SequenceEqual(other.Items.AsSpan()))
        {
            return false;
        }

        // With equal counts, finding every key of this map in the other with an equal style proves
        // the two maps equal.
        if (Styles.Count != other.Styles.Count)
        {
            return false;
        }

        foreach (var (name, style) in Styles)
        {
            if (!other.Styles.TryGetValue(name, out var theirStyle) || theirStyle != style)
            {
                return false;
            }
        }

        return true;
    }

    public override readonly bool Equals(object? obj)
      => obj is ScratchDocument doc && Equals(doc);

    /// <summary>
    /// Uses only the item and style counts, so it stays consistent with Equals, which compares
    /// their contents.
    /// </summary>
    public override readonly int GetHashCode()
      => HashCode.Combine(Version, Items.Length, Viewport, Tool, Styles.Count, Export);

    public static bool operator ==(ScratchDocument a, ScratchDocument b) => a.Equals(b);
    public static bool operator !=(ScratchDocument a, ScratchDocument b) => !a.Equals(b);
}
