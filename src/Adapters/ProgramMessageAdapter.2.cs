/*
 * Connects editor-module messages to the program application services. Events register directly
 * with the base consumer, and every Command is passed to the parallel dispatcher. There, build,
 * save, create, open-from-file and verify run as parallel handlers, while other return-address
 * commands and plain commands go through the dispatcher's sequential registration to a second
 * registrator that holds rename, reset, rollback, remove and disable-online-mode. Return-address
 * handlers are wrapped so an exception becomes a SystemErrorResult sent back on the command's
 * return channel.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using EditorModule.Messages.Commands;
using EditorModule.Messages.Commands.OnlineMode;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.Events;
using EditorModule.Messages.Events.OnlineMode;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using System;
using System.Threading.Tasks;
using static FunctionalProgramming.Prelude;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.Messages;
using StEditor.Application.Messages.PresenterManager;
using StEditor.Application;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.Messages;
using System.IO;
using System.Collections.Immutable;

namespace StEditor.Infrastructure.Adapters;

internal class ProgramMessageAdapter : MessageConsumer
{
    private readonly IRenameComponentService _renameProgramService;
    private readonly IBuildComponentService _buildComponentService;
    private readonly IAddNewComponentService _createNewProgramService;
    private readonly IResetAllService _resetAllService;
    private readonly IUpdateOnlineVariableService _updateOnlineVariableService;
    private readonly ISaveComponentService _saveProgramService;
    private readonly IRollbackComponentChangesService _rollbackProgramCodeChangesService;
    private readonly IRemoveComponentService _removeProgramService;
    private readonly IAgent<ILanguageServerMessage> _lspDispatcher;
    private readonly IAgent _presenterManager;
    private readonly IOpenFromFileService _openFromFileService;
    private readonly IEnableOnlineModeService _enableOnlineModeService;
    private readonly ICodeHighlightBrushes _codeHighlightBrushes;

    /// <summary>
    /// Same URN as ProgramDocumentFactory.DocumentUrn, both built from the program plugin name.
    /// </summary>
    public override UniformResourceName.Urn PluginUrn { get; } = UniformResourceName.Urn.FromNss(Constants.ProgramPluginName);

    public ProgramMessageAdapter(
        IAgent<Exception> errorHandler,
        IRemoveComponentService removeProgramService,
        IAddNewComponentService createNewProgramService,
        IParallelMessageDispatcherByType messageDispatcher,
        IResetAllService resetAllService,
        ISaveComponentService saveProgramService,
        IRollbackComponentChangesService rollbackProgramCodeChangesService,
        IRenameComponentService renameProgramService,
        IBuildComponentService buildComponentService,
        IAgent<ILanguageServerMessage> lspDispatcher,
        IAgent presenterManager,
        IOpenFromFileService openFromFileService,
        IEnableOnlineModeService enableOnlineModeService,
        ICodeHighlightBrushes codeHighlightBrushes,
        IUpdateOnlineVariableService updateOnlineVariableService
        ) : base(errorHandler.Send)
    {
        _removeProgramService = removeProgramService;
        _createNewProgramService = createNewProgramService;
        _resetAllService = resetAllService;
        _saveProgramService = saveProgramService;
        _rollbackProgramCodeChangesService = rollbackProgramCodeChangesService;
        _renameProgramService = renameProgramService;
        _buildComponentService = buildComponentService;
        _lspDispatcher = lspDispatcher;
        _presenterManager = presenterManager;
        _openFromFileService = openFromFileService;
        _enableOnlineModeService = enableOnlineModeService;
        _codeHighlightBrushes = codeHighlightBrushes;
        _updateOnlineVariableService = updateOnlineVariableService;

        // The sequential registrator is named as a child of this adapter, using the runtime type
        // name of the dispatcher passed in.
        var sequentiallyMessageDispatcher = new MessageRegistrator(Agent.NameAsChild<ProgramMessageAdapter>(messageDispatcher.GetType().Name));
        RegisterEventHandler<ProjectCreatedEvent>(Handle);
        RegisterEventHandler<VariableReadyToWriteToDeviceEvent>(Handle);
        RegisterEventHandler<VariableWrittenEvent>(Handle);
        RegisterEventHandler<VariableValueParsingFailedEvent>(Handle);
        RegisterEventHandler<OnlineModeEnabledEvent>(Handle);

        // Every command enters the parallel dispatcher, which picks the handler by message type
        // from the registrations below.
        RegisterCommandHandler<Command>(messageDispatcher.Send);
        messageDispatcher.RegisterHandler<BuildComponentCommand>(HandleReturnAddressCommand<BuildComponentCommand>(Handle));
        messageDispatcher.RegisterHandler<SaveComponentCommand>(HandleReturnAddressCommand<SaveComponentCommand>(Handle));
        messageDispatcher.RegisterHandler<CreateComponentCommand>(HandleReturnAddressCommand<CreateComponentCommand>(Handle));
        messageDispatcher.RegisterHandler<OpenComponentFromFileCommand>(HandleReturnAddressCommand<OpenComponentFromFileCommand>(Handle));
        messageDispatcher.RegisterHandler<VerifyComponentCommand>(HandleReturnAddressCommand<VerifyComponentCommand>(Handle));
        // Return-address commands routed sequentially still get the error-to-reply wrapper, while
        // the plain Command registration below has none.
        messageDispatcher.RegisterSequentiallyHandler<ReturnAddressCommand>(HandleReturnAddressCommand<ReturnAddressCommand>(sequentiallyMessageDispatcher.Handle));
        messageDispatcher.RegisterSequentiallyHandler<Command>(sequentiallyMessageDispatcher.Handle);

        sequentiallyMessageDispatcher.RegisterHandler<RenameComponentCommand>(Handle);
        sequentiallyMessageDispatcher.RegisterHandler<ResetCommand>(Handle);
        sequentiallyMessageDispatcher.RegisterHandler<RollbackComponentChangesCommand>(Handle);
        sequentiallyMessageDispatcher.RegisterHandler<RemoveComponentCommand>(Handle);
        sequentiallyMessageDispatcher.RegisterHandler<DisableOnlineModeCommand>(Handle);
    }

    /// <summary>
    /// Failed parsing of a prepared online value records the error message against that variable
    /// and component.
    /// </summary>
    private Task Handle(VariableValueParsingFailedEvent c)
    {
        return _updateOnlineVariableService.UpdatePreparedValueError(c.VariableUId, c.ComponentUId, c.ErrorMessage);
    }

    /// <summary>
    /// After the value is written, the prepared value for that variable is reset.
    /// </summary>
    private Task Handle(VariableWrittenEvent c)
    {
        return _updateOnlineVariableService.ResetPreparedValue(c.VariableUId, c.ComponentUId);
    }

    /// <summary>
    /// A value marked ready to write is recorded as the variable's prepared value.
    /// </summary>
    private Task Handle(VariableReadyToWriteToDeviceEvent c)
    {
        return _updateOnlineVariableService.UpdatePreparedValue(c.VariableUId, c.ComponentUId);
    }

    private Task Handle(ResetCommand c)
    {
        return _resetAllService.ResetAll(c.Header.ReturnChannel);
    }

    /// <summary>
    /// Starts the language server on a POU folder beside the project file, for example
    /// "C:\proj\a.proj" gives "C:\proj\POU". The null-forgiving operator assumes the file name has
    /// a directory part.
    /// </summary>
    private Task Handle(ProjectCreatedEvent ev)
    {
        return _lspDispatcher.Send(new Initialize(
            Path.Combine(Path.GetDirectoryName(ev.FileName)!, "POU"),
            [.. _codeHighlightBrushes.GetTokenTypes()],
            tuple => _presenterManager.Send(new LanguageServerInitialized(
                FList.CreateRange([.. tuple.Item1]),
                FList.CreateRange([.. tuple.Item2])))));
    }

    private Task Handle(BuildComponentCommand c)
    {
        return _buildComponentService.BuildProgramBy(c.ComponentUId, c.Header.ReturnChannel);
    }

    private Task Handle(OpenComponentFromFileCommand c)
    {
        return _openFromFileService.Handle(new DeserializeProgram(c.Header, c.FileNames, c.ComponentUId));
    }

    private Task Handle(RollbackComponentChangesCommand c)
    {
        return _rollbackProgramCodeChangesService.RollbackProgramBy(c.ComponentUId);
    }

    private Task Handle(SaveComponentCommand c)
    {
        return _saveProgramService.SaveProgramBy(c.ComponentUId, c.Header);
    }

    private Task Handle(CreateComponentCommand c)
    {
        // New components are created under a POU subfolder of the requested path, the same folder
        // name used for language server initialization.
        return _createNewProgramService.CreateNewProgram(c.ComponentName, c.ComponentUId, Path.Combine(c.ComponentPath, "POU"), c.Header);
    }

    private Task Handle(RenameComponentCommand c)
    {
        return _renameProgramService.RenameProgramBy(c.ComponentUId, c.NewName, c.Header.ReturnChannel);
    }

    private Task Handle(RemoveComponentCommand c)
    {
        return _removeProgramService.RemoveProgramBy(c.ComponentUId, c.Header.ReturnChannel);
    }

    private Task Handle(OnlineModeEnabledEvent c)
    {
        // Online mode is enabled through the service when the event arrives, whereas disabling is
        // a command sent straight to the presenter manager.
        return _enableOnlineModeService.EnableOnlineMode();
    }

    private Task Handle(DisableOnlineModeCommand c)
    {
        // Sends the presenter-manager DisableOnlineMode, which clears its flag and notifies each
        // presenter.
        return _presenterManager.Send(new Application.Messages.PresenterManager.DisableOnlineMode());
    }

    private static async Task Handle(VerifyComponentCommand c)
    {
        // Verification always replies with a success result and performs no checks of its own.
        await c.Header.ReturnChannel.Send(SuccessfulResult.Instance);
    }

    /// <summary>
    /// Wraps a handler in TryCatch so that a failure replies with SystemErrorResult on the
    /// command's return channel, and the caller gets a result instead of the exception.
    /// </summary>
    private static Func<T, Task> HandleReturnAddressCommand<T>(Func<T, Task> handle)
        where T : ReturnAddressCommand
    {
        return message =>
        {
            return TryCatch(() =>
            {
                return handle(message);
            })
            .MatchError(
                ex => message.Header.ReturnChannel.Send(new SystemErrorResult(ex)).AsTask());
        };
    }
}
