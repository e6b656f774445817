// Test helper: an agent / host event handler that records what it is sent.
using System.Collections.Concurrent;
using AgentModel.Contract;
using EditorModule.MessageSystem;

namespace StEditor.Tests;

internal sealed class Recorder<T> : IAgent<T>, IEventHandler
{
    public ConcurrentQueue<object> Messages { get; } = new();

    public string Name => "Recorder";

    public Task Send(T message) => Send((object)message!);

    public Task Send(object message)
    {
        Messages.Enqueue(message);
        return Task.CompletedTask;
    }

    public StopWaiting Stop() => new(Task.CompletedTask);

    public IEnumerable<TItem> Of<TItem>() => Messages.OfType<TItem>();
}
