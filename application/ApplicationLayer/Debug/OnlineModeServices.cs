// Application layer of the ST editor plug-in: online mode: connecting to the device (its programs'
// variables, the stored breakpoints), switching every tab online or offline, the host's candidate breakpoint lines, and reading values.
using System.Collections.Immutable;
using AgentModel.Contract;
using AgentModel.Implementations.Saga;
using EditorModule.OnlineMode;
using StEditor.Application.Domain;
using StEditor.Application.Messages.PresenterManager;
using StEditor.Application.Messages.StEditorPresenter;

namespace StEditor.Application.ApplicationLayer.Debug;

public sealed class OnlineModeServices(
    ComponentRepository repository,
    BreakpointStore breakpoints,
    IReplyAgent presenterManager,
    PlcDevice device,
    IOnlineVariableAdapter onlineVariableAdapter)
    : IEnableOnlineModeOrchestratorFactory, IDisableOnlineModeServiceFactory, IRemoveOnlineVariablesServiceFactory
{
    /// <summary>How long the reader waits before handing on a batch smaller than a full one.</summary>
    private const int ReadDelayMs = 200;

    /// <summary>
    /// Loads the programs and function blocks on the device, sets the stored breakpoints there, switches the tabs
    /// online, gives each open tab its candidate lines from the host (none for a component the host names no line
    /// of) and starts reading the device's values (reading ends when the device's channel completes on Stop).
    /// </summary>
    public IOrchestrator Create(EnableOnlineModeContext context) =>
        DebugWork.Answering(context.ReturnChannel, context.Header, async () =>
        {
            var components = repository.Components;
            var channel = device.Start(components
                .Where(c => c.Type is Component.Program or Component.FunctionBlock)
                .Select(c => new PlcComponent(c.UId, c.Name, c.Type == Component.FunctionBlock,
                    [.. c.Variables.Select(v => new PlcVariable(v.UniqueId, v.Name, v.TypeName, v.DefaultValue))])));
            foreach (var component in components)
            {
                device.SetBreakpoints(component.UId, BreakpointStore.Locations(breakpoints.Get(component.UId)));
            }

            // The manager calls OnEnabled inside its own handler: asking it for tabs there would wait on itself.
            var enabled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await presenterManager.Send(new EnableOnlineMode(context.SessionId, _ =>
            {
                enabled.SetResult();
                return Task.CompletedTask;
            }));
            await enabled.Task;

            foreach (var component in components)
            {
                var locations = context.PossibleBreakpoints.Where(l => l.ComponentUId == component.UId).OrderBy(l => l.Line).ToList();
                await presenterManager.SendToTab(component.UId, new UpdatePossibleBreakpointLocations(
                    [.. locations.Select(l => l.Line)], [.. locations.Select(l => l.Offset)]));
            }

            _ = onlineVariableAdapter.StartReadVariables(channel, ReadDelayMs);
        });

    /// <summary>Switches the tabs offline and disconnects the device, which ends the reading.</summary>
    public IOrchestrator Create(DisableOnlineModeContext context) =>
        DebugWork.Answering(context.ReturnChannel, context.Header, async () =>
        {
            await presenterManager.Send(new DisableOnlineMode());
            device.Stop();
        });

    public IOrchestrator Create(RemoveOnlineVariablesContext context) =>
        DebugWork.Answering(context.ReturnChannel, context.Header,
            () => presenterManager.SendToTab(context.ComponentUId, new RemoveOnlineVariables(context.VariableUIds)));
}
