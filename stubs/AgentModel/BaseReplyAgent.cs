// Stand-in for the maker's AgentModel library: base class for agents that also answer Ask.
using AgentModel.Contract;

namespace AgentModel.Implementations;

/// <summary>An agent that also answers Ask through ask handlers; its handlers run on the given scheduler.</summary>
public abstract class BaseReplyAgent(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent, TaskScheduler scheduler)
    : BaseAgent<object>(errorHandler, logAgent, scheduler), IReplyAgent
{
    protected IReplyAgent Self => Mailbox;

    public Task<TResult> Ask<TResult>(object message) => Mailbox.Ask<TResult>(message);

    protected void RegisterHandler<T>(Action<T> handler) => Registrator.RegisterHandler(handler);

    protected void RegisterAskHandler<TMessage, TReply>(Func<TMessage, TReply> handler)
        => Registrator.RegisterAskHandler(handler);
}
