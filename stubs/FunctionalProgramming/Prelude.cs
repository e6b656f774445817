// Stand-in for the maker's FunctionalProgramming library: the entry points used directly or through `using static`.
namespace FunctionalProgramming;

public static class Prelude
{
    public static OptionNone None => default;

    public static Option<Unit> Some() => new(Unit.Default);

    /// <summary>Plain static (not an extension) so `using static` callers can write Some(x).</summary>
    public static Option<T> Some<T>(T value) => new(value);

    /// <summary>Starts the action at once; the result holds its outcome, success or exception.</summary>
    public static TryResult<Unit> TryCatch(Func<Task> action) => new(Run(action));

    public static TryResult<T> TryCatch<T>(Func<Task<T>> action) => new(Run(action));

    // Async so that an exception thrown before the first await also lands in the task.
    private static async Task<Unit> Run(Func<Task> action)
    {
        await action();
        return Unit.Default;
    }

    private static async Task<T> Run<T>(Func<Task<T>> action) => await action();
}
