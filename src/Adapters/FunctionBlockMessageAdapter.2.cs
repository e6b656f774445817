/*
 * Routes function block commands from the message system to application services. The constructor
 * registers two entry handlers with the base consumer. Both dispatch through one
 * MessageRegistrator, which selects a handler by command type. Each handler maps the command's
 * fields onto one service call and passes the header or its return channel where a reply is
 * expected.
 */
using System;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.Messages.Commands;
using EditorModule.Messages.Commands.OnlineMode;
using FunctionalProgramming;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.Messages;
using static FunctionalProgramming.Prelude;

namespace StEditor.Infrastructure.Adapters
{
    internal class FunctionBlockMessageAdapter : MessageConsumer
    {
        public override UniformResourceName.Urn PluginUrn { get; } =
            UniformResourceName.Urn.FromNss(StEditor.Application.Constants.FunctionBlockPluginName);

        public FunctionBlockMessageAdapter(
            IAgent<Exception> errorHandler,
            IAddNewComponentService addNewComponentService,
            IOpenFromFileService openFromFileService,
            ISaveComponentService saveComponentService,
            IRemoveComponentService removeComponentService,
            IRenameComponentService renameComponentService,
            IResetAllService resetAllService,
            IRollbackComponentChangesService rollbackComponentChangesService,
            IBuildComponentService buildComponentService) : base(errorHandler.Send)
        {
            // The registrator is named after this adapter type, and every command handler below is
            // registered on it.
            var commandRegistrator = new MessageRegistrator(Agent.NameFromType<FunctionBlockMessageAdapter>());

            #region Команды

            // For ReturnAddressCommand, a failure caught by TryCatch is answered on that command's
            // own return channel with a SystemErrorResult.
            RegisterCommandHandler<ReturnAddressCommand>(
                c => TryCatch(() => commandRegistrator.Handle(c))
                    .MatchError(ex => c.Header.ReturnChannel.Send(new SystemErrorResult(ex)).AsTask()));

            // Other commands go through the same registrator, but they get no such error reply
            // here.
            RegisterCommandHandler<Command>(commandRegistrator.Handle);

            commandRegistrator.RegisterHandler<ResetCommand>(c =>
                resetAllService.ResetFunctionBlockRepository(c.Header.ReturnChannel));

            commandRegistrator.RegisterHandler<OpenComponentFromFileCommand>(c => openFromFileService.Handle(
                new DeserializeFunctionBlock(c.Header.ReturnChannel, c.FileNames, c.ComponentUId)));

            commandRegistrator.RegisterHandler<SaveComponentCommand>(c =>
                saveComponentService.SaveFunctionBlockBy(c.ComponentUId, c.Header));

            // New function blocks are placed in a POU subfolder of the component path; for
            // example, "Project" becomes "Project" and "POU" joined with the platform separator.
            commandRegistrator.RegisterHandler<CreateComponentCommand>(c =>
                addNewComponentService.CreateNewFunctionBlock(c.ComponentName, c.ComponentUId,
                    System.IO.Path.Combine(c.ComponentPath, "POU"), c.Header));

            commandRegistrator.RegisterHandler<RenameComponentCommand>(c =>
                renameComponentService.RenameFunctionBlockBy(c.ComponentUId, c.NewName, c.Header.ReturnChannel));

            commandRegistrator.RegisterHandler<RemoveComponentCommand>(c =>
                removeComponentService.RemoveFunctionBlockBy(c.ComponentUId, c.Header.ReturnChannel));

            // Rollback passes neither the header nor a return channel, so no reply is sent from
            // this handler.
            commandRegistrator.RegisterHandler<RollbackComponentChangesCommand>(c =>
                rollbackComponentChangesService.RollbackFunctionBlockBy(c.ComponentUId));

            // Turning online mode off is accepted and completes at once, with no action and no
            // reply.
            commandRegistrator.RegisterHandler<DisableOnlineModeCommand>(b => Task.CompletedTask);

            commandRegistrator.RegisterHandler<BuildComponentCommand>(c =>
                buildComponentService.BuildFunctionBlockBy(c.ComponentUId, c.Header.ReturnChannel));

            commandRegistrator.RegisterHandler<VerifyComponentCommand>(Handle);

            #endregion
        }

        /// <summary>
        /// Verification always replies SuccessfulResult on the return channel without looking at
        /// the component.
        /// </summary>
        private static async Task Handle(VerifyComponentCommand c) =>
            await c.Header.ReturnChannel.Send(SuccessfulResult.Instance);
    }
}
