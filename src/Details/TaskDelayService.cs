/*
 * The delay the editor's change batching waits on.
 */
using StEditor.Infrastructure.Adapters;

namespace StEditor.Infrastructure.Details;

internal sealed class TaskDelayService : ITaskDelayService
{
    public Task Delay(int ms) => Task.Delay(ms);
}
