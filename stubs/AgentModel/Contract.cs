// Stand-in for the maker's AgentModel library: the agent contracts (mailbox agents that take messages one at a time).
namespace AgentModel.Contract;

public interface IAgent
{
    string Name { get; }

    /// <summary>Queues the message; the task completes once it is queued, not once it is handled.</summary>
    Task Send(object message);

    /// <summary>Takes no more messages; the result completes when the queued ones are handled.</summary>
    StopWaiting Stop();
}

public interface IAgent<TMessage>
{
    string Name { get; }

    Task Send(TMessage message);

    StopWaiting Stop();
}

public interface IReplyAgent : IAgent
{
    /// <summary>Queues the message and completes with the reply of the ask handler registered for its type.</summary>
    Task<TResult> Ask<TResult>(object message);
}

public interface ISyncAgent : IAgent
{
    /// <summary>Queues the message without waiting (fire and forget).</summary>
    void Post(object message);
}

public interface ISyncAgent<TMessage> : IAgent<TMessage>
{
    void Post(TMessage message);
}

public sealed class StopWaiting(Task completion)
{
    /// <summary>Completes when the stopped agent has handled every message queued before Stop.</summary>
    public Task Completion { get; } = completion;
}

public sealed record LogMessage(string Text);

public enum InjectingAgentType
{
    Diagnostics,
    UpdateDiagnosticsAgent,
    ComponentValidationThrottle,
    UpdateDiagnosticService,
    StProjectAggregateService,
    DiagnosticThrottle
}

/// <summary>Names which shared agent a constructor parameter wants.</summary>
[AttributeUsage(AttributeTargets.Parameter)]
public sealed class InjectAgentAttribute(InjectingAgentType agentType) : Attribute
{
    public InjectingAgentType AgentType { get; } = agentType;
}
