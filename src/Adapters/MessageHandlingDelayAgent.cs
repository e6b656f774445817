/*
 * Runs a message handler on one background loop after a debounce delay. Messages go into a bounded
 * channel that keeps only the newest ones. Whenever a full channel drops its oldest item, the
 * countdown restarts, so handling waits until input has been quiet for the whole delay. The loop
 * then drains and handles everything queued and passes handler exceptions to the error agent. Stop
 * completes the writer, so the loop ends once the queue is empty.
 */
using System.Threading.Channels;
using AgentModel.Contract;

namespace StEditor.Infrastructure.Adapters;

internal sealed class MessageHandlingDelayAgent<TMessage> : IAgent<TMessage>
{
    private readonly Channel<TMessage> _channel;
    private readonly Task _completion;
    private readonly ITaskDelayService _delayService;
    private int _times;

    internal MessageHandlingDelayAgent(string name, Func<TMessage, Task> handle, IAgent<Exception> errorHandler, ITaskDelayService delayService, int delayMs = 1000, int capacity = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        Name = name;
        _delayService = delayService;

        // Sets a floor of one step, so a delayMs of 50 becomes 100.
        var delayTime = Math.Max(delayMs, TimeStep);

        _channel = Channel.CreateBounded<TMessage>(
            new BoundedChannelOptions(capacity)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true
            },
            _ =>
            {
                SetDelayValue(delayTime);
            }
        );

        _completion = Task.Run(
            async () =>
            {
                while (await _channel.Reader.WaitToReadAsync())
                {
                    // _times starts at zero, so the first message after start is handled at once,
                    // and later ones wait the full delay.
                    await Delay();

                    SetDelayValue(delayTime);

                    while (_channel.Reader.TryRead(out var message))
                        try
                        {
                            await handle(message);
                        }
                        catch (Exception ex)
                        {
                            await errorHandler.Send(ex);
                        }
                }
            }
        );
    }

    private const int TimeStep = 100;

    public string Name { get; }

    public async Task Send(TMessage message) => await _channel.Writer.WriteAsync(message);

    public StopWaiting Stop()
    {
        _channel.Writer.TryComplete();
        return new StopWaiting(_completion);
    }

    private async Task Delay()
    {
        while (_times > 0)
        {
            await _delayService.Delay(TimeStep);
            Interlocked.Decrement(ref _times);
        }
    }

    /// <summary>
    /// Uses integer division: 1000 ms gives 10 steps, and 250 ms gives 2 steps, which is 200 ms.
    /// </summary>
    private void SetDelayValue(int valueInMs) => Interlocked.Exchange(ref _times, valueInMs / TimeStep);
}
