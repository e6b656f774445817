// Stand-in for the maker's AgentModel library: routes each message to the handler registered for its type.
namespace AgentModel;

/// <summary>
/// A handler registered for a type also takes messages of derived types and implementers (an
/// exact match wins). Messages with no handler are ignored; an Ask with no ask handler fails.
/// </summary>
public sealed class MessageRegistrator(string name)
{
    private readonly Dictionary<Type, Func<object, Task>> _handlers = [];
    private readonly Dictionary<Type, Func<object, Task<object?>>> _askHandlers = [];

    public void RegisterHandler<T>(Action<T> handler)
        => _handlers[typeof(T)] = message =>
        {
            handler((T)message);
            return Task.CompletedTask;
        };

    public void RegisterHandler<T>(Func<T, Task> handler) => _handlers[typeof(T)] = message => handler((T)message);

    public void RegisterAskHandler<TMessage, TReply>(Func<TMessage, TReply> handler)
        => _askHandlers[typeof(TMessage)] = message => Task.FromResult<object?>(handler((TMessage)message));

    public Task Handle(object message) => Find(_handlers, message)?.Invoke(message) ?? Task.CompletedTask;

    public Task<object?> HandleAsk(object message)
        => Find(_askHandlers, message)?.Invoke(message)
           ?? throw new NotSupportedException($"{name} has no ask handler for {message.GetType().Name}.");

    private static THandler? Find<THandler>(Dictionary<Type, THandler> handlers, object message) where THandler : class
        => handlers.GetValueOrDefault(message.GetType())
           ?? handlers.FirstOrDefault(pair => pair.Key.IsInstanceOfType(message)).Value;
}
