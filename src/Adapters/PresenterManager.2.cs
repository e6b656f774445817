/*
 * Keeps one editor presenter per component UId and routes presenter-level messages to them. Each
 * add handler builds a program, function or function-block presenter from the injected services
 * and the shared state held here (token types, token modifiers, online-mode flag), then loads the
 * text and title, stores it in the map and replies with PresenterCreated when a sender is given.
 * Language-server initialization and online-mode changes first update the shared state, so
 * presenters created later start with it, and then reach every presenter already in the map.
 * Lookups return null for unknown UIds.
 */
using AgentModel;
using AgentModel.Contract;
using AgentModel.Implementations;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.Messages.PresenterManager;
using StEditor.Application;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.Messages;
using StEditor.Infrastructure.Adapters.Presenters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EditorModule.MessageSystem;

namespace StEditor.Infrastructure.Adapters;
internal class PresenterManager : BaseReplyAgent
{
    /// <summary>
    /// Map from component UId to its presenter; add handlers write to it,
    /// RemovePresenterByComponentUId deletes from it, and the broadcast handlers iterate its
    /// values.
    /// </summary>
    private readonly Dictionary<Guid, StEditorPresenter> _presenters;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IParseSourceCodeService _parseSourceCodeService;
    private readonly IAddNewVariableService _addNewVariableService;
    private readonly IChangeVariableService _changeVariableService;
    private readonly IRemoveVariableService _removeVariableService;
    private readonly IChangeOnlineVariableService _updateOnlineVariableService;
    private readonly ISequentiallyMessageDispatcher _sequentiallyMessageDispatcher;
    private readonly ITaskDelayService _taskDelayService;
    private readonly ISyncAgent _syncAgent;
    private readonly IAgent<ILanguageServerMessage> _lspDispatcher;
    private readonly ICodeHighlightBrushes _stCodeHighlightBrushes;
    private readonly EditorModule.MessageSystem.IEventHandler _eventHandler;
    private readonly IAutoCompletionWindow _autoCompletionWindow;
    private readonly IAgent<LogMessage> _logAgent;
    /// <summary>
    /// Set by LanguageServerInitialized; a presenter receives the value held at the moment it is
    /// constructed, and those already built get the message forwarded instead.
    /// </summary>
    private FList<string> _tokenTypes;
    private FList<string> _tokenModifiers;
    /// <summary>
    /// Passed into each new presenter's constructor so it opens in the current mode without waiting
    /// for the next toggle message.
    /// </summary>
    private bool _isOnlineModeEnabled;

    private void Handle(RemovePresenterByComponentUId c)
    {
        // Dictionary.Remove does nothing for a UId that is not present, so repeated removals are
        // harmless.
        _presenters.Remove(c.ComponentUId);
    }

    private Task Handle(AddNewProgramPresenter c)
    {
        var presenter = new ProgramPresenter(
            c.ComponentUId,
            _errorHandler,
            _logAgent,
            new VariableEditorPresenter(
                _addNewVariableService,
                _changeVariableService,
                _removeVariableService,
                _errorHandler,
                _sequentiallyMessageDispatcher),
            _syncAgent,
            _taskDelayService,
            _lspDispatcher,
            c.FileName,
            _tokenTypes,
            _tokenModifiers,
            _stCodeHighlightBrushes,
            _autoCompletionWindow,
            c.Content.ComponentType,
            c.Title,
            _isOnlineModeEnabled,
            _eventHandler,
            _parseSourceCodeService,
            _updateOnlineVariableService);

        // Text is assigned after construction, from the loaded component content; only the program
        // path also initializes the variable editor with variables, type names and errors here.
        presenter.TextEditor.ViewModel.Editor.Text = c.Content.Content;
        presenter.VariableEditorPresenter.Initialize(c.ComponentUId, c.Variables, c.TypeNames, c.Errors);
        presenter.UpdateTitle(c.Title);

        // The indexer replaces any earlier presenter stored for the same UId rather than throwing
        // as Add would.
        _presenters[c.ComponentUId] = presenter;
        // With no sender the handler completes at once and nobody is told; otherwise the reply
        // carries the presenter and its variable editor.
        return c.Sender?.Send(new PresenterCreated(c.ComponentUId, presenter, presenter.VariableEditorPresenter)) ?? Task.CompletedTask;
    }

