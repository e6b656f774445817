/*
 * Keeps one editor presenter per component UId and answers messages that create, look up or remove
 * them. Every new presenter gets the shared services plus the manager's current language-server
 * token lists, online flag and session id, so a view opened after the language server starts or
 * online mode switches on begins in the same state as the views already open. When those settings
 * change, the manager first updates its fields and then forwards the change to every stored
 * presenter. Handlers are registered in the constructor and run on the task scheduler of the
 * synchronization context that is current when the constructor runs.
 */
using StEditor.Application.ApplicationLayer;
using StEditor.Application.ApplicationLayer.Debug;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.BoundaryObjects.Exceptions;
using Alta.Themes;
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using AgentModel.Messages;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using StEditor.Application;
using StEditor.Application.Messages;
using StEditor.Application.Messages.PresenterManager;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.Presenters;
using Open.ChannelExtensions;
using EditorModule.MessageSystem;
using static FunctionalProgramming.Prelude;
using EnableOnlineMode = StEditor.Application.Messages.PresenterManager.EnableOnlineMode;
using DisableOnlineMode = StEditor.Application.Messages.PresenterManager.DisableOnlineMode;

namespace StEditor.Infrastructure.Adapters;

internal class PresenterManager : BaseReplyAgent {
    /// <summary>
    /// Keyed by component UId. Adding a UId that is already present replaces the stored presenter,
    /// and removal only drops the entry, so nothing here disposes of or notifies the old presenter.
    /// </summary>
    private readonly Dictionary<Guid, StEditorPresenter> _presenters;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IParseSourceCodeService _parseSourceCodeService;
    private readonly IAddNewVariableService _addNewVariableService;
    private readonly IChangeVariableService _changeVariableService;
    private readonly IRemoveVariableService _removeVariableService;
    private readonly IChangeOnlineVariableService _updateOnlineVariableService;
    private readonly ISequentiallyMessageDispatcher _sequentiallyMessageDispatcher;
    private readonly IAddNewBreakpointServiceFactory _addNewBreakpointServiceFactory;
    private readonly IUpdateComponentBreakpointsService _updateBreakpointCollectionService;
    private readonly IRemoveBreakpointServiceFactory _removeBreakpointServiceFactory;
    private readonly ITaskDelayService _taskDelayService;
    private readonly ISyncAgent _syncAgent;
    private readonly IAgent<ILanguageServerMessage> _lspDispatcher;
    private readonly ICodeHighlightBrushesSelector _stCodeHighlightBrushesSelector;
    private readonly IEventHandler _eventHandler;
    private readonly IAutoCompletionWindow _autoCompletionWindow;
    private readonly IAgent<LogMessage> _logAgent;
    private readonly IAgent _updateDiagnosticService;
    private readonly IAgent _componentValidationThrottle;
    private readonly IDiagnosticUnderlineBackgroundRendererFactory _diagnosticUnderlineBackgroundRendererFactory;
    private readonly IVerifyOnlineVariableService _verifyOnlineVariableService;
    /// <summary>
    /// Copied into every presenter created afterwards and reported back in PresenterAdded;
    /// EnableOnlineMode sets it and DisableOnlineMode clears it.
    /// </summary>
    private bool _isOnlineModeEnabled;

