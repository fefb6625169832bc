/*
 * Copies a sequence into a private array and exposes it as a read-only list. Its equality and hash
 * follow the elements in order, so records holding one compare by content.
 */
using System.Collections;

namespace EllaRa.Core.Ui;

/// <summary>
/// 不可变、按内容比较的列表：放进 record 里，record 的相等就按元素逐个比较，而不是按引用。
/// </summary>
public sealed class FrozenArray<T> : IReadOnlyList<T>, IEquatable<FrozenArray<T>>
{
    private readonly T[] _items;

    public FrozenArray(IEnumerable<T> items)
    {
        // A null source becomes an empty list. Because this is a copy, later changes to the source
        // do not show through.
        _items = items?.ToArray() ?? [];
    }

    public int Count => _items.Length;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    public bool Equals(FrozenArray<T>? other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return _items.AsSpan().SequenceEqual(other._items, EqualityComparer<T>.Default);
    }

    public override bool Equals(object? obj) => obj is FrozenArray<T> other && Equals(other);

    public override int GetHashCode()
    {
        // Mixes elements in order, consistent with Equals.
        var hash = new HashCode();
        foreach (var item in _items) hash.Add(item);
        return hash.ToHashCode();
    }
}
