/*
 * Routes function-block editor commands to application services. The constructor registers one
 * handler per command type with the MessageConsumer base. Each handler hands its work to the
 * coordinator's Forward, either as a plain service call or by building a context, creating an
 * orchestrator from a factory and starting it. Every handler is wrapped by
 * HandleReturnAddressCommand, so a failure becomes a SystemErrorResult on that command's own
 * return channel, while the base receives the error agent's Send.
 */
using StEditor.Application.ApplicationLayer;
using StEditor.Application.ApplicationLayer.Debug;
using AgentModel.Contract;
using AgentModel.Implementations;
using EditorModule.Messages.Commands;
using EditorModule.Messages.Commands.OnlineMode;
using EditorModule.MessageSystem;
using System;
using System.IO;
using System.Threading.Tasks;
using FunctionalProgramming;
using UniformResourceName;
using StEditor.Application;

namespace StEditor.Infrastructure.Adapters
{
    internal class FunctionBlockMessageAdapter : MessageConsumer
    {
        /// <summary>
        /// Built from Constants.FunctionBlockPluginName, the same name as
        /// FunctionBlockDocumentFactory.DocumentUrn, so function-block commands and documents share
        /// one identifier.
        /// </summary>
        public override Urn PluginUrn { get; } = Urn.FromNss(Constants.FunctionBlockPluginName);