    /// <summary>
    /// Both lists start empty until LanguageServerInitialized arrives. Presenters created before
    /// that get the lists later through the forwarded message; presenters created after it get them
    /// in the constructor.
    /// </summary>
    private FList<string> _tokenTypes = FList.CreateRange(ReadOnlySpan<string>.Empty);
    private FList<string> _tokenModifiers = FList.CreateRange(ReadOnlySpan<string>.Empty);
    /// <summary>
    /// None while offline; holds the online session id from EnableOnlineMode so that new presenters
    /// join the running session.
    /// </summary>
    private Option<int> _sessionId = None;
    public PresenterManager(
        IAgent<Exception> errorHandler,
        IAgent<LogMessage> logAgent,
        IAddNewVariableService addNewVariableService,
        IChangeVariableService changeVariableService,
        IRemoveVariableService removeVariableService,
        ISequentiallyMessageDispatcher sequentiallyMessageDispatcher,
        ITaskDelayService taskDelayService,
        IAgent<ILanguageServerMessage> lspDispatcher,
        ICodeHighlightBrushesSelector stCodeHighlightBrushesSelector,
        IAutoCompletionWindow autoCompletionWindow,
        IEventHandler eventHandler,
        IParseSourceCodeService parseSourceCodeService,
        IChangeOnlineVariableService updateOnlineVariableService,
        [InjectAgent(InjectingAgentType.UpdateDiagnosticsAgent)]
        IAgent updateDiagnosticService,
        [InjectAgent(InjectingAgentType.ComponentValidationThrottle)]
        IAgent componentValidationThrottle,
        IDiagnosticUnderlineBackgroundRendererFactory diagnosticUnderlineBackgroundRendererFactory,
        IAddNewBreakpointServiceFactory addNewBreakpointServiceFactory,
        IUpdateComponentBreakpointsService updateBreakpointCollectionService,
        IRemoveBreakpointServiceFactory removeBreakpointServiceFactory,
        IVerifyOnlineVariableService verifyOnlineVariableService) : base(errorHandler, logAgent,
        TaskScheduler.FromCurrentSynchronizationContext()) {
        _errorHandler = errorHandler;
        _logAgent = logAgent;
        _addNewVariableService = addNewVariableService;
        _changeVariableService = changeVariableService;
        _removeVariableService = removeVariableService;
        _sequentiallyMessageDispatcher = sequentiallyMessageDispatcher;
        _taskDelayService = taskDelayService;
        _lspDispatcher = lspDispatcher;
        _stCodeHighlightBrushesSelector = stCodeHighlightBrushesSelector;
        _eventHandler = eventHandler;
        _updateOnlineVariableService = updateOnlineVariableService;
        _updateDiagnosticService = updateDiagnosticService;
        _componentValidationThrottle = componentValidationThrottle;
        _diagnosticUnderlineBackgroundRendererFactory = diagnosticUnderlineBackgroundRendererFactory;
        _autoCompletionWindow = autoCompletionWindow;
        _addNewBreakpointServiceFactory = addNewBreakpointServiceFactory;
        _updateBreakpointCollectionService = updateBreakpointCollectionService;
        _removeBreakpointServiceFactory = removeBreakpointServiceFactory;
        _verifyOnlineVariableService = verifyOnlineVariableService;
        _autoCompletionWindow = autoCompletionWindow;
        _parseSourceCodeService = parseSourceCodeService;
        _presenters = new Dictionary<Guid, StEditorPresenter>();
        // One sync agent is started here and handed to every presenter, so all views share it; it
        // is given this manager's Send and the error handler's Send as its callbacks.
        _syncAgent = Agent.StartSync(Agent.NameAsChild<PresenterManager>("Sync"),
            Self.Send, errorHandler.Send, default,
            default, false);

        // Only the lookup is an ask handler that returns a value. The other messages get no reply,
        // though the add handlers report back through the message's own OnPresenterAdded callback.
        RegisterAskHandler<GetPresenterByComponentUId, StEditorPresenter>(Handle);
        RegisterHandler<AddNewProgramPresenter>(Handle);
        RegisterHandler<AddNewFunctionPresenter>(Handle);
        RegisterHandler<AddNewFunctionBlockPresenter>(Handle);
        RegisterHandler<RemovePresenterByComponentUId>(Handle);
        RegisterHandler<LanguageServerInitialized>(Handle);
        RegisterHandler<EnableOnlineMode>(Handle);
        RegisterHandler<DisableOnlineMode>(Handle);
    }

