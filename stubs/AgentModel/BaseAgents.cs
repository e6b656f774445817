// Stand-in for the maker's AgentModel library: base classes for agents that register one handler per message type.
using AgentModel.Contract;

namespace AgentModel;

/// <summary>An agent with its own mailbox; subclasses register handlers in their constructor.</summary>
public abstract class BaseAgent<TMessage> : IAgent<TMessage>
{
    private protected readonly MessageRegistrator Registrator;
    private protected readonly IReplyAgent Mailbox;

    protected BaseAgent(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent)
        : this(errorHandler, logAgent, null)
    {
    }

    private protected BaseAgent(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent, TaskScheduler? scheduler)
    {
        var name = Agent.NameFromType(this);
        Registrator = new MessageRegistrator(name);
        Mailbox = Agent.Start(name, Registrator.Handle, Registrator.HandleAsk, errorHandler.Send, logAgent, scheduler, false);
    }

    public string Name => Mailbox.Name;

    public Task Send(TMessage message) => Mailbox.Send(message!);

    public StopWaiting Stop() => Mailbox.Stop();

    protected void RegisterHandler<T>(Func<T, Task> handler) => Registrator.RegisterHandler(handler);
}

public abstract class BaseAgent(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent)
    : BaseAgent<object>(errorHandler, logAgent), IAgent;