        public FunctionBlockMessageAdapter(
            IAgent<Exception> errorHandler,
            IAddNewComponentService addNewComponentService,
            IOpenFromFileServiceOrchestratorFactory openFromFileService,
            ISaveComponentService saveComponentService,
            IRemoveComponentService removeComponentService,
            IRenameComponentOrchestratorFactory renameOrchestratorFactory,
            IResetAllService resetAllService,
            IRollbackComponentOrchestratorFactory rollbackComponentChangesService,
            IBuildComponentService buildComponentService,
            ISyncComponentNameOrchestratorFactory syncComponentOrchestratorFactory,
            IChangeFileNameService changeFileNameService,
            IMessageDispatcherWithConfirmation coordinator,
            IVerifyComponentOrchestratorFactory verifyComponentOrchestratorFactory,
            IUpdateDebuggerLocationServiceFactory updateDebuggerLocationOrchestratorFactory,
            IRemoveDebuggerLocationServiceFactory removeDebuggerLocationServiceFactory,
            IRemoveOnlineVariablesServiceFactory removeOnlineVariablesServiceFactory,
            IShowDebuggerLocationOrchestratorFactory showDebuggerLocationOrchestratorFactory)
            : base(errorHandler.Send)
        {
            // Reset, like Remove and ShowDebuggerLocation, is forwarded without the component id
            // list that the other handlers pass as Forward's second argument.
            RegisterCommandHandler(HandleReturnAddressCommand<ResetCommand>(c =>
                coordinator.Forward(() => resetAllService.ResetFunctionBlockRepository(c.Header.ReturnChannel))));

            // Orchestrated commands use the Forward overload whose callback receives a header, and
            // they put that header into the context along with the command's return channel. The
            // plain service calls further down get only the return channel or the command's own
            // header instead.
            RegisterCommandHandler(HandleReturnAddressCommand<RenameComponentCommand>(c =>
                coordinator.Forward(header => renameOrchestratorFactory
                    .CreateForFunctionBlock(new RenameComponentContext(c.ComponentUId, c.NewName, c.Header.ReturnChannel, header))
                    .Start(), [c.ComponentUId])));

            RegisterCommandHandler(HandleReturnAddressCommand<RemoveComponentCommand>(c =>
                coordinator.Forward(() => removeComponentService.RemoveFunctionBlockBy(c.ComponentUId, c.Header.ReturnChannel))));

            RegisterCommandHandler(HandleReturnAddressCommand<RollbackComponentChangesCommand>(c =>
                coordinator.Forward(header => rollbackComponentChangesService
                    .CreateForFunctionBlock(new RollbackComponentContext(c.ComponentUId, c.Header.ReturnChannel, header))
                    .Start(), [c.ComponentUId])));

            RegisterCommandHandler(HandleReturnAddressCommand<OpenComponentFromFileCommand>(c =>
                coordinator.Forward(header => openFromFileService
                    .CreateForFunctionBlock(new OpenComponentContext(c.ComponentUId, c.FileNames, c.Header.ReturnChannel, header))
                    .Start(), [c.ComponentUId])));

            // Save, like Create, passes the whole header of the incoming command rather than a
            // header supplied by Forward.
            RegisterCommandHandler(HandleReturnAddressCommand<SaveComponentCommand>(c =>
                coordinator.Forward(() => saveComponentService.SaveFunctionBlockBy(c.ComponentUId, c.Header), [c.ComponentUId])));

            // New function blocks go into a POU subfolder of the given path: for ComponentPath
            // Project, Path.Combine yields Project/POU with Unix separators, and just POU if the
            // path is empty.
            RegisterCommandHandler(HandleReturnAddressCommand<CreateComponentCommand>(c =>
                coordinator.Forward(() => addNewComponentService.CreateNewFunctionBlock(
                    c.ComponentName, c.ComponentUId, Path.Combine(c.ComponentPath, "POU"), c.Header), [c.ComponentUId])));

            RegisterCommandHandler(HandleReturnAddressCommand<BuildComponentCommand>(c =>
                coordinator.Forward(() => buildComponentService.BuildFunctionBlockBy(c.ComponentUId, c.Header.ReturnChannel), [c.ComponentUId])));

            RegisterCommandHandler(HandleReturnAddressCommand<VerifyComponentCommand>(c =>
                coordinator.Forward(header => verifyComponentOrchestratorFactory
                    .CreateForFunctionBlock(new VerifyComponentContext(c.ComponentUId, c.Header.ReturnChannel, header))
                    .Start(), [c.ComponentUId])));

            RegisterCommandHandler(HandleReturnAddressCommand<SyncComponentNameCommand>(c =>
                coordinator.Forward(header => syncComponentOrchestratorFactory
                    .CreateForFunctionBlock(new SyncComponentNameContext(c.ComponentUId, c.NewName, c.Header.ReturnChannel, header))
                    .Start(), [c.ComponentUId])));

            RegisterCommandHandler(HandleReturnAddressCommand<ChangeFileNameByComponentCommand>(c =>
                coordinator.Forward(() => changeFileNameService.ChangeFunctionBlockFileNameByName(c.ComponentUId, c.Header.ReturnChannel), [c.ComponentUId])));

            RegisterCommandHandler(HandleReturnAddressCommand<UpdateDebuggerLocationCommand>(c =>
                coordinator.Forward(header => updateDebuggerLocationOrchestratorFactory
                    .Create(c.Header.ReturnChannel, c.ComponentUId, c.Range, header)
                    .Start(), [c.ComponentUId])));

            RegisterCommandHandler(HandleReturnAddressCommand<RemoveDebuggerMarkerCommand>(c =>
                coordinator.Forward(header => removeDebuggerLocationServiceFactory
                    .Create(c.Header.ReturnChannel, c.ComponentUId, header)
                    .Start(), [c.ComponentUId])));

            // VariableUIds are spread into a new collection before FList.CreateRange, so the
            // context is built from a copy rather than from the command's own collection.
            RegisterCommandHandler(HandleReturnAddressCommand<RemoveOnlineVariablesCommand>(c =>
                coordinator.Forward(header => removeOnlineVariablesServiceFactory
                    .Create(new RemoveOnlineVariablesContext(c.ComponentUId, FList.CreateRange([.. c.VariableUIds]), c.Header.ReturnChannel, header))
                    .Start(), [c.ComponentUId])));

            // ShowDebuggerLocation carries no component id; its context holds only the return
            // channel and the header from Forward.
            RegisterCommandHandler(HandleReturnAddressCommand<ShowDebuggerLocationCommand>(c =>
                coordinator.Forward(header => showDebuggerLocationOrchestratorFactory
                    .Create(new ShowDebuggerLocationOrchestratorContext(c.Header.ReturnChannel, header))
                    .Start())));
        }

        /// <summary>
        /// Wraps a typed handler so that an exception raised by it is sent as a SystemErrorResult
        /// to the return channel of the same command. The T : ReturnAddressCommand constraint is
        /// what guarantees that message.Header.ReturnChannel is available for that reply.
        /// </summary>
        static Func<T, Task> HandleReturnAddressCommand<T>(Func<T, Task> handle) where T : ReturnAddressCommand =>
            message => Prelude.TryCatch(() => handle.Invoke(message)).MatchError(
                ex => message.Header.ReturnChannel.Send(new SystemErrorResult(ex)).AsTask());
    }
}
