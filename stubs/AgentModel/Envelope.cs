// Stand-in for the maker's AgentModel library: a message as it waits in an agent's mailbox.
namespace AgentModel.Messages;

/// <summary>A queued message; Reply is set for an Ask and receives the answer.</summary>
internal readonly record struct Envelope<TMessage>(TMessage Message, TaskCompletionSource<object?>? Reply);