    /// <summary>
    /// Removing an unknown UId leaves the dictionary unchanged, because Dictionary.Remove then just
    /// returns false.
    /// </summary>
    private void Handle(RemovePresenterByComponentUId c) {
        _presenters.Remove(c.ComponentUId);
    }

    /// <summary>
    /// Each view gets its own VariableEditorPresenter, while the services, sync agent, token lists,
    /// online flag and session id are shared from this manager.
    /// </summary>
    private Task Handle(AddNewProgramPresenter c) {
        var presenter = new ProgramPresenter(c.ComponentUId, _errorHandler, _logAgent,
            new VariableEditorPresenter(_addNewVariableService, _changeVariableService, _removeVariableService, _errorHandler, _sequentiallyMessageDispatcher), 
            _syncAgent, _taskDelayService, _lspDispatcher, c.FileName, c.Content.Content,
            _tokenTypes, _tokenModifiers, _stCodeHighlightBrushesSelector, _autoCompletionWindow, c.Content.ComponentType,
            c.ProgramName, c.ProgramError, _isOnlineModeEnabled, _eventHandler, _parseSourceCodeService,
            _updateOnlineVariableService, _updateDiagnosticService, _componentValidationThrottle,
            _diagnosticUnderlineBackgroundRendererFactory, _addNewBreakpointServiceFactory,
            _updateBreakpointCollectionService, _removeBreakpointServiceFactory, _sessionId, _verifyOnlineVariableService);
        
        // The variable editor is filled from the message's variables, type names and errors
        // before the title is set.
        presenter.VariableEditorPresenter.Initialize(c.ComponentUId, c.Variables, c.TypeNames, c.Errors);
        presenter.UpdateTitle(c.Title);

        // The presenter is stored before the callback runs, so it is registered under its UId by
        // the time the caller learns of it.
        _presenters[c.ComponentUId] = presenter;
        // The returned task is the caller's callback; PresenterAdded carries the presenter's
        // UniqueId, not the component UId used as the dictionary key.
        return c.OnPresenterAdded(new PresenterAdded(presenter.UniqueId, _isOnlineModeEnabled, presenter));
    }


    /// <summary>
    /// Same flow as for programs, except that the function's return type is also passed.
    /// </summary>
    private Task Handle(AddNewFunctionPresenter c) {
        var presenter = new FunctionPresenter(c.ComponentUId, _errorHandler, _logAgent,
            new VariableEditorPresenter(_addNewVariableService, _changeVariableService, _removeVariableService, _errorHandler, _sequentiallyMessageDispatcher),
            _syncAgent, _taskDelayService, _lspDispatcher, c.FileName, c.Content.Content,
            _tokenTypes, _stCodeHighlightBrushesSelector.GetOrDefault(), _tokenModifiers, _stCodeHighlightBrushesSelector, _autoCompletionWindow, c.Content.ComponentType,
            c.FunctionName, c.FunctionError, c.Content.ReturnType, _isOnlineModeEnabled,
            _parseSourceCodeService,
            _updateOnlineVariableService, _addNewBreakpointServiceFactory,
            _updateBreakpointCollectionService, _removeBreakpointServiceFactory,
            _updateDiagnosticService, _componentValidationThrottle, _diagnosticUnderlineBackgroundRendererFactory, _eventHandler, _sessionId, _verifyOnlineVariableService);
        presenter.VariableEditorPresenter.Initialize(c.ComponentUId, c.Variables, c.TypeNames, c.Errors);
        presenter.UpdateTitle(c.Title);

        _presenters[c.ComponentUId] = presenter;

        return c.OnPresenterAdded(new PresenterAdded(presenter.UniqueId, _isOnlineModeEnabled, presenter));
    }

