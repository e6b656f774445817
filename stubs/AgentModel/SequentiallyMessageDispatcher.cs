// Stand-in for the maker's AgentModel library: the sequential dispatcher of view messages, one message at a time, in order.
namespace AgentModel.Contract;

public interface ISequentiallyMessageDispatcher
{
    /// <summary>A later registration of the same type replaces the earlier one.</summary>
    void RegisterHandler<T>(Func<T, Task> handler);

    /// <summary>Runs the message's handler after all messages sent before it; ends when that handler ends.</summary>
    Task Send(object message);
}

public sealed class SequentiallyMessageDispatcher : ISequentiallyMessageDispatcher
{
    private readonly Lock _gate = new();
    private readonly Dictionary<Type, Func<object, Task>> _handlers = [];
    private Task _last = Task.CompletedTask;

    public void RegisterHandler<T>(Func<T, Task> handler)
    {
        lock (_gate)
            _handlers[typeof(T)] = message => handler((T)message);
    }

    public Task Send(object message)
    {
        lock (_gate)
        {
            if (!_handlers.TryGetValue(message.GetType(), out var handle))
                return Task.FromException(new InvalidOperationException($"No handler for {message.GetType().Name}"));
            var current = RunAfter(_last, handle, message);
            _last = current.ContinueWith(_ => { }, TaskScheduler.Default);
            return current;
        }
    }

    private static async Task RunAfter(Task previous, Func<object, Task> handle, object message)
    {
        await previous;
        await handle(message);
    }
}
