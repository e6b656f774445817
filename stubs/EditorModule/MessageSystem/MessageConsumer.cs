// Stand-in for the host IDE's message system: a plug-in's receiver of host commands and events.
using UniformResourceName;

namespace EditorModule.MessageSystem;

public abstract class MessageConsumer(Func<Exception, Task> onError)
{
    private readonly Dictionary<Type, Func<object, Task>> _handlers = [];

    /// <summary>The plug-in the host addresses this consumer's commands to.</summary>
    public abstract Urn PluginUrn { get; }

    /// <summary>A later registration of the same type replaces the earlier one.</summary>
    protected void RegisterCommandHandler<T>(Func<T, Task> handler) where T : ReturnAddressCommand =>
        _handlers[typeof(T)] = message => handler((T)message);

    protected void RegisterEventHandler<T>(Func<T, Task> handler) =>
        _handlers[typeof(T)] = message => handler((T)message);

    /// <summary>
    /// The host's entry: runs the handler registered for the message's type. A command without a
    /// handler and a failing handler go to onError; an event nobody here registered is ignored.
    /// </summary>
    public async Task Consume(object message)
    {
        if (!_handlers.TryGetValue(message.GetType(), out var handle))
        {
            if (message is ReturnAddressCommand)
                await onError(new NotSupportedException($"{GetType().Name} has no handler for {message.GetType().Name}"));
            return;
        }

        try
        {
            await handle(message);
        }
        catch (Exception ex)
        {
            await onError(ex);
        }
    }
}
