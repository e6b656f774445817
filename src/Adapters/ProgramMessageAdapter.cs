/*
 * Routes incoming editor events and return-address commands for program components to application
 * services and orchestrators. The constructor registers one handler per message type, and every
 * handler hands its work to the dispatcher as a deferred delegate. Commands about one component
 * also pass that component's id, or ids, to the dispatcher, while session-wide commands pass none.
 * Some delegates take a completion header from the dispatcher and place it in a fresh
 * orchestrator's context; others call a service directly. Failures raised by a command handler are
 * sent back on the command's return channel as a SystemErrorResult.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AgentModel.Contract;
using AgentModel.Implementations;
using EditorModule.MessageSystem;
using EditorModule.Messages.Commands;
using EditorModule.Messages.Commands.OnlineMode;
using EditorModule.Messages.Events;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.CommandResults.OnlineMode;
using EditorModule.Messages.Events.OnlineMode;
using FunctionalProgramming;
using System.Collections.Immutable;
using UniformResourceName;
using System.IO;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Infrastructure.Adapters.Lsp;
using AgentModel.Messages;
using StEditor.Application.ApplicationLayer.Debug;
using StEditor.Application.ApplicationLayer.Debug.UpdateBreakpointCollectionOrchestrator;

namespace StEditor.Infrastructure.Adapters;

/// <summary>
/// A message consumer that owns no state beyond its injected collaborators; all behaviour is wired
/// in the constructor through the base class's handler registration.
/// </summary>
internal class ProgramMessageAdapter : MessageConsumer {
    /// <summary>
    /// The consumer identifies itself under the program plugin name, so it receives the messages
    /// addressed to that plugin.
    /// </summary>
    public override Urn PluginUrn { get; } = Urn.FromNss(Constants.ProgramPluginName);

    /// <summary>
    /// Fields named as factories build a new orchestrator or service from a context for each
    /// message, while the other fields are called directly and are reused across messages.
    /// </summary>
    private readonly IRenameComponentOrchestratorFactory _renameComponentOrchestratorFactory;
    private readonly IBuildComponentService _buildComponentService;
    private readonly IAddNewComponentService _createNewProgramService;
    private readonly IResetAllService _resetAllService;
    private readonly IUpdateOnlineVariableService _updateOnlineVariableService;
    private readonly ISaveComponentService _saveProgramService;
    private readonly IRollbackComponentOrchestratorFactory _rollbackComponentCodeChangesFactory;
    private readonly IRemoveComponentService _removeProgramService;
    private readonly IEnableOnlineModeOrchestratorFactory _enableOnlineModeOrchestratorFactory;
    private readonly IOpenFromFileServiceOrchestratorFactory _openFromFileService;
    private readonly ICodeHighlightBrushesSelector _codeHighlightBrushesSelector;
    private readonly ISyncComponentNameOrchestratorFactory _syncComponentNameOrchestratorFactory;
    private readonly IChangeFileNameService _changeFileNameService;
    private readonly IInitializeStEditorService _initializeStEditorService;
    private readonly IUpdateDebuggerLocationServiceFactory _updateDebuggerLocationOrchestratorFactory;
    private readonly IRemoveDebuggerLocationServiceFactory _removeDebuggerLocationServiceFactory;
    private readonly IUpdateBreakpointCollectionServiceFactory _updateBreakpointCollectionServiceFactory;
    private readonly IPollBreakpointsService _pollBreakpointsService;
    private readonly IRemoveOnlineVariablesServiceFactory _removeOnlineVariablesServiceFactory;

    /// <summary>
    /// The error agent's Send is handed to the base consumer; the verify, disable-online and
    /// show-debugger-location factories are not kept in fields but are captured by the lambdas
    /// registered below.
    /// </summary>
    public ProgramMessageAdapter(
        IAgent<Exception> errorHandler, 
        IRemoveComponentService removeProgramService,
        IAddNewComponentService createNewProgramService,
        IMessageDispatcherWithConfirmation coordinator,
        IResetAllService resetAllService,
        ISaveComponentService saveProgramService,
        IRollbackComponentOrchestratorFactory rollbackComponentCodeChangesService,
        IRenameComponentOrchestratorFactory renameComponentOrchestratorFactory,
        IBuildComponentService buildComponentService, 
        IOpenFromFileServiceOrchestratorFactory openFromFileService,
        ICodeHighlightBrushesSelector codeHighlightBrushesSelector,
        IUpdateOnlineVariableService updateOnlineVariableService,
        ISyncComponentNameOrchestratorFactory syncComponentNameOrchestratorFactory,
        IChangeFileNameService changeFileNameService,
        IVerifyComponentOrchestratorFactory verifyComponentOrchestratorFactory,
        IEnableOnlineModeOrchestratorFactory enableOnlineModeOrchestratorFactory,
        IInitializeStEditorService initializeStEditorService,
        IUpdateDebuggerLocationServiceFactory updateDebuggerLocationOrchestratorFactory,
        IRemoveDebuggerLocationServiceFactory removeDebuggerLocationServiceFactory,
        IDisableOnlineModeServiceFactory disableOnlineModeServiceFactory,
        IUpdateBreakpointCollectionServiceFactory updateBreakpointCollectionServiceFactory,
        IPollBreakpointsService pollBreakpointsServiceFactory,
        IRemoveOnlineVariablesServiceFactory removeOnlineVariablesServiceFactory,
        IShowDebuggerLocationOrchestratorFactory showDebuggerLocationOrchestratorFactory
        ) : base(errorHandler.Send) {
        _removeProgramService = removeProgramService;
        _createNewProgramService = createNewProgramService;
        _resetAllService = resetAllService;
        _saveProgramService = saveProgramService;
        _rollbackComponentCodeChangesFactory = rollbackComponentCodeChangesService;
        _renameComponentOrchestratorFactory = renameComponentOrchestratorFactory;
        _buildComponentService = buildComponentService;
        _openFromFileService = openFromFileService;
        _enableOnlineModeOrchestratorFactory = enableOnlineModeOrchestratorFactory;
        _codeHighlightBrushesSelector = codeHighlightBrushesSelector;
        _updateOnlineVariableService = updateOnlineVariableService;
        _syncComponentNameOrchestratorFactory = syncComponentNameOrchestratorFactory;
        _changeFileNameService = changeFileNameService;
        _initializeStEditorService = initializeStEditorService;
        _updateDebuggerLocationOrchestratorFactory = updateDebuggerLocationOrchestratorFactory;
        _removeDebuggerLocationServiceFactory = removeDebuggerLocationServiceFactory;
        _updateBreakpointCollectionServiceFactory = updateBreakpointCollectionServiceFactory;
        _pollBreakpointsService = pollBreakpointsServiceFactory;
        _removeOnlineVariablesServiceFactory = removeOnlineVariablesServiceFactory;

        // Events are registered without the return-address wrapper, so no SystemErrorResult is
        // sent for them, and they are forwarded without component ids.
        RegisterEventHandler<ProjectCreatedEvent>(e => coordinator.Forward(Handle(e)));
        RegisterEventHandler<VariableReadyToWriteToDeviceEvent>(e => coordinator.Forward(Handle(e)));
        RegisterEventHandler<VariableWrittenEvent>(e => coordinator.Forward(Handle(e)));
        RegisterEventHandler<VariableValueParsingFailedEvent>(e => coordinator.Forward(Handle(e)));

        // Each command handler is wrapped so that an exception raised while forwarding becomes an
        // error result for the sender instead of escaping the registration.
        RegisterCommandHandler<EnableOnlineModeCommand>(HandleReturnAddressCommand<EnableOnlineModeCommand>(
                c => coordinator.Forward(Handle(c))));
        RegisterCommandHandler<RemoveAllBreakpointsCommand>(HandleReturnAddressCommand<RemoveAllBreakpointsCommand>(
                c => coordinator.Forward(Handle(c))));
        RegisterCommandHandler<RequestBreakpointsCommand>(HandleReturnAddressCommand<RequestBreakpointsCommand>(
                c => coordinator.Forward(Handle(c))));
        // Component-scoped commands pass their ComponentUId to the dispatcher alongside the work,
        // in a collection expression, so the dispatcher knows which component the work concerns.
        RegisterCommandHandler<SyncComponentNameCommand>(HandleReturnAddressCommand<SyncComponentNameCommand>(
                c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        RegisterCommandHandler<ChangeFileNameByComponentCommand>(HandleReturnAddressCommand<ChangeFileNameByComponentCommand>(
                c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        RegisterCommandHandler<BuildComponentCommand>(HandleReturnAddressCommand<BuildComponentCommand>(
                c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        RegisterCommandHandler<SaveComponentCommand>(HandleReturnAddressCommand<SaveComponentCommand>(
                c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        RegisterCommandHandler<CreateComponentCommand>(HandleReturnAddressCommand<CreateComponentCommand>(
                c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        RegisterCommandHandler<OpenComponentFromFileCommand>(HandleReturnAddressCommand<OpenComponentFromFileCommand>(
            c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        // Verify builds its orchestrator inline rather than through a Handle overload; the header
        // supplied by the dispatcher and the command's return channel both go into the context
        // before Start runs.
        RegisterCommandHandler<VerifyComponentCommand>(HandleReturnAddressCommand<VerifyComponentCommand>(
            c => coordinator.Forward(
                    header => verifyComponentOrchestratorFactory.CreateForProgram(
                            new VerifyComponentContext(c.ComponentUId, c.Header.ReturnChannel, header)).Start(), 
                    [c.ComponentUId])));
        RegisterCommandHandler<ResetCommand>(HandleReturnAddressCommand<ResetCommand>(
                c => coordinator.Forward(Handle(c))));
        RegisterCommandHandler<RenameComponentCommand>(HandleReturnAddressCommand<RenameComponentCommand>(
                c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        RegisterCommandHandler<RollbackComponentChangesCommand>(HandleReturnAddressCommand<RollbackComponentChangesCommand>(
                c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        // Removal is the only registration that passes two ids, the component and its parent,
        // since removing a child concerns both.
        RegisterCommandHandler<RemoveComponentCommand>(HandleReturnAddressCommand<RemoveComponentCommand>(
                c => coordinator.Forward(Handle(c), [c.ComponentUId, c.ParentComponentUId])));
        RegisterCommandHandler<UpdateDebuggerLocationCommand>(HandleReturnAddressCommand<UpdateDebuggerLocationCommand>(
            c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        RegisterCommandHandler<RemoveDebuggerMarkerCommand>(HandleReturnAddressCommand<RemoveDebuggerMarkerCommand>(
            c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        RegisterCommandHandler<RemoveOnlineVariablesCommand>(HandleReturnAddressCommand<RemoveOnlineVariablesCommand>(
            c => coordinator.Forward(Handle(c), [c.ComponentUId])));
        // Disabling online mode and showing the debugger location are session-wide, so they are
        // forwarded with no component ids; their context still carries the dispatcher's header.
        RegisterCommandHandler<DisableOnlineModeCommand>(HandleReturnAddressCommand<DisableOnlineModeCommand>(
            c => coordinator.Forward(
                    header => disableOnlineModeServiceFactory.Create(
                            new DisableOnlineModeContext(header, c.Header.ReturnChannel)).Start())));
        RegisterCommandHandler<ShowDebuggerLocationCommand>(HandleReturnAddressCommand<ShowDebuggerLocationCommand>(
            c => coordinator.Forward(
                    header => showDebuggerLocationOrchestratorFactory.Create(
                            new ShowDebuggerLocationOrchestratorContext(c.Header.ReturnChannel, header)).Start())));
    }

    /// <summary>
    /// Every Handle overload only builds a delegate; nothing runs until the dispatcher invokes it.
    /// A failed parse records the error message against the variable's prepared value in the given
    /// component.
    /// </summary>
    private Func<Task> Handle(VariableValueParsingFailedEvent c) =>
        () => _updateOnlineVariableService.UpdatePreparedValueError(
            c.VariableUId, c.ComponentUId, c.ErrorMessage);

    /// <summary>
    /// Once the variable has been written to the device, the prepared value is reset for that
    /// variable and component.
    /// </summary>
    private Func<Task> Handle(VariableWrittenEvent c) =>
        () => _updateOnlineVariableService.ResetPreparedValue(
            c.VariableUId, c.ComponentUId);

    /// <summary>
    /// A value ready for writing is marked as prepared; the event carries no value, only the
    /// variable and component ids.
    /// </summary>
    private Func<Task> Handle(VariableReadyToWriteToDeviceEvent c) =>
        () =>_updateOnlineVariableService.UpdatePreparedValue(
            c.VariableUId, c.ComponentUId);        

    /// <summary>
    /// Reset affects the whole editor, so only the return channel is passed, with no component id.
    /// </summary>
    private Func<Task> Handle(ResetCommand c) =>
            () =>_resetAllService.ResetAll(c.Header.ReturnChannel);
    
    /// <summary>
    /// The highlighter's token types are copied into a new collection with a spread and passed with
    /// the project's file name, so initialisation gets its token list at project creation.
    /// </summary>
    private Func<Task> Handle(ProjectCreatedEvent ev) =>
        () => _initializeStEditorService.Initialize(
            ev.FileName,[.. _codeHighlightBrushesSelector.GetTokenTypes()]);    

    private Func<Task> Handle(BuildComponentCommand c) =>
        () => _buildComponentService.BuildProgramBy(c.ComponentUId, c.Header.ReturnChannel);

    /// <summary>
    /// Orchestrator-based handlers take the CompletionHeader from the dispatcher and place it in
    /// the context together with the return channel, then Start the orchestrator built for that
    /// message.
    /// </summary>
    private Func<CompletionHeader, Task> Handle(OpenComponentFromFileCommand c) =>
        header => _openFromFileService
            .CreateForProgram(new OpenComponentContext(c.ComponentUId, c.FileNames, 
            c.Header.ReturnChannel, header))
            .Start();

    private Func<CompletionHeader, Task> Handle(RollbackComponentChangesCommand c) =>
        header => _rollbackComponentCodeChangesFactory.CreateForProgram(
            new RollbackComponentContext(c.ComponentUId, 
                c.Header.ReturnChannel, header))
            .Start();

    /// <summary>
    /// Save and create pass the whole command header rather than just the return channel, unlike
    /// the other direct service calls.
    /// </summary>
    private Func<Task> Handle(SaveComponentCommand c) =>
        () => _saveProgramService.SaveProgramBy(c.ComponentUId, c.Header);

    /// <summary>
    /// New programs are placed in a POU folder under the given component path; a ComponentPath of
    /// Project gives Project, a separator, then POU.
    /// </summary>
    private Func<Task> Handle(CreateComponentCommand c) =>
        () => _createNewProgramService.CreateNewProgram(c.ComponentName, c.ComponentUId, 
            Path.Combine(c.ComponentPath, "POU"), c.Header);

    private Func<CompletionHeader, Task> Handle(RenameComponentCommand c) =>
        header => _renameComponentOrchestratorFactory.CreateForProgram(
            new RenameComponentContext(c.ComponentUId, c.NewName, c.Header.ReturnChannel, header)).Start();

    /// <summary>
    /// Removal calls the service with only the component id; the parent id is used solely for the
    /// dispatcher registration above.
    /// </summary>
    private Func<Task> Handle(RemoveComponentCommand c) =>
        () => _removeProgramService.RemoveProgramBy(c.ComponentUId, c.Header.ReturnChannel);

    /// <summary>
    /// The session id and the possible breakpoints from the command go into the context, so the
    /// orchestrator starts with both.
    /// </summary>
    private Func<CompletionHeader, Task> Handle(EnableOnlineModeCommand c) =>
        header => _enableOnlineModeOrchestratorFactory.Create(
            new EnableOnlineModeContext(c.Header.ReturnChannel, c.PossibleBreakpoints, c.SessionId, header)).Start();

    private Func<CompletionHeader, Task> Handle(SyncComponentNameCommand c) =>
        header => _syncComponentNameOrchestratorFactory.CreateForProgram(
            new SyncComponentNameContext(c.ComponentUId, c.NewName, c.Header.ReturnChannel, header)).Start();

    private Func<Task> Handle(ChangeFileNameByComponentCommand c) =>
        () => _changeFileNameService.ChangeProgramFileNameByName(c.ComponentUId, c.Header.ReturnChannel);

    /// <summary>
    /// The range from the command is passed with the component id, so the new debugger location
    /// covers that range.
    /// </summary>
    private Func<CompletionHeader, Task> Handle(UpdateDebuggerLocationCommand c) =>
        header => _updateDebuggerLocationOrchestratorFactory.Create(c.Header.ReturnChannel, c.ComponentUId, c.Range, header).Start();

    private Func<CompletionHeader, Task> Handle(RemoveDebuggerMarkerCommand c) =>
        header => _removeDebuggerLocationServiceFactory.Create(c.Header.ReturnChannel, c.ComponentUId, header).Start();

    /// <summary>
    /// The breakpoint orchestrator is wrapped in an option so two Tap steps can run in order: the
    /// remove-all configuration message, carrying the return channel, is sent first, then Start is
    /// called, so the orchestrator begins already configured.
    /// </summary>
    private Func<CompletionHeader, Task> Handle(RemoveAllBreakpointsCommand c) =>
        header => Prelude.Some(_updateBreakpointCollectionServiceFactory.Create(header))
            .Tap(orchestrator => orchestrator.Send(new ConfigureForRemoveAll(c.Header.ReturnChannel)))
            .Tap(orchestrator => orchestrator.Start());

    /// <summary>
    /// Polling is session-wide and takes only the return channel; no header from the dispatcher is
    /// used.
    /// </summary>
    private Func<Task> Handle(RequestBreakpointsCommand c) =>
        () => _pollBreakpointsService.Start(c.Header.ReturnChannel);

    /// <summary>
    /// The variable ids are copied into an array and then into an FList before being placed in the
    /// context with the component id, return channel and header.
    /// </summary>
    private Func<CompletionHeader, Task> Handle(RemoveOnlineVariablesCommand c) =>
        header => _removeOnlineVariablesServiceFactory.Create(
            new RemoveOnlineVariablesContext(c.ComponentUId, FList.CreateRange(c.VariableUIds.ToArray()),
            c.Header.ReturnChannel, header)).Start();

    /// <summary>
    /// Wraps a command handler so that an error caught by TryCatch is sent as a SystemErrorResult
    /// on that command's return channel, and the send is returned as a Task; a handler that
    /// succeeds gives no extra message.
    /// </summary>
    private static Func<T, Task> HandleReturnAddressCommand<T>(Func<T, Task> handle)
        where T : ReturnAddressCommand =>
            message => Prelude.TryCatch(() => handle(message))
                .MatchError(
                    ex => message.Header.ReturnChannel.Send(new SystemErrorResult(ex)).AsTask());
}
