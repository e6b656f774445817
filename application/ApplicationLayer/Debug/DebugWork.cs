// Application layer of the ST editor plug-in: what the debug and online-mode
// services share: an orchestrator made of one piece of work, the lookup of a component's tab, and the answer to a host command.
using AgentModel.Contract;
using AgentModel.Implementations.Saga;
using EditorModule.Messages;
using EditorModule.MessageSystem;
using StEditor.Application.Messages.PresenterManager;

namespace StEditor.Application.ApplicationLayer.Debug;

/// <summary>An orchestrator whose Start runs the given work.</summary>
internal sealed class WorkOrchestrator(Func<Task> work) : IOrchestrator
{
    public Task Start() => work();
}

internal static class DebugWork
{
    /// <summary>The open tab of the component, or null when it is not open.</summary>
    public static Task<IReplyAgent?> TabOf(this IReplyAgent presenterManager, Guid componentUId) =>
        presenterManager.Ask<IReplyAgent?>(new GetPresenterByComponentUId(componentUId));

    /// <summary>Sends the message to the component's tab when it is open.</summary>
    public static async Task SendToTab(this IReplyAgent presenterManager, Guid componentUId, object message)
    {
        if (await presenterManager.TabOf(componentUId) is { } tab)
        {
            await tab.Send(message);
        }
    }

    /// <summary>
    /// Runs a host command's work and answers it: the work's own answer (SuccessfulResult when it gives none) or a
    /// SystemErrorResult with its exception; the header is confirmed in every case, so the dispatcher goes on.
    /// </summary>
    public static IOrchestrator Answering(ReturnChannel returnChannel, CompletionHeader header, Func<Task<object?>> work) =>
        new WorkOrchestrator(async () =>
        {
            try
            {
                await returnChannel.Send(await work() ?? SuccessfulResult.Instance);
            }
            catch (Exception ex)
            {
                await returnChannel.Send(new SystemErrorResult(ex));
            }
            finally
            {
                header.Confirm();
            }
        });

    public static IOrchestrator Answering(ReturnChannel returnChannel, CompletionHeader header, Func<Task> work) =>
        Answering(returnChannel, header, async () =>
        {
            await work();
            return null;
        });

    /// <summary>Work a tab started (no return channel): a failure goes to the error handler.</summary>
    public static async Task Reporting(IAgent<Exception> errorHandler, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            await errorHandler.Send(ex);
        }
    }
}
