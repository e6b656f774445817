// Stand-in for the maker's FunctionalProgramming library: an immutable singly linked list.
using System.Collections;
using System.Runtime.CompilerServices;

namespace FunctionalProgramming;

[CollectionBuilder(typeof(FList), nameof(FList.CreateRange))]
public sealed class FList<T> : IEnumerable<T>
{
    private readonly T _head;
    private readonly FList<T>? _tail;

    private FList(T head, FList<T>? tail)
    {
        _head = head;
        _tail = tail;
    }

    public static FList<T> Empty { get; } = new(default!, null);

    public bool IsEmpty => _tail is null;

    public FList<T> AddFirst(T item) => new(item, this);

    /// <summary>Instance Select, so mapping an FList gives an FList (it wins over LINQ's).</summary>
    public FList<TResult> Select<TResult>(Func<T, TResult> selector)
        => FList.CreateRange<TResult>(Enumerable.Select(this, selector).ToArray());

    public IEnumerator<T> GetEnumerator()
    {
        for (var node = this; !node.IsEmpty; node = node._tail!)
        {
            yield return node._head;
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class FList
{
    public static FList<T> CreateRange<T>(params ReadOnlySpan<T> items)
    {
        var list = FList<T>.Empty;
        for (var i = items.Length - 1; i >= 0; i--)
        {
            list = list.AddFirst(items[i]);
        }

        return list;
    }
}
