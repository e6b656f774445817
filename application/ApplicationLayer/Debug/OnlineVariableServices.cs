// Application layer of the ST editor plug-in: hands the device's live values and its answers
// about prepared values to the tab of the variable's component; the change / verify services have no members yet.
using System.Collections.Immutable;
using AgentModel.Contract;
using EditorModule.Messages.OnlineMode;
using EditorModule.OnlineMode;
using StEditor.Application.Messages;
using StEditor.Application.Messages.StEditorPresenter;

namespace StEditor.Application.ApplicationLayer.Debug;

public sealed class UpdateOnlineVariableService(IReplyAgent presenterManager, PlcDevice device) : IUpdateOnlineVariableService
{
    /// <summary>Each component's values go to its tab in one UpdateOnlineVariables; values the device no longer holds are dropped.</summary>
    public async Task UpdateOnlineVariables(ImmutableArray<OnlineVariable> variables)
    {
        foreach (var group in variables.GroupBy(v => device.ComponentOf(v.UniqueId)))
        {
            if (group.Key is { } componentUId)
            {
                await presenterManager.SendToTab(componentUId, new UpdateOnlineVariables([.. group]));
            }
        }
    }

    public Task UpdatePreparedValueError(Guid variableUId, Guid componentUId, string errorMessage) =>
        presenterManager.SendToTab(componentUId, new UpdatePreparedValueError(variableUId, errorMessage));

    public Task ResetPreparedValue(Guid variableUId, Guid componentUId) =>
        presenterManager.SendToTab(componentUId, new ResetPreparedValue(variableUId));

    public Task UpdatePreparedValue(Guid variableUId, Guid componentUId) =>
        presenterManager.SendToTab(componentUId, new UpdatePreparedValue(variableUId));
}

/// <summary>Nothing calls a member of it: the online table sends changed values to the tab's proxy itself.</summary>
public sealed class ChangeOnlineVariableService : IChangeOnlineVariableService;

/// <summary>Nothing calls a member of it: the device checks a value when it gets it.</summary>
public sealed class VerifyOnlineVariableService : IVerifyOnlineVariableService;
