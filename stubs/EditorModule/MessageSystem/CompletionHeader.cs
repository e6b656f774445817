// Stand-in for the host IDE's message system: the header a forwarded work uses to confirm that it ended.
namespace EditorModule.MessageSystem;

public sealed class CompletionHeader
{
    private readonly TaskCompletionSource _confirmed = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes once the work has called <see cref="Confirm"/>.</summary>
    public Task Completion => _confirmed.Task;

    public void Confirm() => _confirmed.TrySetResult();
}
