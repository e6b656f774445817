// Stand-in for the maker's FunctionalProgramming library: sequence helpers.
namespace FunctionalProgramming;

public static class EnumerableExtensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }

    public static FList<T> ToFList<T>(this IEnumerable<T> source) => FList.CreateRange<T>(source.ToArray());

    /// <summary>Maps every item and keeps only the Some results, in order.</summary>
    public static FList<TResult> Choose<T, TResult>(this IEnumerable<T> source, Func<T, Option<TResult>> chooser)
        => FList.CreateRange<TResult>(source.Select(chooser).Where(option => option.IsSome).Select(option => option.Value).ToArray());
}
