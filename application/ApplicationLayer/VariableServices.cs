// Application layer of the ST editor plug-in: the services behind the
// variable table and the online-variable services.
using System.Collections.Immutable;
using System.Threading.Channels;
using EditorModule.Messages.OnlineMode;
using StEditor.Application.Messages.VariableEditorPresenter;

namespace StEditor.Application.ApplicationLayer;

public interface IAddNewVariableService
{
    Task Handle(AddNewVariableByComponentUId message);
}

public interface IChangeVariableService
{
    Task Handle(ChangeVariableByUId message);
}

public interface IRemoveVariableService
{
    Task Handle(RemoveVariableByUId message);
}

/// <summary>Takes live values read from the device and the device's answers about prepared values.</summary>
public interface IUpdateOnlineVariableService
{
    Task UpdateOnlineVariables(ImmutableArray<OnlineVariable> variables);
    Task UpdatePreparedValueError(Guid variableUId, Guid componentUId, string errorMessage);
    Task ResetPreparedValue(Guid variableUId, Guid componentUId);
    Task UpdatePreparedValue(Guid variableUId, Guid componentUId);
}

/// <summary>Reads the device's values from a channel and hands them on in batches.</summary>
public interface IOnlineVariableAdapter
{
    Task StartReadVariables(Channel<OnlineVariable> channelVariables, int delayMs, CancellationToken cancellationToken = default);
}

/// <summary>Changes online values (force, write) for the online-variable table.</summary>
public interface IChangeOnlineVariableService;

/// <summary>Checks values typed for online variables.</summary>
public interface IVerifyOnlineVariableService;
