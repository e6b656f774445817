// Stand-in for the maker's FunctionalProgramming library: the operations on Option<T> (sync and on Task<Option<T>>).
namespace FunctionalProgramming;

public static class OptionExtensions
{
    public static Option<T> AsOption<T>(this T? value) => new(value!);

    public static Option<T> Some<T>(this T value) => new(value);

    public static Option<TResult> Map<T, TResult>(this Option<T> option, Func<T, TResult> map)
        => option.IsSome ? new Option<TResult>(map(option.Value)) : default;

    public static Option<TResult> Bind<T, TResult>(this Option<T> option, Func<T, Option<TResult>> bind)
        => option.IsSome ? bind(option.Value) : default;

    public static Option<T> Where<T>(this Option<T> option, Func<T, bool> predicate)
        => option.IsSome && predicate(option.Value) ? option : default;

    public static async Task<Option<T>> Where<T>(this Task<Option<T>> option, Func<T, bool> predicate)
        => (await option).Where(predicate);

    /// <summary>Runs the action on a value and gives back the same option.</summary>
    public static Option<T> Tap<T>(this Option<T> option, Action<T> action)
    {
        if (option.IsSome)
        {
            action(option.Value);
        }

        return option;
    }

    public static async Task<Option<T>> Tap<T>(this Option<T> option, Func<T, Task> action)
    {
        if (option.IsSome)
        {
            await action(option.Value);
        }

        return option;
    }

    public static async Task<Option<T>> Tap<T>(this Task<Option<T>> option, Action<T> action)
        => (await option).Tap(action);

    public static async Task<Option<T>> Tap<T>(this Task<Option<T>> option, Func<T, Task> action)
        => await (await option).Tap(action);

    public static Option<T> If<T>(this Option<T> option, Func<T, bool> predicate, Action<T> action)
    {
        if (option.IsSome && predicate(option.Value))
        {
            action(option.Value);
        }

        return option;
    }

    public static Option<T> IfNone<T>(this Option<T> option, Action action)
    {
        if (!option.IsSome)
        {
            action();
        }

        return option;
    }

    public static TResult Match<T, TResult>(this Option<T> option, Func<T, TResult> some, Func<TResult> none)
        => option.IsSome ? some(option.Value) : none();

    public static void Match<T>(this Option<T> option, Action<T> some, Action none)
    {
        if (option.IsSome)
        {
            some(option.Value);
        }
        else
        {
            none();
        }
    }

    /// <summary>Runs the action whether the option holds a value or not.</summary>
    public static void MatchAll<T>(this Option<T> option, Action action) => action();

    public static void MatchAll(this Option<Unit> option, Action<Unit> action) => action(Unit.Default);

    public static async Task MatchAll<T>(this Task<Option<T>> option, Action action)
    {
        await option;
        action();
    }

    public static T GetOrElse<T>(this Option<T> option, Func<T> orElse) => option.IsSome ? option.Value : orElse();

    /// <summary>The value; throws InvalidOperationException on None.</summary>
    public static T Unwrap<T>(this Option<T> option) => option.Value;

    public static void Ignore<T>(this Option<T> option)
    {
    }

    public static Task Ignore<T>(this Task<Option<T>> option) => option;
}
