/*
 * Tests that the source-code aggregator gathers edits into batches. The delay it is given only
 * returns when the test releases a step, so the timing is set by the test and not by the clock.
 * SteppedDelay counts the callers inside Delay. Each test waits until the aggregator is waiting
 * there, then sends the next message, releases steps and polls until the handler has collected a
 * batch.
 */
using AgentModel.Contract;
using StEditor.Infrastructure.Adapters;
using StEditor.Infrastructure.Adapters.Messages.StEditorPresenter;
using SourceCodeChanged = StEditor.Infrastructure.Adapters.Messages.SourceCodeChangesAggregator.SourceCodeChanged;

namespace StEditor.Tests;

public class SourceCodeChangesAggregatorTests
{
    /// <summary>A delay that waits for the test to release each 100 ms step.</summary>
    private sealed class SteppedDelay : ITaskDelayService
    {
        public SemaphoreSlim Steps { get; } = new(0);
        /// <summary>
        /// A public field rather than a property, so Interlocked can update it by reference; the
        /// test polls it to learn when the aggregator is inside its delay.
        /// </summary>
        public int Waiting;

        public async Task Delay(int ms)
        {
            Interlocked.Increment(ref Waiting);
            await Steps.WaitAsync();
            Interlocked.Decrement(ref Waiting);
        }
    }

    [Fact]
    public async Task Edits_within_the_delay_arrive_as_one_batch()
    {
        var delay = new SteppedDelay();
        var batches = new List<SourceCodeChangesAggregated>();
        // The handler may run on the aggregator's own thread, so adds to the shared list are
        // locked.
        var aggregator = new SourceCodeChangesAggregator("a", b => { lock (batches) batches.Add(b); return Task.CompletedTask; },
                                                         new Recorder<Exception>(), delay, 300);

        await aggregator.Send(SourceCodeChanged.AsChanged(1, 1, 0, 0, "a"));
        // Sending the second edit only after the delay has begun ensures it falls inside the first
        // edit's window.
        await TestHost.Until(() => delay.Waiting == 1);
        await aggregator.Send(SourceCodeChanged.AsChanged(1, 1, 1, 1, "b"));
        // Three releases match the 300 given to the constructor, at one release per 100 ms step.
        delay.Steps.Release(3);
        await TestHost.Until(() => batches.Count == 1);

        Assert.Equal(["a", "b"], batches[0].Changes.Select(c => c.NewText));
        aggregator.Stop();
    }

    [Fact]
    public async Task A_reset_flushes_the_batch_at_the_next_step()
    {
        var delay = new SteppedDelay();
        var batches = new List<SourceCodeChangesAggregated>();
        var aggregator = new SourceCodeChangesAggregator("a", b => { lock (batches) batches.Add(b); return Task.CompletedTask; },
                                                         new Recorder<Exception>(), delay, 1000);

        await aggregator.Send(SourceCodeChanged.AsChanged(1, 1, 0, 0, "a"));
        await TestHost.Until(() => delay.Waiting == 1);
        // With 1000 only one of the steps is released, so a single batch can only come from the
        // reset cutting the wait short.
        await aggregator.Send(SourceCodeChanged.AsReset(1, 1));
        delay.Steps.Release(1);
        await TestHost.Until(() => batches.Count == 1);

        // The first edit and the reset itself.
        Assert.Equal(2, batches[0].Changes.Count());
        Assert.True(batches[0].Changes.Last().ShouldReset);
        aggregator.Stop();
    }
}
