/*
 * Batches SourceCodeChanged messages into one SourceCodeChangesAggregated call after a delay. Send
 * queues each message in an unbounded channel. A background loop wakes on the first queued
 * message, waits out a step counter in 100 ms steps, drains everything queued so far and passes
 * the batch to handle. A message with ShouldReset zeroes that counter so the batch is sent early.
 * Handler exceptions go to errorHandler, and Stop completes the channel so the loop can finish.
 */
namespace StEditor.Infrastructure.Adapters;

using System.Threading.Channels;
using AgentModel;
using AgentModel.Contract;
using FunctionalProgramming;
using Messages;

internal sealed class SourceCodeChangesAggregator : IAgent<SourceCodeChanged>
{
    internal SourceCodeChangesAggregator(string name,
        Func<SourceCodeChangesAggregated, Task> handle,
        IAgent<Exception> errorHandler,
        ITaskDelayService delayService,
        int delayMs = 1000)
    {
        Name = name;
        _delayService = delayService;
        // Delays below one step are raised to TimeStep, and SetDelayValue then divides with
        // integer division: 1000 gives 10 steps, 250 gives 2 steps (200 ms), and 50 gives 1 step.
        var delayTime = Math.Max(delayMs, TimeStep);

        // The loop below is the only reader, and SingleWriter means Send is expected not to be
        // called concurrently.
        _channel = Channel.CreateUnbounded<SourceCodeChanged>(new UnboundedChannelOptions
        {
            SingleReader = true, SingleWriter = true
        });

        SetDelayValue(delayTime);

        _completion = Task.Run(async () =>
        {
            // The loop ends only after Stop has completed the writer and every queued message has
            // been read.
            while (await _channel.Reader.WaitToReadAsync())
            {
                // The wait starts with the first message and is not extended by later ones. The
                // counter is refilled before draining, so the next batch gets a full wait unless a
                // reset arrives.
                await Delay();
                SetDelayValue(delayTime);

                try
                {
                    // Drains every message queued up to this point into one batch. Messages
                    // written while handle runs are left for the next pass.
                    await handle(new SourceCodeChangesAggregated(ReadAll(_channel.Reader).ToFList()));
                }
                catch (Exception ex)
                {
                    // Handler failures are forwarded rather than thrown, so the loop keeps
                    // processing later batches.
                    await errorHandler.Send(ex);
                }
            }
        });
    }

    public async Task Send(SourceCodeChanged message)
    {
        await _channel.Writer.WriteAsync(message);

        // Zeroing the counter ends the pending wait after its current 100 ms step, so the queued
        // batch is flushed at once.
        if (message.ShouldReset)
        {
            SetDelayValue(0);
        }
    }

    public StopWaiting Stop()
    {
        _channel.Writer.TryComplete();
        return new StopWaiting(_completion);
    }

    public string Name { get; }

    private async Task Delay()
    {
        // Waits in 100 ms steps so that a reset from Send can cut the wait short between steps.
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

    private static IEnumerable<SourceCodeChanged> ReadAll(ChannelReader<SourceCodeChanged> reader)
    {
        while (reader.TryRead(out var item))
        {
            yield return item;
        }
    }

    private readonly Channel<SourceCodeChanged> _channel;
    private readonly Task _completion;
    private int _times;
    private const int TimeStep = 100;
    private readonly ITaskDelayService _delayService;
}
