// Stand-in for the maker's FunctionalProgramming library: sequencing on Task (the next step runs only if the task succeeded).
namespace FunctionalProgramming;

public static class TaskExtensions
{
    public static async Task Then(this Task task, Action next)
    {
        await task;
        next();
    }

    public static async Task<T> Then<T>(this Task task, Func<T> next)
    {
        await task;
        return next();
    }

    public static async Task Then(this Task task, Func<Task> next)
    {
        await task;
        await next();
    }

    /// <summary>Keeps a lambda that returns Task&lt;T&gt; from being taken as Func&lt;T&gt; (which would not wait for it).</summary>
    public static async Task<T> Then<T>(this Task task, Func<Task<T>> next)
    {
        await task;
        return await next();
    }
}
