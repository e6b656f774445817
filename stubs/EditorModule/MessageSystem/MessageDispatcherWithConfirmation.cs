// Stand-in for the host IDE's message system: runs forwarded work, one work at a time per component.
namespace EditorModule.MessageSystem;

public interface IMessageDispatcherWithConfirmation
{
    /// <summary>Runs the work after earlier work on the same components; ends when the work's task ends.</summary>
    Task Forward(Func<Task> work, params Guid[] componentUIds);

    /// <summary>Same, but the work gets a header and has ended only once it called <see cref="CompletionHeader.Confirm"/>.</summary>
    Task Forward(Func<CompletionHeader, Task> work, params Guid[] componentUIds);
}

public sealed class MessageDispatcherWithConfirmation : IMessageDispatcherWithConfirmation
{
    private readonly Lock _gate = new();
    private readonly Dictionary<Guid, Task> _lastWorkByComponent = [];

    public Task Forward(Func<Task> work, params Guid[] componentUIds) =>
        Enqueue(work, componentUIds);

    public Task Forward(Func<CompletionHeader, Task> work, params Guid[] componentUIds) =>
        Enqueue(async () =>
                {
                    var header = new CompletionHeader();
                    await work(header);
                    await header.Completion;
                },
                componentUIds);

    private Task Enqueue(Func<Task> work, Guid[] componentUIds)
    {
        lock (_gate)
        {
            var previous = Task.WhenAll(componentUIds.Select(id => _lastWorkByComponent.GetValueOrDefault(id, Task.CompletedTask)));
            var current = RunAfter(previous, work);
            // The next work waits for this one to end, whether it succeeded or failed.
            var ended = current.ContinueWith(_ => { }, TaskScheduler.Default);
            foreach (var id in componentUIds)
                _lastWorkByComponent[id] = ended;
            return current;
        }
    }

    private static async Task RunAfter(Task previous, Func<Task> work)
    {
        await previous;
        await work();
    }
}
