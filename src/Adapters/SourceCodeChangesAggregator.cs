/*
 * Collects editor change messages and hands them on in batches. A background loop waits for the
 * first queued change, sleeps for the configured delay in 100 ms steps, then drains everything
 * queued meanwhile into one SourceCodeChangesAggregated call. A message marked ShouldReset zeroes
 * the remaining steps, so its batch goes out at the next step.
 */
using System.Collections;
using AgentModel.Contract;
using FunctionalProgramming;
using StEditor.Infrastructure.Adapters.Messages;
using SourceCodeChanged = StEditor.Infrastructure.Adapters.Messages.SourceCodeChangesAggregator.SourceCodeChanged;
using Channels = System.Threading.Channels;
using StEditorPresenter = StEditor.Infrastructure.Adapters.Messages.StEditorPresenter;

namespace StEditor.Infrastructure.Adapters;

/// <summary>
/// This <see cref="IAgent{TMessage}"/> works by aggregating messages from the
/// source code editor taking into account the typing speed to emit a group.
/// </summary>
internal sealed class SourceCodeChangesAggregator : IAgent<SourceCodeChanged>
{
    private readonly Channels.Channel<SourceCodeChanged> _channel;
    private readonly Task _completion;
    /// <summary>
    /// Remaining 100 ms steps before the current batch is sent; written by Send on the caller's
    /// thread and counted down by the loop.
    /// </summary>
    private int _times;
    private const int TimeStep = 100;
    private readonly ITaskDelayService _delayService;

    internal SourceCodeChangesAggregator(string name,
                                         Func<StEditorPresenter.SourceCodeChangesAggregated, Task> handle,
                                         IAgent<Exception> errorHandler,
                                         ITaskDelayService delayService,
                                         int delayMs = 1000)
    {
        Name = name;
        _delayService = delayService;
        // Clamped to at least one step: 50 ms becomes 100 ms, and 1050 ms gives 10 steps because
        // SetDelayValue divides as integers.
        var delayTime = Math.Max(delayMs, TimeStep);

        _channel = Channels.Channel.CreateUnbounded<SourceCodeChanged>(new Channels.UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true
        });
        SetDelayValue(delayTime);

        _completion = Task.Run(async () =>
        {
            while (await _channel.Reader.WaitToReadAsync())
            {
                await Delay();
                // Re-armed before handling, so the next batch waits the full delay even if the
                // previous one was cut short by a reset.
                SetDelayValue(delayTime);

                try
                {
                    await handle(new StEditorPresenter.SourceCodeChangesAggregated(ReadAll(_channel.Reader).ToFList()));
                }
                catch (Exception e)
                {
                    // Handler errors are reported and the loop keeps running, so one failed batch
                    // does not stop later ones.
                    await errorHandler.Send(e);
                }
            }
        });
    }

    private static IEnumerable<SourceCodeChanged>
        ReadAll(Channels.ChannelReader<SourceCodeChanged> reader)
    {
        while (reader.TryRead(out var changed))
        {
            yield return changed;
        }
    }

    public async Task Send(SourceCodeChanged message)
    {
        await _channel.Writer.WriteAsync(message);
        if (message.ShouldReset)
        {
            SetDelayValue(0);
        }
    }

    public StopWaiting Stop()
    {
        // The loop still handles messages already queued, then WaitToReadAsync returns false and
        // the loop ends; the returned value wraps that loop's task.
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

    private void SetDelayValue(int valueInMs) => Interlocked.Exchange(ref _times,
                                                                      valueInMs / TimeStep);
}