    /// <summary>
    /// Same flow as for functions, but without a return type.
    /// </summary>
    private Task Handle(AddNewFunctionBlockPresenter c) {
        var presenter = new FunctionBlockPresenter(c.ComponentUId, _errorHandler, _logAgent,
            new VariableEditorPresenter(_addNewVariableService, _changeVariableService, _removeVariableService, _errorHandler, _sequentiallyMessageDispatcher), 
            _syncAgent, _taskDelayService, _lspDispatcher, c.FileName, c.Content.Content,
            _tokenTypes, _tokenModifiers, _stCodeHighlightBrushesSelector, _autoCompletionWindow, c.Content.ComponentType,
            c.FunctionBlockName, c.FunctionBlockError, _isOnlineModeEnabled,
            _parseSourceCodeService,
            _updateOnlineVariableService, _updateDiagnosticService, _componentValidationThrottle,
            _diagnosticUnderlineBackgroundRendererFactory, _eventHandler, _addNewBreakpointServiceFactory,
            _updateBreakpointCollectionService, _removeBreakpointServiceFactory, _sessionId, _verifyOnlineVariableService);
        presenter.VariableEditorPresenter.Initialize(c.ComponentUId, c.Variables, c.TypeNames, c.Errors);
        presenter.UpdateTitle(c.Title);

        _presenters[c.ComponentUId] = presenter;

        return c.OnPresenterAdded(new PresenterAdded(presenter.UniqueId, _isOnlineModeEnabled, presenter));
    }

    /// <summary>
    /// Returns null when no presenter is stored for the UId, so callers must check the reply.
    /// </summary>
    private StEditorPresenter Handle(GetPresenterByComponentUId c) { return _presenters.GetValueOrDefault(c.ComponentUId); }

    /// <summary>
    /// The token lists are stored before anything is forwarded, so presenters created while the
    /// sends are still pending already get the new lists. Existing presenters receive the same
    /// message, and all sends are awaited together.
    /// </summary>
    private Task Handle(LanguageServerInitialized command) {
        return Some(command)
            .Tap(c => { _tokenTypes = c.TokenTypes; })
            .Tap(c => { _tokenModifiers = c.TokenModifiers; })
            .Tap(c =>
                Task.WhenAll(_presenters.Values.Select(
                    presenter => presenter.Send(c))));
    }

    /// <summary>
    /// Switches the manager and all views online at once. The caller's OnEnabled receives only the
    /// UIds of program views, while every view of any kind gets the application-level
    /// EnableOnlineMode with the session id, and both tasks are awaited together. Example: with
    /// program A, function F and program B open, OnEnabled gets A and B, and all three views are
    /// told to go online.
    /// </summary>
    private Task Handle(EnableOnlineMode c) {
        return Some(c)
            .Tap(_ => { _isOnlineModeEnabled = true; })
            .Tap(_ => { _sessionId = c.OnlineSessionId; })
            .Tap(_ => Task.WhenAll(
                c.OnEnabled(ImmutableCollectionsMarshal.AsImmutableArray(_presenters.Aggregate(ImmutableArray<Guid>.Empty, 
                        (presenterUIds, presenter) => presenter.Value is ProgramPresenter ? presenterUIds.Add(presenter.Key) : presenterUIds)
                    .AsSpan()
                    .ToArray())),
                Task.WhenAll(_presenters.Values.Select(
                        presenter => presenter.Send(new StEditor.Application.Messages.EnableOnlineMode(c.OnlineSessionId))))
                ));
    }

    /// <summary>
    /// Mirrors enabling: the flag and session id are cleared first, so views created afterwards
    /// start offline, and then every stored view is told to leave online mode.
    /// </summary>
    private Task Handle(DisableOnlineMode c) {
        return Some(c)
            .Tap(_ => { _isOnlineModeEnabled = false; })
            .Tap(_ => { _sessionId = None; })
            .Tap(_ =>
                Task.WhenAll(_presenters.Values.Select(
                    presenter => presenter.Send(new StEditor.Application.Messages.DisableOnlineMode()))));
    }
}
