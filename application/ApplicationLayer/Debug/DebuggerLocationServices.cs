// Application layer of the ST editor plug-in: the debugger's current location (one at a time):
// shown as a marker in the tab of its component, removed, and scrolled to on the host's request.
using AgentModel.Contract;
using AgentModel.Implementations.Saga;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.OnlineMode.Values;
using EditorModule.MessageSystem;
using StEditor.Application.Messages.StEditorPresenter;

namespace StEditor.Application.ApplicationLayer.Debug;

/// <summary>The host's SourceRange lines are the editor's lines (1-based); the marker goes on the range's first line.</summary>
public sealed class DebuggerLocationServices(IReplyAgent presenterManager)
    : IUpdateDebuggerLocationServiceFactory, IRemoveDebuggerLocationServiceFactory, IShowDebuggerLocationOrchestratorFactory
{
    private readonly Lock _gate = new();
    private Guid? _location;

    /// <summary>Moves the marker: a marker in another component's tab is removed first.</summary>
    public IOrchestrator Create(ReturnChannel returnChannel, Guid componentUId, SourceRange range, CompletionHeader header) =>
        DebugWork.Answering(returnChannel, header, async () =>
        {
            Guid? previous;
            lock (_gate)
            {
                (previous, _location) = (_location, componentUId);
            }

            if (previous is { } other && other != componentUId)
            {
                await presenterManager.SendToTab(other, new RemoveDebuggerMarker());
            }

            await presenterManager.SendToTab(componentUId, new UpdateDebuggerMarkerLocation(range.StartLine));
        });

    public IOrchestrator Create(ReturnChannel returnChannel, Guid componentUId, CompletionHeader header) =>
        DebugWork.Answering(returnChannel, header, async () =>
        {
            lock (_gate)
            {
                _location = _location == componentUId ? null : _location;
            }

            await presenterManager.SendToTab(componentUId, new RemoveDebuggerMarker());
        });

    /// <summary>Scrolls the tab with the marker to it; FailedResult when there is no location or its tab is not open.</summary>
    public IOrchestrator Create(ShowDebuggerLocationOrchestratorContext context) =>
        DebugWork.Answering(context.ReturnChannel, context.Header, async () =>
        {
            Guid? location;
            lock (_gate)
            {
                location = _location;
            }

            if (location is { } componentUId && await presenterManager.TabOf(componentUId) is { } tab)
            {
                await tab.Send(new ShowDebuggerLocation());
                return null;
            }

            return (object)new FailedResult(location is null ? "There is no debugger location." : "The debugger location's component is not open.");
        });
}
