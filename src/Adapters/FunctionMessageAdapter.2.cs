/*
 * Routes commands for the function plugin to the application services that act on functions. The
 * constructor builds one MessageRegistrator and hands its Handle to the base consumer through two
 * command registrations. It then registers one handler per command type on that registrator, so
 * commands reach their service through it. Most handlers pass the component id together with the
 * command's header or return channel, and the reply is left to the service.
 */
using System;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.Messages;
using EditorModule.Messages.Commands;
using FunctionalProgramming;
using StEditor.Application;
using UniformResourceName;
using StEditor.Application.ApplicationLayer;

namespace StEditor.Infrastructure.Adapters;

internal class FunctionMessageAdapter : MessageConsumer
{
    public override Urn PluginUrn { get; } = Urn.FromNss(Constants.FunctionPluginName);

    public FunctionMessageAdapter(
        IAgent<Exception> errorHandler,
        IAddNewComponentService addNewComponentService,
        ISaveComponentService saveComponentService,
        IOpenFromFileService openFromFileService,
        IRemoveComponentService removeComponentService,
        IRenameComponentService renameComponentService,
        IRollbackComponentChangesService rollbackComponentChangesService,
        IResetAllService resetAllService,
        IBuildComponentService buildComponentService) : base(errorHandler.Send)
    {
        var commandRegistrator = new MessageRegistrator(Agent.NameFromType<FunctionMessageAdapter>());
        // If the registrator throws while handling a ReturnAddressCommand, the command's own
        // return channel gets a SystemErrorResult and the exception does not leave the handler.
        // The plain Command registration below has no such reply.
        RegisterCommandHandler<ReturnAddressCommand>(c => Prelude.TryCatch(() => commandRegistrator.Handle(c))
                .MatchError(ex => c.Header.ReturnChannel.Send(new SystemErrorResult(ex)).AsTask()));
        RegisterCommandHandler<Command>(commandRegistrator.Handle);
        
        commandRegistrator.RegisterHandler<ResetCommand>(c => resetAllService.ResetFunctionRepository(c.Header.ReturnChannel));
        
        commandRegistrator.RegisterHandler<OpenComponentFromFileCommand>(
            c => openFromFileService.Handle(new Application.Messages.DeserializeFunction(c.Header.ReturnChannel, c.FileNames,
                c.ComponentUId)));
        // New functions go in a POU subfolder of the component path. For example, a ComponentPath
        // of proj/Fn1 gives proj/Fn1/POU, joined with the platform separator.
        commandRegistrator.RegisterHandler<CreateComponentCommand>(c => addNewComponentService.CreateNewFunction(c.ComponentName, c.ComponentUId, System.IO.Path.Combine(c.ComponentPath, "POU"), c.Header));
        commandRegistrator.RegisterHandler<SaveComponentCommand>(c => saveComponentService.SaveFunctionBy(c.ComponentUId, c.Header));
        commandRegistrator.RegisterHandler<RemoveComponentCommand>(c =>
            removeComponentService.RemoveFunctionBy(c.ComponentUId, c.Header.ReturnChannel));
        commandRegistrator.RegisterHandler<RenameComponentCommand>(c =>
            renameComponentService.RenameFunctionBy(c.ComponentUId, c.NewName, c.Header.ReturnChannel));
        
        commandRegistrator.RegisterHandler<RollbackComponentChangesCommand>(c =>
            rollbackComponentChangesService.RollbackFunctionBy(c.ComponentUId));
        
        // Disabling online mode needs no work for functions, so the command completes at once.
        commandRegistrator.RegisterHandler<EditorModule.Messages.Commands.OnlineMode.DisableOnlineModeCommand>(_ =>
            Task.CompletedTask);
        
        commandRegistrator.RegisterHandler<BuildComponentCommand>(c => buildComponentService.BuildFunctionBy(c.ComponentUId, c.Header.ReturnChannel));
        commandRegistrator.RegisterHandler<VerifyComponentCommand>(Handle);
    }

    /// <summary>
    /// Verification succeeds here without inspecting the component.
    /// </summary>
    private static async Task Handle(VerifyComponentCommand c) =>
        await c.Header.ReturnChannel.Send(SuccessfulResult.Instance);
}
