// Stand-in for the maker's AgentModel library: starting agents and naming them.
using AgentModel.Contract;

namespace AgentModel;

/// <remarks>
/// The logAgent and flag parameters are accepted because callers pass them; every caller passes
/// null/default and false, and they change nothing here.
/// </remarks>
public static class Agent
{
    public static string NameFromType<T>() => typeof(T).Name;

    public static string NameFromType(object instance) => instance.GetType().Name;

    public static string NameAsChild<T>(string childName) => $"{NameFromType<T>()}/{childName}";

    public static IReplyAgent Start(string name, Func<object, Task> handle, Func<object, Task<object?>> handleAsk,
                                    Func<Exception, Task>? onError, IAgent<LogMessage>? logAgent,
                                    TaskScheduler? scheduler, bool flag)
        => new Mailbox(name, handle, handleAsk, onError, scheduler);

    public static IAgent Start(string name, Func<object, Task> handle, Func<Exception, Task>? onError,
                               IAgent<LogMessage>? logAgent, TaskScheduler? scheduler, bool flag)
        => new Mailbox(name, handle, null, onError, scheduler);

    public static IAgent<T> Start<T>(string name, Func<T, Task> handle, Func<Exception, Task>? onError,
                                     IAgent<LogMessage>? logAgent, TaskScheduler? scheduler)
        => new Mailbox<T>(name, handle, null, onError, scheduler);

    /// <summary>An agent whose Post hands the message to handle at once, without waiting for it: the caller's
    /// handle (another agent's Send) has queued it before Post returns, so it keeps its order with later sends.</summary>
    public static ISyncAgent StartSync(string name, Func<object, Task> handle, Func<Exception, Task>? onError,
                                       IAgent<LogMessage>? logAgent, TaskScheduler? scheduler, bool flag)
        => new SyncAgent(name, handle, onError);
}

internal sealed class SyncAgent(string name, Func<object, Task> handle, Func<Exception, Task>? onError) : ISyncAgent
{
    public string Name => name;

    public void Post(object message) => _ = Send(message);

    public async Task Send(object message)
    {
        try
        {
            await handle(message);
        }
        catch (Exception ex) when (onError is not null)
        {
            await onError(ex);
        }
    }

    public StopWaiting Stop() => new(Task.CompletedTask);
}
