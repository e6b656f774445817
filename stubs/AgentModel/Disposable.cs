// Stand-in for the maker's AgentModel library: IDisposable from an action.
namespace AgentModel;

public static class Disposable
{
    public static IDisposable Empty { get; } = new ActionDisposable(() => { });

    public static IDisposable Create(Action onDispose) => new ActionDisposable(onDispose);

    /// <summary>Runs the action on the first Dispose only.</summary>
    private sealed class ActionDisposable(Action onDispose) : IDisposable
    {
        private Action? _onDispose = onDispose;

        public void Dispose() => Interlocked.Exchange(ref _onDispose, null)?.Invoke();
    }
}
