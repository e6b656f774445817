// Stand-in for the maker's FunctionalProgramming library: the outcome of Prelude.TryCatch.
namespace FunctionalProgramming;

public sealed class TryResult<T>
{
    private readonly Task<T> _attempt;

    internal TryResult(Task<T> attempt) => _attempt = attempt;

    /// <summary>Runs the action after the attempt ends, whether it succeeded or failed.</summary>
    public TryResult<T> Finally(Action action) => new(RunFinally(action));

    public Task MatchError(Func<Exception, Task> onError) => Match(_ => Task.CompletedTask, onError);

    public async Task Match(Func<T, Task> onSuccess, Func<Exception, Task> onError)
    {
        T value;
        try
        {
            value = await _attempt;
        }
        catch (Exception ex)
        {
            await onError(ex);
            return;
        }

        await onSuccess(value);
    }

    /// <summary>Some(result) on success; on failure runs onError and gives None.</summary>
    public async Task<Option<T>> OnFailure(Func<Exception, Task> onError)
    {
        try
        {
            return new Option<T>(await _attempt);
        }
        catch (Exception ex)
        {
            await onError(ex);
            return default;
        }
    }

    private async Task<T> RunFinally(Action action)
    {
        try
        {
            return await _attempt;
        }
        finally
        {
            action();
        }
    }
}
