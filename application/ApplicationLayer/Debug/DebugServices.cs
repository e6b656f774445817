// Application layer of the ST editor plug-in: the services and orchestrator
// factories for breakpoints, the debugger location and online mode.
using AgentModel.Implementations.Saga;
using EditorModule.MessageSystem;
using EditorModule.Messages.OnlineMode.Values;
using FunctionalProgramming;
using StEditor.Application.BoundaryObjects;

namespace StEditor.Application.ApplicationLayer.Debug;

/// <summary>An orchestrator that takes one configuring message (Send) before it is started.</summary>
public interface IConfigurableOrchestrator : IOrchestrator
{
    Task Send(object message);
}

/// <summary>Create is configured with ConfigureForOnlineMode or ConfigureForOfflineMode.</summary>
public interface IAddNewBreakpointServiceFactory
{
    IConfigurableOrchestrator Create();
}

public interface IRemoveBreakpointServiceFactory
{
    IOrchestrator Create(RemoveBreakpointContext context);
}

/// <summary>Records the whole breakpoint set of a component after its text changed.</summary>
public interface IUpdateComponentBreakpointsService
{
    Task UpdateBy(Guid componentUId, FList<BreakpointData> breakpoints, bool isOnlineModeEnabled);
}

/// <summary>Create is configured with ConfigureForRemoveAll.</summary>
public interface IUpdateBreakpointCollectionServiceFactory
{
    IConfigurableOrchestrator Create(CompletionHeader header);
}

public interface IPollBreakpointsService
{
    Task Start(ReturnChannel returnChannel);
}

public interface IUpdateDebuggerLocationServiceFactory
{
    IOrchestrator Create(ReturnChannel returnChannel, Guid componentUId, SourceRange range, CompletionHeader header);
}

public interface IRemoveDebuggerLocationServiceFactory
{
    IOrchestrator Create(ReturnChannel returnChannel, Guid componentUId, CompletionHeader header);
}

public interface IRemoveOnlineVariablesServiceFactory
{
    IOrchestrator Create(RemoveOnlineVariablesContext context);
}

public interface IShowDebuggerLocationOrchestratorFactory
{
    IOrchestrator Create(ShowDebuggerLocationOrchestratorContext context);
}

public interface IEnableOnlineModeOrchestratorFactory
{
    IOrchestrator Create(EnableOnlineModeContext context);
}

public interface IDisableOnlineModeServiceFactory
{
    IOrchestrator Create(DisableOnlineModeContext context);
}
