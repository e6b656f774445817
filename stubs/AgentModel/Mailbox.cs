// Stand-in for the maker's AgentModel library: the mailbox behind every agent it starts.
using System.Threading.Channels;
using AgentModel.Contract;
using AgentModel.Messages;

namespace AgentModel;

/// <summary>
/// Queues messages in a channel and handles them one at a time, each handler call running on the
/// given scheduler (TaskScheduler.Default when none). A handler exception goes to onError (an Ask
/// gets it as its result instead); then the next message is handled.
/// </summary>
internal class Mailbox<TMessage> : IAgent<TMessage>, ISyncAgent<TMessage>
{
    private readonly Channel<Envelope<TMessage>> _channel =
        Channel.CreateUnbounded<Envelope<TMessage>>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Func<TMessage, Task> _handle;
    private readonly Func<TMessage, Task<object?>>? _handleAsk;
    private readonly Func<Exception, Task>? _onError;
    private readonly TaskScheduler _scheduler;
    private readonly Task _completion;

    internal Mailbox(string name, Func<TMessage, Task> handle, Func<TMessage, Task<object?>>? handleAsk,
                     Func<Exception, Task>? onError, TaskScheduler? scheduler)
    {
        Name = name;
        _handle = handle;
        _handleAsk = handleAsk;
        _onError = onError;
        _scheduler = scheduler ?? TaskScheduler.Default;
        _completion = Task.Run(Run);
    }

    public string Name { get; }

    public Task Send(TMessage message) => _channel.Writer.WriteAsync(new(message, null)).AsTask();

    public void Post(TMessage message) => _channel.Writer.TryWrite(new(message, null));

    public StopWaiting Stop()
    {
        _channel.Writer.TryComplete();
        return new StopWaiting(_completion);
    }

    protected async Task<object?> Enqueue(TMessage message)
    {
        var reply = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _channel.Writer.WriteAsync(new(message, reply));
        return await reply.Task;
    }

    private async Task Run()
    {
        await foreach (var (message, reply) in _channel.Reader.ReadAllAsync())
        {
            try
            {
                if (reply is null)
                {
                    await OnScheduler(() => _handle(message));
                }
                else
                {
                    reply.SetResult(await OnScheduler(() => _handleAsk!(message)));
                }
            }
            catch (Exception ex) when (reply is not null)
            {
                reply.SetException(ex);
            }
            catch (Exception ex) when (_onError is not null)
            {
                await _onError(ex);
            }
            catch (Exception)
            {
                // No error handler was given: the message is dropped and the loop goes on.
            }
        }
    }

    private Task<T> OnScheduler<T>(Func<Task<T>> work)
        => Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.DenyChildAttach, _scheduler).Unwrap();

    private Task OnScheduler(Func<Task> work)
        => Task.Factory.StartNew(work, CancellationToken.None, TaskCreationOptions.DenyChildAttach, _scheduler).Unwrap();
}

internal sealed class Mailbox(string name, Func<object, Task> handle, Func<object, Task<object?>>? handleAsk,
                              Func<Exception, Task>? onError, TaskScheduler? scheduler)
    : Mailbox<object>(name, handle, handleAsk, onError, scheduler), IReplyAgent, ISyncAgent
{
    public async Task<TResult> Ask<TResult>(object message) => (TResult)(await Enqueue(message))!;
}
