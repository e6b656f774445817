/*
 * Throttles a message stream down to its newest message. A one-slot channel drops the older
 * message on each new write, and its drop callback restarts the countdown that the background loop
 * waits out before handling what is queued. Handler exceptions go to the error agent, and the loop
 * keeps running.
 */
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using AgentModel.Contract;

namespace StEditor.Infrastructure.Adapters;

internal sealed class MessageHandlingDelayAgent<TMessage> : IAgent<TMessage>
{
    private const int TimeStep = 100;
    private readonly ITaskDelayService _delayService;
    private readonly Channel<TMessage> _channel;
    private readonly Task _completion;
    private int _times;

    internal MessageHandlingDelayAgent(
        string name,
        Func<TMessage, Task> handle,
        IAgent<Exception> errorHandler,
        ITaskDelayService delayService,
        int delayMs = 1000,
        int capacity = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        Name = name;
        _delayService = delayService;
        // The delay is counted in 100 ms steps: delayMs 1000 gives 10 steps, 250 gives 2 (200 ms),
        // and anything below 100 is raised to one step.
        var delayTime = Math.Max(delayMs, TimeStep);
        _channel = Channel.CreateBounded<TMessage>(new BoundedChannelOptions(1)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        }, _ => SetDelayValue(delayTime));
        _completion = Task.Run(async () =>
        {
            while (await _channel.Reader.WaitToReadAsync())
            {
                await Delay();
                // _times starts at 0, so the first message is handled without waiting. Resetting
                // it here makes later messages wait the full delay, and a drop during the wait
                // restarts it.
                SetDelayValue(delayTime);
                while (_channel.Reader.TryRead(out var message))
                {
                    try
                    {
                        await handle(message);
                    }
                    catch (Exception e)
                    {
                        await errorHandler.Send(e);
                    }
                }
            }
        });
    }

    public async Task Send(TMessage message)
    {
        await _channel.Writer.WriteAsync(message);
    }

    public StopWaiting Stop()
    {
        // Completing the writer lets the loop end once the queued message is handled. StopWaiting
        // wraps that loop's task.
        _channel.Writer.TryComplete();
        return new StopWaiting(_completion);
    }

    public string Name { get; }
    
    private async Task Delay()
    {
        while (_times > 0)
        {
            await _delayService.Delay(TimeStep);
            Interlocked.Decrement(ref _times);
        }
    }

    private void SetDelayValue(int valueInMs)
    {
        Interlocked.Exchange(ref _times, valueInMs / TimeStep);
    }
}
