/*
 * Runs one editor tab as a message-driven agent: the constructor starts the Self mailbox and
 * registers one private Handle overload per message type. Typed text flows from
 * TextEditorPresenter into SourceCodeChangesAggregator, which feeds Self.Send. The
 * SourceCodeChangesAggregated handler then refreshes the title and hands the formatted source, the
 * file name and an optional completion request to SourceCodeChangedEventHandler. Completion
 * answers come back to Self as CompletionReceived messages. Unsaved state combines a ViewModel
 * hash snapshot with the flags of the two child presenters and shows as a trailing star in the
 * title. OnClose posts removal and close-document commands, then Dispose stops both agents and
 * unsubscribes from the variable editor.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using AgentModel;
using AgentModel.Contract;
using AvaloniaEdit.Document;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Commands;
using LanguageServerProxy.Messages.Completion;
using LanguageServerProxy.Messages.Requests;
using LanguageServerProxy.Messages.Responses;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.ApplicationLayer.Debug;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;
using StEditor.Application.Messages.OnlineVariablesMessage;
using StEditor.Application.Messages.PresenterManager;
using StEditor.Application.Messages.StEditorPresenter;
using StEditor.Infrastructure.Adapters.Messages.SourceCodeChangesAggregator;
using StEditor.Infrastructure.Adapters.Messages.StEditorPresenter;
using StEditor.Infrastructure.Adapters.ViewModels;
using StEditor.Infrastructure.Details;
using UniformResourceName;
using static FunctionalProgramming.Prelude;
using EnableOnlineMode = StEditor.Application.Messages.EnableOnlineMode;
using DisableOnlineMode = StEditor.Application.Messages.DisableOnlineMode;

namespace StEditor.Infrastructure.Adapters.Presenters;

    /// <summary>
    /// Acts both as a dock tab document and as an IReplyAgent; every IReplyAgent member forwards to
    /// the private Self agent, so outside senders reach the same mailbox the handlers run in.
    /// </summary>
    internal class StEditorPresenter : TabDocument, IReplyAgent, IDisposable
    {
        /// <summary>
        /// UpdateTitle appends this character while IsModified is true and strips it once
        /// everything is saved again.
        /// </summary>
        private const         char                                   EditStar                  = '*';
        /// <summary>
        /// Handed to SourceCodeChangesAggregator as its delay, so edits made close together reach
        /// the presenter as one SourceCodeChangesAggregated batch rather than one message per
        /// keystroke.
        /// </summary>
        private const         int                                    TextChangedDelay          = 300;
        private readonly      IAgent<ILanguageServerMessage>         _lspDispatcher;
        private readonly      IParseSourceCodeService                _parseSourceCodeService;
        private readonly      IAgent                                 _sourceCodeChangesAggregatedEventHandler;
        private readonly      ISyncAgent                             _presenterManager;
        private readonly      IAgent<Exception>                      _errorHandler;
        private readonly      IEventHandler                          _eventHandler;
        private readonly      IChangeOnlineVariableService           _updateOnlineVariableService;
        private readonly      IVerifyOnlineVariableService           _verifyOnlineVariableService;
        private               string                                 _fileName;
        protected readonly    IReplyAgent                            Self;
        protected readonly    IAgent<Messages.SourceCodeChangesAggregator.SourceCodeChanged> SourceCodeChangesAggregator;
        protected readonly    IAgent<IOnlineVariableProxyMessage>    OnlineVariableProxy;
        /// <summary>
        /// Set by CompletionInProgress and cleared at the end of every SourceCodeChangesAggregated
        /// handler; while it is true, TryCreateAutoCompletionRequest yields None for that batch.
        /// </summary>
        protected             bool                                   IsInsertionInProgress;
        /// <summary>
        /// Holds ViewModel.GetHashCode() as captured by MarkAsSaved; IsModified reports a change
        /// whenever the current hash differs from it.
        /// </summary>
        protected             int                                    InitModification;
        protected readonly    MessageRegistrator                     Registrator;
        /// <summary>
        /// A single typed character from this set always asks for completions, without the
        /// identifier check in ShouldRequestAutoComplete.
        /// </summary>
        private static readonly ImmutableArray<char> TriggerCharacter = [':', '.', '\'', '('];
        private OnlineVariablesPresenter? _onlineVariablesPresenter;
        /// <summary>
        /// Goes through SetProperty so bindings see the presenter appear on EnableOnlineMode and
        /// vanish on DisableOnlineMode.
        /// </summary>
        public OnlineVariablesPresenter?        OnlineVariablesPresenter { get => _onlineVariablesPresenter; 
                                                                           set => SetProperty(ref _onlineVariablesPresenter, value); }
        public StEditorViewModel        ViewModel                { get; }
        public VariableEditorPresenter  VariableEditorPresenter  { get; }
        public TextEditorPresenter      TextEditor               { get; }
        public override Urn             DocumentUrn              { get; }

        /// <summary>
        /// Only the base Guid is set here; every readonly agent, presenter and service stays null
        /// on an instance built this way.
        /// </summary>
        internal StEditorPresenter() : base(Guid.NewGuid())
        {
        }

        public StEditorPresenter(
            Guid uniqueId,
            IAgent<Exception> errorHandler,
            IAgent<LogMessage> logAgent,
            VariableEditorPresenter variableEditorPresenter,
            ISyncAgent presenterManager,
            ITaskDelayService taskDelayService,
            IAgent<ILanguageServerMessage> lspDispatcher,
            string fileName,
            string sourceCode,
            FList<string> tokenTypes,
            FList<string> tokenModifiers,
            Adapters.Lsp.ICodeHighlightBrushesSelector stCodeHighlightBrushesSelector,
            IAutoCompletionWindow autoCompletionWindow,
            string componentType,
            string componentName,
            Error? error,
            bool isOnlineModeEnabled,
            Urn editorUrn,
            IParseSourceCodeService parseSourceCodeService,
            IAddNewBreakpointServiceFactory addNewBreakpointServiceFactory,
            IUpdateComponentBreakpointsService updateBreakpointCollectionService,
            IRemoveBreakpointServiceFactory removeBreakpointServiceFactory,
            [InjectAgent(InjectingAgentType.UpdateDiagnosticService)] IAgent updateDiagnosticService,
            [InjectAgent(InjectingAgentType.ComponentValidationThrottle)] IAgent componentValidationThrottle,
            IDiagnosticUnderlineBackgroundRendererFactory diagnosticUnderlineBackgroundRendererFactory,
            Option<int>                 sessionId,
            IEventHandler eventHandler,
            IChangeOnlineVariableService updateOnlineVariableService,
            IVerifyOnlineVariableService verifyOnlineVariableService) : base(uniqueId)
        {
            var typeName = Agent.NameFromType<StEditorPresenter>();
            Registrator = new MessageRegistrator(typeName);
            // TaskScheduler.FromCurrentSynchronizationContext throws when the calling thread has
            // no synchronization context, so the presenter must be built on the UI thread; all
            // registered handlers then run on that context and may touch editor and view model
            // state directly.
            Self        = Agent.Start(typeName,
                                      Registrator.Handle,
                                      Registrator.HandleAsk,
                                      errorHandler.Send,
                                      null,
                                      TaskScheduler.FromCurrentSynchronizationContext(),
                                      false);
            DocumentUrn = editorUrn;
            ViewModel   = new StEditorViewModel(name: componentName,
                                                componentType: componentType,
                                                nameErrorMessage: error);

            _errorHandler                  = errorHandler;
            _eventHandler                  = eventHandler;
            _presenterManager              = presenterManager;
            _parseSourceCodeService        = parseSourceCodeService;
            VariableEditorPresenter        = variableEditorPresenter;
            _updateOnlineVariableService   = updateOnlineVariableService;
            _verifyOnlineVariableService   = verifyOnlineVariableService;
            _lspDispatcher                 = lspDispatcher;
            _fileName                      = fileName;
            // Receives one SourceCodeChanged per aggregated batch and carries it on to the
            // language server dispatcher, the diagnostic service and the validation throttle; it
            // gets this presenter and the editor Urn to tie its results back to this tab.
            _sourceCodeChangesAggregatedEventHandler =
                new SourceCodeChangedEventHandler(errorHandler,
                                                  logAgent,
                                                  updateDiagnosticService,
                                                  _lspDispatcher,
                                                  this,
                                                  UniqueId,
                                                  editorUrn,
                                                  componentValidationThrottle);
            // Its output is Self.Send, so batched changes re-enter this presenter's own mailbox
            // instead of reaching the event handler directly.
            SourceCodeChangesAggregator = new SourceCodeChangesAggregator(Agent.NameAsChild<StEditorPresenter>("DelayAgent"),
                                                                          Self.Send,
                                                                          errorHandler,
                                                                          taskDelayService,
                                                                          TextChangedDelay);
            // TextEditorPresenter receives the aggregator, so keystrokes feed it directly, and
            // this presenter as its parent.
            TextEditor = new TextEditorPresenter(errorHandler: errorHandler,
                                                 tokenTypes: tokenTypes,
                                                 tokenModifiers: tokenModifiers,
                                                 sourceCode: sourceCode,
                                                 isOnlineModeEnabled: isOnlineModeEnabled,
                                                 stCodeHighlightBrushesSelector: stCodeHighlightBrushesSelector,
                                                 autoCompletionWindow: autoCompletionWindow,
                                                 sourceCodeChangesAggregator: SourceCodeChangesAggregator,
                                                 stEditorPresenter: this,
                                                 languageServerProxy: _lspDispatcher,
                                                 diagnosticUnderlineBackgroundRendererFactory: diagnosticUnderlineBackgroundRendererFactory,
                                                 fileName: fileName,
                                                 componentUId: UniqueId,
                                                 editorUrn: editorUrn,
                                                 addNewBreakpointServiceFactory: addNewBreakpointServiceFactory,
                                                 updateBreakpointCollectionService: updateBreakpointCollectionService,
                                                 removeBreakpointServiceFactory: removeBreakpointServiceFactory);
            // Built even when online mode starts off, because EnableOnlineMode later hands this
            // same proxy to each new OnlineVariablesPresenter.
            OnlineVariableProxy = new OnlineVariableProxy(errorHandler, logAgent, eventHandler);
            // When online mode is on at construction, sessionId is expected to hold a value, since
            // Unwrap is called on it here.
            if (isOnlineModeEnabled)
            {
                // Starts with twenty empty variable rows; the same seed list is used again in
                // EnableOnlineMode.
                OnlineVariablesPresenter = new OnlineVariablesPresenter(eventHandler: eventHandler,
                                                                        componentUId: UniqueId,
                                                                        errorHandler: errorHandler,
                                                                        onlineVariableProxy: OnlineVariableProxy,
                                                                        updateOnlineVariableService: updateOnlineVariableService,
                                                                        parent: Self,
                                                                        sessionId: sessionId.Unwrap(),
                                                                        verifyOnlineVariableService: verifyOnlineVariableService,
                                                                        variables: Enumerable.Range(0, 20).Select(_ => OnlineVariableViewModel.AsEmpty()));
            }

            // Removed again in Dispose; without that, the variable editor would keep calling
            // UpdateTitle on a closed tab.
            VariableEditorPresenter.VariablesUpdated += OnVariablesUpdated;
            Registrator.RegisterHandler<SourceCodeChangesAggregated>(Handle);
            Registrator.RegisterHandler<MarkAsSaved>(Handle);
            Registrator.RegisterHandler<UpdateName>(Handle);
            Registrator.RegisterAskHandler<GetSourceCode, string>(Handle);
            Registrator.RegisterHandler<LanguageServerInitialized>(Handle);
            Registrator.RegisterHandler<EnableOnlineMode>(Handle);
            Registrator.RegisterHandler<DisableOnlineMode>(Handle);
            Registrator.RegisterHandler<CompletionReceived>(Handle);
            Registrator.RegisterHandler<CompletionInProgress>(Handle);
            Registrator.RegisterHandler<UpdateDiagnostics>(Handle);
            Registrator.RegisterHandler<RedrawHighlight>(Handle);
            Registrator.RegisterHandler<SetBreakpoints>(Handle);
            Registrator.RegisterHandler<UpdatePossibleBreakpointLocations>(Handle);
            Registrator.RegisterHandler<UpdateDebuggerMarkerLocation>(Handle);
            Registrator.RegisterHandler<RemoveDebuggerMarker>(Handle);
            Registrator.RegisterHandler<UpdateNameIntersectionError>(Handle);
            Registrator.RegisterHandler<UpdateOnlineVariables>(Handle);
            // Messages for the online variable proxy are not handled here; they are wrapped with
            // Self as the sender and relayed, so replies come back through this mailbox.
            Registrator.RegisterHandler<IOnlineVariableProxyMessage>(c => OnlineVariableProxy.Send(new ForwardMessage(Self, c)));
            Registrator.RegisterHandler<ApplyVariablePreparedValue>(Handle);
            Registrator.RegisterHandler<ResetVariablePreparedValue>(Handle);
            Registrator.RegisterHandler<ShowPreparedValueError>(Handle);
            Registrator.RegisterHandler<RemoveOnlineVariables>(Handle);
            Registrator.RegisterHandler<ShowDebuggerLocation>(Handle);
            Registrator.RegisterHandler<ReplaceContent>(Handle);
            InitModification = ViewModel.GetHashCode();
        }

        /// <summary>
        /// True if any one of three sources reports a change: the tab's own ViewModel (name, type,
        /// error state) compared with the snapshot, the variable editor or the text editor. All
        /// three must be clean for the title star to go away.
        /// </summary>
        public override bool IsModified()
        {
            return InitModification != ViewModel.GetHashCode() ||
                   VariableEditorPresenter.IsModified()        ||
                   TextEditor.IsModified();
        }
        
        /// <summary>
        /// Sets the ranges on the editor view model and hands the raw diagnostics to the underline
        /// renderer; a renderer that is not an IDiagnosticRenderer makes this throw
        /// InvalidOperationException.
        /// </summary>
        private void Handle(UpdateDiagnostics c)
        {
            TextEditor.ViewModel.DiagnosticRanges = 
                c.Diagnostics.Select(Translator.From);
            
            (TextEditor.DiagnosticUnderlineBackgroundRenderer as IDiagnosticRenderer
             ?? throw new InvalidOperationException())
             .UpdateDiagnostics(c.Diagnostics);
        }
        
        /// <summary>
        /// The name is stored before UpdateTitle runs, so the new name already counts toward
        /// IsModified and the star is decided against it. The file name is stored afterwards, and
        /// later completion requests and the close command then use the new identifier.
        /// </summary>
        protected virtual void Handle(UpdateName c)
        {
            ViewModel.Name = c.NewName;
            UpdateTitle(c.NewName);

            _fileName = c.FileName;
            TextEditor.UpdateFileName(c.FileName);
        }

        /// <summary>
        /// Answers Ask&lt;string&gt;(GetSourceCode) with the same formatted text, header included,
        /// that goes to the language server.
        /// </summary>
        private string Handle(GetSourceCode _)
        {
            return GetSourceCode();
        }

        /// <summary>
        /// The hash snapshot is taken first and both children are marked saved before UpdateTitle
        /// runs, so IsModified reads false and the star is stripped from the current title.
        /// </summary>
        protected virtual void Handle(MarkAsSaved command)
        {
            InitModification = ViewModel.GetHashCode();
            VariableEditorPresenter.Handle(command);
            TextEditor.MarkAsSaved();
            UpdateTitle(null);
        }

        /// <summary>
        /// Shows the saved state again (roll back): the editor text, whose change reaches the
        /// language server like any edit, and the variable table with its errors.
        /// </summary>
        private void Handle(ReplaceContent c)
        {
            TextEditor.ViewModel.Editor.Text = c.Text;
            VariableEditorPresenter.Initialize(UniqueId, c.Variables, c.TypeNames, c.VariableErrors);
        }

        /// <summary>
        /// Replaces the token legend that was passed to the constructor with the one the server
        /// reported, so later semantic token indices map to the right types and modifiers.
        /// </summary>
        private void Handle(LanguageServerInitialized c)
        {
            TextEditor.TokenColorizingTransformer.UpdateLegend(c.TokenTypes, c.TokenModifiers);
        }

        /// <summary>
        /// Covers only the next aggregated batch; that batch's handler clears the flag after it has
        /// built its message.
        /// </summary>
        private void Handle(CompletionInProgress _)
        {
            IsInsertionInProgress = true;
        }

        private void Handle(SetBreakpoints c)
        {
            TextEditor.SetBreakpointsBy(c.Breakpoints);
        }

        private void Handle(UpdatePossibleBreakpointLocations c)
        {
            TextEditor.UpdatePossibleBreakpointLocationsBy(c.LineNumbers, 
                                                           c.Offsets);
        }
        
        private void Handle(UpdateDebuggerMarkerLocation c)
        {
            TextEditor.UpdateDebuggerMarkerLocation(c.LineNumber);
        }
        
        private void Handle(RemoveDebuggerMarker _)
        {
            TextEditor.UpdateDebuggerMarkerLocation(None);
        }
        
        /// <summary>
        /// Updates are dropped unless the editor view model exists and online mode is on; a missing
        /// OnlineVariablesPresenter also drops them.
        /// </summary>
        private void Handle(UpdateOnlineVariables command)
        {
            TextEditor.ViewModel
                .AsOption()
                .Where(vm => vm.IsOnlineModeEnabled)
                .Tap(_ =>
                {
                    OnlineVariablesPresenter?.UpdateOnlineVariables(command.Variables);
                })
                .Ignore();
        }

        /// <summary>
        /// These four handlers do nothing while OnlineVariablesPresenter is null, which is the case
        /// after DisableOnlineMode.
        /// </summary>
        private void Handle(ApplyVariablePreparedValue c)
        {
            OnlineVariablesPresenter?.UpdateVariablePreparedValue(c.VariableUId);
        }

        private void Handle(ResetVariablePreparedValue c)
        {
            OnlineVariablesPresenter?.ResetVariablePreparedValue(c.VariableUId);
        }
        
        private void Handle(ShowPreparedValueError c)
        {
            OnlineVariablesPresenter?.ShowPreparedValueError(c.ErrorMessage);
        }

        private void Handle(RemoveOnlineVariables c)
        {
            OnlineVariablesPresenter?.RemoveVariablesBy(c.VariableUIds);
        }
        
        /// <summary>
        /// Both Tap steps run for every batch because the chain starts from Some. The completion
        /// request is built inside the second step, before MatchAll clears IsInsertionInProgress,
        /// so a pending CompletionInProgress suppresses exactly this one batch.
        /// </summary>
        private Task Handle(SourceCodeChangesAggregated command)
        {
            return Some(new Unit())
                  .Tap(_ => UpdateTitle(null))
                  .Tap(_ => _sourceCodeChangesAggregatedEventHandler.Send(
                           new Messages.SourceCodeChanged(GetSourceCode(),
                                                          _fileName,
                                                          TryCreateAutoCompletionRequest(command.Changes))))
                  .MatchAll(() => IsInsertionInProgress = false);
        }

        private Option<CompletionListRequest> TryCreateAutoCompletionRequest(FList<Messages.SourceCodeChangesAggregator.SourceCodeChanged> changes)
        {
            return
                Some(changes.LastOrDefault())
                   .Where(_ => !IsInsertionInProgress)
                   .Bind(lastChange =>
                             lastChange.ShouldReset 
                                 ? Some(CreateRequestCompletionList(lastChange.EndOffset,
                                                                    lastChange.EndLine,
                                                                    GetCharacterBy(lastChange.EndLine,
                                                                                   lastChange.EndOffset,
                                                                                   GetSourceCode())))
                                 : Some(new Unit())
                                   .Where(_ => ShouldRequestAutoComplete(lastChange.NewText,
                                                                         lastChange.EndLine, 
                                                                         lastChange.EndOffset))
                                   .Map(_ => CreateRequestCompletionList(lastChange.EndOffset, 
                                                                         lastChange.EndLine, 
                                                                         lastChange.NewText.Last())));
        }

        /// <summary>
        /// The answer is posted to Self rather than shown from the callback, so the UI work runs on
        /// the agent's synchronization context. The editor version is read when the request is
        /// built, so an answer that arrives after further typing is seen as stale. Failures
        /// complete without doing anything, so an unanswered request simply shows no list.
        /// </summary>
        private CompletionListRequest CreateRequestCompletionList(uint offsetInLine, uint lineNumber, char lastCharacterBeforeCaret)
        {
            var version = TextEditor.ViewModel.Editor.Version;
            var request = new CompletionListRequest
            {
                Offset = offsetInLine,
                LineNumber = lineNumber,
                LastCharacterBeforeCaret = lastCharacterBeforeCaret,
                Identifier = new FileIdentifier(_fileName),
                OnSuccess = (CompletionListResponse response) => Self.Send(
                    new CompletionReceived(response.CompletionList,
                                           (int) lineNumber, 
                                           version))
            };
            request.OnFailureV2 = () => Task.CompletedTask;
            return request;
        }

        /// <summary>
        /// Always builds a fresh OnlineVariablesPresenter with the session from the command,
        /// replacing any existing one together with its rows.
        /// </summary>
        protected virtual void Handle(EnableOnlineMode c)
        {
            TextEditor.ViewModel.IsOnlineModeEnabled = true;
            OnlineVariablesPresenter = new OnlineVariablesPresenter(eventHandler: _eventHandler,
                                                                    componentUId: UniqueId,
                                                                    errorHandler: _errorHandler,
                                                                    onlineVariableProxy: OnlineVariableProxy,
                                                                    updateOnlineVariableService: _updateOnlineVariableService,
                                                                    parent: Self,
                                                                    sessionId: c.SessionId,
                                                                    verifyOnlineVariableService: _verifyOnlineVariableService,
                                                                    variables: Enumerable.Range(0, 20).Select(_ => OnlineVariableViewModel.AsEmpty()));
        }

        /// <summary>
        /// Each item is translated together with the version stored in the message.
        /// AsImmutableArray wraps the new array without copying it.
        /// </summary>
        protected virtual void Handle(CompletionReceived c)
        {
            TextEditor.ShowAutoCompletion(ImmutableCollectionsMarshal.AsImmutableArray(
                                              c.CompletionItems.Select(item =>
                                                               Translator.From(item,
                                                                               _errorHandler,
                                                                               this,
                                                                               c.DocumentVersionAtRequest)).ToArray()));
        }

        /// <summary>
        /// Dropping the presenter also makes the online variable handlers above do nothing until
        /// the next EnableOnlineMode.
        /// </summary>
        private void Handle(DisableOnlineMode _)
        {
            TextEditor.DisableOnlineMode();
            OnlineVariablesPresenter = null;
        }

        protected virtual Task Handle(RedrawHighlight command)
        {
            return TextEditor.TokenColorizingTransformer.Send(
                   new RedrawCodeHighlight(command.Tokens
                                                  .Aggregate(ImmutableArray<SemanticToken>.Empty,
                                                             (acc, current) =>
                                                                 current.Line > 0
                                                                     ? acc.Add(new SemanticToken(current.Line - 1,
                                                                                                 current.Offset,
                                                                                                 current.Length,
                                                                                                 current.TokenType,
                                                                                                 current.TokenModifier))
                                                                     : acc)));
        }

        /// <summary>
        /// A Some sets the name error shown on the view model and a None clears it, so each message
        /// fully replaces the previous state.
        /// </summary>
        protected virtual void Handle(UpdateNameIntersectionError c)
        {
            c.Error.Match(
                error => ViewModel.NameError = error,
                () => ViewModel.NameError    = null);
        }

        private void Handle(ShowDebuggerLocation _) => TextEditor.ShowDebuggerLocation();

        /// <summary>
        /// Edits in the variable editor count toward IsModified, so the star is recomputed whenever
        /// the variable editor reports a change.
        /// </summary>
        private void OnVariablesUpdated(object? sender, EventArgs e)
        {
            UpdateTitle();
        }

        /// <summary>
        /// A null argument keeps the current title and only fixes the star. Example: title "Main"
        /// while modified becomes "Main*", and "Main*" stays as is. Once nothing is modified,
        /// "Main*" becomes "Main".
        /// </summary>
        internal void UpdateTitle(string? newTitle = null)
        {
            newTitle ??= Title;
            var hasEditStar = newTitle.EndsWith(EditStar);
            if (IsModified())
            {
                if (!hasEditStar)
                {
                    newTitle += EditStar;
                }
            }
            else
            {
                if (hasEditStar)
                {
                    newTitle = newTitle[..^1];
                }
            }

            Title = newTitle;
        }

        /// <summary>
        /// Only one-character, non-blank input can trigger completion. A trigger character always
        /// does. A letter, digit or underscore does only if the word it ends starts with a letter
        /// or underscore. Example: typing "3" after "x2" walks back to 'x' and returns true; typing
        /// "5" in "105" stops at '1' and returns false.
        /// </summary>
        private bool ShouldRequestAutoComplete(string lastInputText, uint line, uint offsetInLine)
        {
            if (string.IsNullOrWhiteSpace(lastInputText) || lastInputText.Length != 1) return false;

            var inputText = lastInputText.Single();

            if (TriggerCharacter.Contains(inputText))
            {
                return true;
            }

            if (!IsIdentifierContinue(inputText)) return false;

            // GetOffset takes a one-based line and column; adding one to the column and
            // subtracting one from the result puts offset one position before the column given by
            // offsetInLine.
            var offset = TextEditor.ViewModel.Editor.GetOffset((int)line, (int)offsetInLine + 1) - 1;

            // Walks left over letters, digits and underscores; the offset > 0 bound stops the walk
            // at the start of the document.
            while (offset > 0 && IsIdentifierContinue(TextEditor.ViewModel.Editor.GetCharAt(offset - 1)))
            {
                offset--;
            }

            return IsIdentifierStart(TextEditor.ViewModel.Editor.GetCharAt(offset));
        }

        /// <summary>
        /// The text sent to the server and returned by GetSourceCode is the editor text formatted
        /// with the component type and name, not the raw editor text.
        /// </summary>
        protected virtual string GetSourceCode()
        {
            return _parseSourceCodeService.Format(ViewModel.ComponentType, ViewModel.Name, TextEditor.ViewModel.Editor.Text, null);
        }

        /// <summary>
        /// Only ASCII letters count; other Unicode letters neither continue nor start an identifier
        /// here.
        /// </summary>
        private static bool IsIdentifierContinue(char c)
        {
            return char.IsAsciiLetterOrDigit(c) || c == '_';
        }
    
        private static bool IsIdentifierStart(char c)
        {
            return char.IsAsciiLetter(c) || c == '_';
        }
        
        /// <summary>
        /// Adds the header length to the line's start offset and the column, then returns the
        /// character just before that position in the full formatted text, or '\0' when the
        /// position is past its end. Example: a header of length 10, a line start of 20 and column
        /// 4 give position 34, so allInputText[33] is returned.
        /// </summary>
        protected virtual char GetCharacterBy(uint lineNumber, uint offsetInLine, string allInputText)
        {
            return Some(GetSourceCodeHeader().Length + TextEditor.ViewModel.Editor.GetLineByNumber((int)lineNumber).Offset + (int)offsetInLine)
                   .Map(offset =>
                            offset > allInputText.Length
                                ? '\0'
                                : allInputText[offset - 1])
                   .GetOrElse(() => throw new InvalidOperationException());
        }
        
        /// <summary>
        /// Environment.NewLine is "\r\n" on Windows and "\n" elsewhere, so the header length that
        /// GetCharacterBy adds depends on the platform.
        /// </summary>
        protected virtual string GetSourceCodeHeader()
        {
            return ViewModel.ComponentType + " " + ViewModel.Name + Environment.NewLine;
        }

        /// <summary>
        /// A veto from base.OnClose leaves the tab fully working. Otherwise the presenter manager
        /// is told to drop this tab and the server is told to close the file under its current
        /// name. If the dispatcher is not an ISyncAgent, this throws before Dispose runs.
        /// </summary>
        public override bool OnClose()
        {
            if (!base.OnClose()) return false;
            _presenterManager.Post(new RemovePresenterByComponentUId(UniqueId));
            (_lspDispatcher as ISyncAgent<ILanguageServerMessage>)
                          .AsOption()
                          .Match(
                               syncAgent =>
                               {
                                   var command = new CloseDocumentCommand
                                   {
                                       Identifier = new FileIdentifier(_fileName),
                                       OnSuccess = () => Task.CompletedTask,
                                       OnFailure = () => Task.CompletedTask
                                   };

                                   syncAgent.Post(command);
                               },
                               () => throw new InvalidOperationException());

            Dispose();
            return true;
        }

        /// <summary>
        /// The aggregator is stopped before Self because it forwards batches into Self.Send.
        /// </summary>
        public void Dispose()
        {
            SourceCodeChangesAggregator.Stop();
            ((IAgent)Self).Stop();
            VariableEditorPresenter.VariablesUpdated -= OnVariablesUpdated;
        }

        public Task Send(object message)
        {
            return ((IAgent)Self).Send(message);
        }

        public StopWaiting Stop()
        {
            return ((IAgent)Self).Stop();
        }

        public string Name => ((IAgent)Self).Name;

        public Task<TResult> Ask<TResult>(object message)
        {
            return Self.Ask<TResult>(message);
        }
        
        /// <summary>
        /// A payload-free signal with one shared Instance; the private constructor means every
        /// sender uses that same object.
        /// </summary>
        public sealed class CompletionInProgress
        {
            internal static readonly CompletionInProgress Instance = new();

            private CompletionInProgress()
            {
            }
        }

        /// <summary>
        /// Carries the translated-later completion items together with the request's line and the
        /// editor version read when the request was built.
        /// </summary>
        protected sealed class CompletionReceived
        {
            internal int                         LineNumber                { get; }
            internal ImmutableArray<CompletionItem> CompletionItems           { get; }
            internal ITextSourceVersion?            DocumentVersionAtRequest  { get; }

            internal CompletionReceived(
                ImmutableArray<CompletionItem> completionItems,
                int                            lineNumber,
                ITextSourceVersion?            documentVersionAtRequest)
            {
                CompletionItems          = completionItems;
                LineNumber               = lineNumber;
                DocumentVersionAtRequest = documentVersionAtRequest;
            }
        }
    }