    private Task Handle(AddNewFunctionPresenter c)
    {
        var presenter = new FunctionPresenter(
            c.ComponentUId,
            _errorHandler,
            new VariableEditorPresenter(
                _addNewVariableService,
                _changeVariableService,
                _removeVariableService,
                _errorHandler,
                _sequentiallyMessageDispatcher),
            _syncAgent,
            _taskDelayService,
            _lspDispatcher,
            c.FileName,
            _tokenTypes,
            _stCodeHighlightBrushes.GetOrDefault(),
            _tokenModifiers,
            _stCodeHighlightBrushes,
            _autoCompletionWindow,
            c.Content.ComponentType,
            c.Title,
            c.Content.ReturnType,
            _isOnlineModeEnabled,
            _parseSourceCodeService);

        presenter.TextEditor.ViewModel.Editor.Text = c.Content.Content;
        presenter.UpdateTitle(c.Title);

        _presenters[c.ComponentUId] = presenter;
        return c.Sender?.Send(new PresenterCreated(c.ComponentUId, presenter, presenter.VariableEditorPresenter)) ?? Task.CompletedTask;
    }

    private Task Handle(AddNewFunctionBlockPresenter c)
    {
        var presenter = new FunctionBlockPresenter(
            c.ComponentUId,
            _errorHandler,
            new VariableEditorPresenter(
                _addNewVariableService,
                _changeVariableService,
                _removeVariableService,
                _errorHandler,
                _sequentiallyMessageDispatcher),
            _syncAgent,
            _taskDelayService,
            _lspDispatcher,
            c.FileName,
            _tokenTypes,
            _tokenModifiers,
            _stCodeHighlightBrushes,
            _autoCompletionWindow,
            c.Content.ComponentType,
            c.Title,
            _isOnlineModeEnabled,
            _parseSourceCodeService);

        presenter.TextEditor.ViewModel.Editor.Text = c.Content.Content;
        presenter.UpdateTitle(c.Title);

        _presenters[c.ComponentUId] = presenter;
        return c.Sender?.Send(new PresenterCreated(c.ComponentUId, presenter, presenter.VariableEditorPresenter)) ?? Task.CompletedTask;
    }

    private StEditorPresenter? Handle(GetPresenterByComponentUId c)
    {
        // Returns null when no presenter is stored for the UId, for example after it was removed.
        return _presenters.GetValueOrDefault(c.ComponentUId);
    }

    private Task Handle(LanguageServerInitialized command)
    {
        // Token types and modifiers are stored before forwarding, so the same lists reach both the
        // existing presenters and those created afterwards.
        return Prelude.Some(command)
            .Tap(c => _tokenTypes = c.TokenTypes)
            .Tap(c => _tokenModifiers = c.TokenModifiers)
            .Tap(c => Task.WhenAll(_presenters.Values.Select(presenter => presenter.Send(c))));
    }

    private Task Handle(EnableOnlineMode c)
    {
        // The flag is set first so presenters added later start in online mode; existing
        // presenters get the application-layer EnableOnlineMode message, not the incoming one.
        return Prelude.Some(c)
            .Tap(_ => _isOnlineModeEnabled = true)
            .Tap(_ => Task.WhenAll(_presenters.Values.Select(presenter => presenter.Send(new Application.Messages.EnableOnlineMode()))));
    }

    private Task Handle(DisableOnlineMode c)
    {
        // Mirror of EnableOnlineMode: clears the flag, then sends the application-layer
        // DisableOnlineMode to each stored presenter.
        return Prelude.Some(c)
            .Tap(_ => _isOnlineModeEnabled = false)
            .Tap(_ => Task.WhenAll(_presenters.Values.Select(presenter => presenter.Send(new Application.Messages.DisableOnlineMode()))));
    }
}
