// Stand-in for the maker's AgentModel library: a saga that runs named steps in order.
using AgentModel.Contract;

namespace AgentModel.Implementations.Saga;

public interface IOrchestrator
{
    /// <summary>Runs the first step; completes when the saga has completed or failed.</summary>
    Task Start();
}

/// <summary>
/// Steps run in the order they were added. A step moves the saga on by calling ContinueSaga
/// (directly or from a callback); after the last step OnSagaCompleted runs. A step that throws or
/// faults ends the saga: the exception is logged and OnSagaFailed runs. Pivoting and repeatable
/// steps are run the same way (nothing is retried).
/// </summary>
public abstract class Orchestrator : IOrchestrator
{
    private readonly IAgent<LogMessage> _logAgent;
    private readonly List<(string Name, Func<Task> Run)> _steps = [];
    private readonly TaskCompletionSource _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _next;

    protected Orchestrator(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent) => _logAgent = logAgent;

    public Task Start()
    {
        _ = ContinueSaga();
        return _finished.Task;
    }

    protected void AddPivotingStep(string name, Func<Task> step) => _steps.Add((name, step));

    protected void AddRepeatableStep(string name, Func<Task> step) => _steps.Add((name, step));

    /// <summary>Runs the next step, or OnSagaCompleted after the last one. Never faults.</summary>
    protected async Task ContinueSaga()
    {
        if (_next == _steps.Count)
        {
            await Finish(OnSagaCompleted);
            return;
        }

        var (name, run) = _steps[_next++];
        try
        {
            await run();
        }
        catch (Exception ex)
        {
            await _logAgent.Send(new LogMessage($"{GetType().Name}: step {name} failed: {ex}"));
            await Finish(OnSagaFailed);
        }
    }

    protected virtual Task OnSagaCompleted() => Task.CompletedTask;

    protected virtual Task OnSagaFailed() => Task.CompletedTask;

    private async Task Finish(Func<Task> last)
    {
        try
        {
            await last();
            _finished.TrySetResult();
        }
        catch (Exception ex)
        {
            _finished.TrySetException(ex);
        }
    }
}
