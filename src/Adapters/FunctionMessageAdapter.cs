/*
 * Receives commands for function components and hands each one to an application service, or to a
 * newly created orchestrator that is started at once, always through the confirming dispatcher's
 * Forward. Every handler is wrapped by the same helper, so a failure inside it comes back to the
 * sender as an error result on that command's return channel. Handlers that build an orchestrator
 * take a header from Forward and store it in the context next to the sender's return channel. The
 * others pass the command's own header or return channel straight to the service. Most calls also
 * give Forward a list holding the component's id.
 */
using AgentModel.Contract;
using AgentModel.Implementations;
using EditorModule.Messages.Commands;
using EditorModule.Messages.Commands.OnlineMode;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.CommandResults.OnlineMode;
using EditorModule.MessageSystem;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.ApplicationLayer.Debug;
using FunctionalProgramming;
using UniformResourceName;
using static FunctionalProgramming.Prelude;

namespace StEditor.Infrastructure.Adapters;

class FunctionMessageAdapter : MessageConsumer
{
    public override Urn PluginUrn { get; } = Urn.FromNss(Constants.FunctionPluginName);

    /// <summary>
    /// The error agent's Send becomes the base consumer's error callback. The services and
    /// factories are only captured by the handler lambdas below, so none of them is called until a
    /// matching command arrives.
    /// </summary>
    public FunctionMessageAdapter(
        IAgent<Exception> errorHandler,
        IAddNewComponentService addNewComponentService,
        ISaveComponentService saveComponentService,
        IOpenFromFileServiceOrchestratorFactory openFromFileService,
        IRemoveComponentService removeComponentService,
        IRenameComponentOrchestratorFactory renameOrchestratorFactory,
        IRollbackComponentOrchestratorFactory rollbackComponentChangesFactory, 
        IResetAllService resetAllService,
        IBuildComponentService buildComponentService,
        ISyncComponentNameOrchestratorFactory syncComponentNameOrchestratorFactory,
        IChangeFileNameService changeFileNameService,
        IMessageDispatcherWithConfirmation coordinator,
        IVerifyComponentOrchestratorFactory verifyComponentOrchestratorFactory,
        IUpdateDebuggerLocationServiceFactory updateDebuggerLocationOrchestratorFactory,
        IRemoveDebuggerLocationServiceFactory removeDebuggerLocationServiceFactory,
        IRemoveOnlineVariablesServiceFactory removeOnlineVariablesServiceFactory,
        IShowDebuggerLocationOrchestratorFactory showDebuggerLocationOrchestratorFactory)
        : base(errorHandler.Send)
    {
         // Reset and remove give Forward no id list, unlike the commands below, and their services
         // get only the return channel to reply on.
         RegisterCommandHandler<ResetCommand>(HandleReturnAddressCommand<ResetCommand>(c => coordinator.Forward(() => resetAllService.ResetFunctionRepository(c.Header.ReturnChannel))));
         RegisterCommandHandler<RemoveComponentCommand>(HandleReturnAddressCommand<RemoveComponentCommand>(c => coordinator.Forward(() => removeComponentService.RemoveFunctionBy(c.ComponentUId, c.Header.ReturnChannel))));
         // The rename context is built from the command's id, new name and return channel plus the
         // header that Forward supplies; the orchestrator the factory returns is then started.
         RegisterCommandHandler<RenameComponentCommand>(
            HandleReturnAddressCommand<RenameComponentCommand>(c => coordinator.Forward(header => 
                    renameOrchestratorFactory.CreateForFunction(new RenameComponentContext(c.ComponentUId, c.NewName, c.Header.ReturnChannel, header)).Start(),
                    [c.ComponentUId])));
        RegisterCommandHandler<RollbackComponentChangesCommand>(
            HandleReturnAddressCommand<RollbackComponentChangesCommand>(c => coordinator.Forward(header =>
                rollbackComponentChangesFactory.CreateForFunction(new RollbackComponentContext(c.ComponentUId, c.Header.ReturnChannel, header)).Start(),
                [c.ComponentUId])));
        RegisterCommandHandler<OpenComponentFromFileCommand>(
            HandleReturnAddressCommand<OpenComponentFromFileCommand>(c =>
                    coordinator.Forward(header => 
                        openFromFileService.CreateForFunction(new OpenComponentContext(c.ComponentUId, c.FileNames, c.Header.ReturnChannel, header)).Start(),
                        [c.ComponentUId])));
        // New functions go into a POU folder under the requested path: a ComponentPath of "Lib"
        // gives "Lib" and "POU" joined by the platform separator. The whole header, not just its
        // return channel, goes to the service.
        RegisterCommandHandler<CreateComponentCommand>(
                         HandleReturnAddressCommand<CreateComponentCommand>(c => coordinator.Forward(() => addNewComponentService.CreateNewFunction(c.ComponentName, c.ComponentUId, Path.Combine(c.ComponentPath, "POU"), c.Header), 
                         [c.ComponentUId])));
        // Save, like create, gets the whole header, while build below gets only the return
        // channel.
        RegisterCommandHandler<SaveComponentCommand>(HandleReturnAddressCommand<SaveComponentCommand>(c => coordinator.Forward(() => saveComponentService.SaveFunctionBy(c.ComponentUId, c.Header), [c.ComponentUId])));
        RegisterCommandHandler<BuildComponentCommand>(
                         HandleReturnAddressCommand<BuildComponentCommand>(c => coordinator.Forward(() => buildComponentService.BuildFunctionBy(c.ComponentUId, c.Header.ReturnChannel),
                         [c.ComponentUId])));
        RegisterCommandHandler<VerifyComponentCommand>(HandleReturnAddressCommand<VerifyComponentCommand>(c => coordinator.Forward(header => verifyComponentOrchestratorFactory.CreateForFunction(new VerifyComponentContext(c.ComponentUId, c.Header.ReturnChannel, header)).Start(),
                         [c.ComponentUId])));
        // Sync name and rename differ only in the factory and the context type; both take the new
        // name from the command.
        RegisterCommandHandler<SyncComponentNameCommand>(HandleReturnAddressCommand<SyncComponentNameCommand>(c => coordinator.Forward(header => 
                                syncComponentNameOrchestratorFactory.CreateForFunction(new SyncComponentNameContext(c.ComponentUId, c.NewName, c.Header.ReturnChannel, header)).Start(),
                                [c.ComponentUId])));
        RegisterCommandHandler<ChangeFileNameByComponentCommand>(
            HandleReturnAddressCommand<ChangeFileNameByComponentCommand>(c => coordinator.Forward(() => changeFileNameService.ChangeFunctionFileNameByName(c.ComponentUId, c.Header.ReturnChannel),
            [c.ComponentUId])));

        // The command's range is passed to the factory together with the component id, so the
        // orchestrator receives both the function and the span within it that the debugger
        // location refers to.
        RegisterCommandHandler<UpdateDebuggerLocationCommand>(
            HandleReturnAddressCommand<UpdateDebuggerLocationCommand>(c => coordinator.Forward(header =>
                updateDebuggerLocationOrchestratorFactory.Create(c.Header.ReturnChannel, c.ComponentUId, c.Range, header).Start(),
                [c.ComponentUId])));
        RegisterCommandHandler<RemoveDebuggerMarkerCommand>(
            HandleReturnAddressCommand<RemoveDebuggerMarkerCommand>(c => coordinator.Forward(header => 
                removeDebuggerLocationServiceFactory.Create(c.Header.ReturnChannel, c.ComponentUId, header).Start(),
                [c.ComponentUId])));
        // VariableUIds is copied through a span into a new array before FList.CreateRange builds
        // the list, so the context holds a list built from a fresh array rather than the command's
        // own collection.
        RegisterCommandHandler<RemoveOnlineVariablesCommand>(
            HandleReturnAddressCommand<RemoveOnlineVariablesCommand>(c => coordinator.Forward(header => removeOnlineVariablesServiceFactory.Create(new RemoveOnlineVariablesContext(c.ComponentUId, FList.CreateRange(c.VariableUIds.AsSpan().ToArray()), c.Header.ReturnChannel, header)).Start(),
                [c.ComponentUId])));
         // Showing the debugger location is not tied to one function: the context holds only the
         // return channel and the header, and Forward gets no id list.
         RegisterCommandHandler<ShowDebuggerLocationCommand>(
             HandleReturnAddressCommand<ShowDebuggerLocationCommand>(c => coordinator.Forward(header => showDebuggerLocationOrchestratorFactory.Create(new ShowDebuggerLocationOrchestratorContext(c.Header.ReturnChannel, header)).Start())));
    }

    /// <summary>
    /// Wraps a handler so that a failure captured by TryCatch is answered with a SystemErrorResult
    /// on the failing command's return channel. The ReturnAddressCommand constraint is what gives
    /// access to that channel.
    /// </summary>
    private static Func<T, Task> HandleReturnAddressCommand<T>(Func<T, Task> handle) where T : ReturnAddressCommand
    {
        return message => TryCatch(() => handle(message))
            .MatchError(ex => message.Header.ReturnChannel.Send(new SystemErrorResult(ex)).AsTask());
    }
}
