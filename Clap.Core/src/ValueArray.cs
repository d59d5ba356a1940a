using System.Collections;
using System.Runtime.CompilerServices;

namespace Clap.Core;

/// <summary>
/// An immutable array with value semantics (a Swift array): two arrays are equal when their items
/// are, so records holding one compare by content. The default value is the empty array.
/// </summary>
[CollectionBuilder(typeof(ValueArray), nameof(ValueArray.Create))]
public readonly struct ValueArray<T> : IReadOnlyList<T>, IEquatable<ValueArray<T>>
{
    private readonly T[]? _items;

    private ValueArray(T[] items) => _items = items;

    public static ValueArray<T> Empty => default;

    /// <summary>Takes the array without copying it: the caller must not change it afterwards.</summary>
    public static ValueArray<T> Own(T[] items) => new(items);

    public int Count => _items?.Length ?? 0;
    public int Length => Count;
    public bool IsEmpty => Count == 0;
    public T this[int index] => (_items ?? [])[index];

    public T[] ToArray() => _items is null ? [] : (T[])_items.Clone();

    // Changes give a new array, as with ImmutableArray; this one is left as it was.
    public ValueArray<T> Add(T item) => new([.. this, item]);
    public ValueArray<T> AddRange(IEnumerable<T> items) => new([.. this, .. items]);
    public ValueArray<T> Insert(int index, T item) { var list = new List<T>(this); list.Insert(index, item); return new([.. list]); }
    public ValueArray<T> RemoveAt(int index) { var list = new List<T>(this); list.RemoveAt(index); return new([.. list]); }
    public ValueArray<T> SetItem(int index, T item) { var copy = ToArray(); copy[index] = item; return new(copy); }
    /// <summary>The first item that matches, changed; the array as it is when none matches.</summary>
    public ValueArray<T> ReplaceFirst(Func<T, bool> match, Func<T, T> change)
    {
        for (var i = 0; i < Count; i++)
            if (match(_items![i])) return SetItem(i, change(_items[i]));
        return this;
    }

    public static implicit operator ValueArray<T>(T[] items) => new((T[])items.Clone());
    public static implicit operator ValueArray<T>(List<T> items) => new([.. items]);

    public bool Equals(ValueArray<T> other)
    {
        if (Count != other.Count) return false;
        var eq = EqualityComparer<T>.Default;
        for (var i = 0; i < Count; i++)
            if (!eq.Equals(_items![i], other._items![i])) return false;
        return true;
    }

    public override bool Equals(object? obj) => obj is ValueArray<T> other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        for (var i = 0; i < Count; i++) hash.Add(_items![i]);
        return hash.ToHashCode();
    }

    public static bool operator ==(ValueArray<T> left, ValueArray<T> right) => left.Equals(right);
    public static bool operator !=(ValueArray<T> left, ValueArray<T> right) => !left.Equals(right);

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? [])).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override string ToString() => "[" + string.Join(", ", this) + "]";
}

public static class ValueArray
{
    public static ValueArray<T> Create<T>(params ReadOnlySpan<T> items) => ValueArray<T>.Own(items.ToArray());

    public static ValueArray<T> ToValueArray<T>(this IEnumerable<T> items) => ValueArray<T>.Own(items.ToArray());
}
