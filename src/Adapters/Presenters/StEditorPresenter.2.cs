/*
 * Runs a program editor tab whose message handlers execute on an agent scheduled on the UI
 * synchronization context. Text edits go from the text editor into a changes aggregator, which
 * reports back to this agent. The handler then refreshes the title, sends the formatted source to
 * the language server dispatcher, and may request completion. Completion results return through a
 * callback that posts CompletionReceived to the same agent. The modified state combines a
 * view-model hash snapshot with the variable and text editor presenters. Closing notifies the
 * presenter manager and the language server, then stops both agents and unhooks the variables
 * event.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Alta.Themes;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Completion;
using UniformResourceName;
using UniformResourceName.Interfaces;
using AgentModel;
using AgentModel.Contract;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.Messages;
using StEditor.Infrastructure.Adapters.ViewModels;
using StEditor.Infrastructure.Details;
using static FunctionalProgramming.Prelude;

namespace StEditor.Infrastructure.Adapters.Presenters
{
    class StEditorPresenter : TabDocument, IReplyAgent, IAgent, IDisposable
    {
        /// <summary>
        /// Appended to the title while there are unsaved changes and stripped once there are none;
        /// see UpdateTitle.
        /// </summary>
        private const char EditStar = '*';
        /// <summary>
        /// Typing any one of these characters requests completion, whatever text comes before it.
        /// </summary>
        private static readonly ImmutableArray<Char> TriggerCharacter = [':', '.', '\'', '(',];
        /// <summary>
        /// Delay value handed to SourceCodeChangesAggregator.
        /// </summary>
        private const Int32 TextChangedDelay = 300;

        private readonly IAgent<ILanguageServerMessage> _lspDispatcher;
        private readonly IParseSourceCodeService _parseSourceCodeService;
        private readonly ISyncAgent _presenterManager;
        private readonly IAgent<Exception> _errorHandler;
        private readonly string _fileUri;

        protected IReplyAgent Self;
        protected IAgent<SourceCodeChanged> SourceCodeChangesAggregator;

        /// <summary>
        /// Set by CompletionInProgress so that the aggregated change produced by inserting a
        /// completion does not start another completion request;
        /// Handle(SourceCodeChangesAggregated) clears it.
        /// </summary>
        protected bool IsInsertionInProgress;
        /// <summary>
        /// Hash of the view model as of the last save, zero until then; IsModified compares the
        /// current hash against it.
        /// </summary>
        protected Int32 InitModification;

        protected MessageRegistrator Registrator;

        public StEditorViewModel ViewModel { get; }
        public VariableEditorPresenter VariableEditorPresenter { get; }
        public TextEditorPresenter TextEditor { get; }

        public override Urn DocumentUrn { get; } = Urn.FromNss(Constants.ProgramPluginName);

        /// <summary>
        /// Creates only a new Guid; no agent, view model or editor presenters are built.
        /// </summary>
        internal StEditorPresenter() : base(Guid.NewGuid()) { }

        public StEditorPresenter(
            Guid uniqueId,
            IAgent<Exception> errorHandler,
            VariableEditorPresenter variableEditorPresenter,
            ISyncAgent presenterManager,
            ITaskDelayService taskDelayService,
            IAgent<ILanguageServerMessage> lspDispatcher,
            String fileName,
            FList<String> tokenTypes,
            FList<String> tokenModifiers,
            ICodeHighlightBrushes stCodeHighlightBrushes,
            IAutoCompletionWindow autoCompletionWindow,
            string componentType,
            string componentName,
            bool isOnlineModeEnabled,
            IParseSourceCodeService parseSourceCodeService) : base(uniqueId)
        {
            String baseName = Agent.NameFromType<StEditorPresenter>();
            Registrator = new MessageRegistrator(baseName);
            // The agent's tasks use the scheduler of the current synchronization context, so
            // construction must run where one exists;
            // TaskScheduler.FromCurrentSynchronizationContext throws otherwise.
            Self = Agent.Start(
                baseName,
                Registrator.Handle,
                Registrator.HandleAsk,
                errorHandler.Send,
                null,
                TaskScheduler.FromCurrentSynchronizationContext(),
                false);

            ViewModel = new StEditorViewModel(componentName, componentType);

            _errorHandler = errorHandler;
            _presenterManager = presenterManager;
            _parseSourceCodeService = parseSourceCodeService;
            VariableEditorPresenter = variableEditorPresenter;
            _lspDispatcher = lspDispatcher;
            // The aggregator reports through Self.Send, so aggregated edits arrive at
            // Handle(SourceCodeChangesAggregated) on this presenter's agent.
            SourceCodeChangesAggregator = new SourceCodeChangesAggregator(
                Agent.NameAsChild<StEditorPresenter>("DelayAgent"),
                Self.Send,
                errorHandler,
                taskDelayService,
                TextChangedDelay);

            _fileUri = $"file:///{fileName}";

            TextEditor = new TextEditorPresenter(
                errorHandler,
                tokenTypes,
                tokenModifiers,
                isOnlineModeEnabled,
                stCodeHighlightBrushes,
                autoCompletionWindow,
                SourceCodeChangesAggregator);

            // Removed again in Dispose.
            VariableEditorPresenter.VariablesUpdated += OnVariablesUpdated;

            // Each registration routes one message type received by Self to its Handle overload;
            // GetSourceCode is an ask whose reply is the formatted source.
            Registrator.RegisterHandler<SourceCodeChangesAggregated>(Handle);
            Registrator.RegisterHandler<MarkAsSaved>(Handle);
            Registrator.RegisterHandler<UpdateName>(Handle);
            Registrator.RegisterAskHandler<GetSourceCode, String>(Handle);
            Registrator.RegisterHandler<LanguageServerInitialized>(Handle);
            Registrator.RegisterHandler<EnableOnlineMode>(Handle);
            Registrator.RegisterHandler<DisableOnlineMode>(Handle);
            Registrator.RegisterHandler<CompletionReceived>(Handle);
            Registrator.RegisterHandler<CompletionInProgress>(Handle);
            Registrator.RegisterHandler<RedrawHighlight>(Handle);
        }

        protected virtual void Handle(UpdateName c)
        {
            ViewModel.Name = c.NewName;
            UpdateTitle(c.NewName);
        }

        public override Boolean IsModified() => InitModification != ViewModel.GetHashCode()
                                                || VariableEditorPresenter.IsModified()
                                                || TextEditor.IsModified();

        private String Handle(GetSourceCode _) => GetSourceCode();

        protected virtual void Handle(MarkAsSaved command)
        {
            // Snapshot the view-model hash so that later name changes show as modified again.
            InitModification = ViewModel.GetHashCode();
            VariableEditorPresenter.Handle(command);
            TextEditor.Handle(command);
            UpdateTitle();
        }

        /// <summary>
        /// Replaces the token legend with the types and modifiers reported by the server.
        /// </summary>
        private void Handle(LanguageServerInitialized c) =>
            TextEditor.TokenColorizingTransformer.UpdateLegend(c.TokenTypes, c.TokenModifiers);

        private void Handle(CompletionInProgress _) => IsInsertionInProgress = true;

        /// <summary>
        /// The title update and the send of the formatted source always run first. Only the last
        /// change is then considered, and nothing more happens while a completion is being
        /// inserted. A ShouldReset change requests completion at its end, using the character found
        /// at that position in the formatted source. Any other change requests completion only if
        /// ShouldRequestAutoComplete accepts the single typed character. MatchAll then clears
        /// IsInsertionInProgress.
        /// </summary>
        private Task Handle(SourceCodeChangesAggregated command) =>
            Some(Unit.Default)
                    .Tap(_ => UpdateTitle())
                    .Tap(_ => _lspDispatcher.Send(new SourceCodeChangedV2(GetSourceCode(), _fileUri, this)))
                    .Map(_ => command.Changes.LastOrDefault())
                    .Where(_ => !IsInsertionInProgress)
                    .IfElse(
                        lastChange => lastChange.ShouldReset,
                        lastChange => RequestAutoCompletion(lastChange.EndOffset, lastChange.EndLine,
                            GetCharacterBy(lastChange.EndLine, lastChange.EndOffset, GetSourceCode())),
                        lastChange =>
                        (from _ in Some(Unit.Default)
                            where ShouldRequestAutoComplete(lastChange.NewText, lastChange.EndLine, lastChange.EndOffset)
                            select _)
                            .Tap(_ => RequestAutoCompletion(lastChange.EndOffset, lastChange.EndLine, lastChange.NewText.Last())))
                    .MatchAll(() => IsInsertionInProgress = false);

        protected virtual void Handle(EnableOnlineMode _) => TextEditor.ViewModel.IsOnlineModeEnabled = true;

        protected virtual void Handle(CompletionReceived c)
        {
            // Each server item is translated with this presenter as context; LineNumber is not
            // used here.
            var completionData = new List<CompletionItemData>();
            foreach (var cd in c.CompletionItems
                         .Select(item => Translator.From(item, _errorHandler, this))) completionData.Add(cd);

            TextEditor.ShowAutoCompletion(ImmutableCollectionsMarshal.AsImmutableArray(completionData.ToArray()));
        }

        protected virtual void Handle(DisableOnlineMode _) => TextEditor.ViewModel.IsOnlineModeEnabled = false;

        protected virtual Task Handle(RedrawHighlight command) =>
            TextEditor.TokenColorizingTransformer.Send(new RedrawCodeHighlight(command.Tokens
                .Aggregate(ImmutableArray<SemanticToken>.Empty, (acc, current) =>
                    current.Line > 0
                        ? acc.Add(
                            new SemanticToken(
                                current.Line - 1,
                                current.Offset,
                                current.Length,
                                current.TokenType,
                                current.TokenModifier))
                        : acc)));

        private void OnVariablesUpdated(object? sender, EventArgs e) => UpdateTitle();

        internal void UpdateTitle(String? newTitle = default)
        {
            // With no argument the current Title is kept. For example, "Main" becomes "Main*" when
            // modified, and "Main*" becomes "Main" when not.
            newTitle ??= Title;
            Boolean isTitleEndsWithEditStar = newTitle.EndsWith(EditStar);

            if (IsModified())
            {
                if (!isTitleEndsWithEditStar)
                {
                    newTitle += EditStar;
                }
            }
            else if (isTitleEndsWithEditStar)
            {
                newTitle = newTitle[..^1];
            }

            Title = newTitle;
        }

        private Boolean ShouldRequestAutoComplete(String lastInputText, UInt32 line, UInt32 offsetInLine)
        {
            // Only a single typed character counts, so empty, whitespace or multi-character
            // changes such as pastes never trigger completion.
            if (String.IsNullOrWhiteSpace(lastInputText) || lastInputText.Length != 1)
            {
                return false;
            }

            Char character = lastInputText.Single();

            if (TriggerCharacter.Contains(character))
            {
                return true;
            }

            // Past this point the character continues an identifier, so the whole word is checked
            // to see that it starts like one.
            if (!IsIdentifierContinue(character))
            {
                return false;
            }

            // Converting the column after the end to an offset and stepping back one gives the
            // typed character's offset. The loop then walks left, stopping at offset 0 or before a
            // non-identifier character.
            Int32 startOfCurrentString = TextEditor.ViewModel.Editor.GetOffset((Int32)line, (Int32)offsetInLine + 1) - 1;
            while (startOfCurrentString > 0 &&
                   IsIdentifierContinue(TextEditor.ViewModel.Editor.GetCharAt(startOfCurrentString - 1)))
            {
                --startOfCurrentString;
            }

            // For example, "a1b" walks back to 'a' and returns true, while "12b" stops on '1' and
            // returns false, so numbers do not open completion.
            return IsIdentifierStart(TextEditor.ViewModel.Editor.GetCharAt(startOfCurrentString));
        }

        private Task RequestAutoCompletion(UInt32 offsetInLine, UInt32 lineNumber, Char lastCharacterBeforeCaret)
        {
            // The callback posts CompletionReceived to Self, so the results are handled on this
            // presenter's agent instead of inside the callback.
            return _lspDispatcher.Send(
                new RequestCompletionListV2(
                    offsetInLine: offsetInLine,
                    lineNumber: lineNumber,
                    lastCharacterBeforeCaret: lastCharacterBeforeCaret,
                    _fileUri,
                    OnCompletionReceived: items => Self.Send(new CompletionReceived(items, (Int32)lineNumber))));
        }

        /// <summary>
        /// Wraps the editor text with the component type and name. This formatted string is what
        /// the language server and GetSourceCode askers receive.
        /// </summary>
        protected virtual String GetSourceCode() =>
            _parseSourceCodeService.Format(ViewModel.ComponentType, ViewModel.Name, TextEditor.ViewModel.Editor.Text, null);

        /// <summary>
        /// ASCII only: accented letters and other Unicode letters are not identifier characters
        /// here.
        /// </summary>
        private static Boolean IsIdentifierContinue(Char c) => Char.IsAsciiLetterOrDigit(c) || c == '_';

        private static Boolean IsIdentifierStart(Char c) => Char.IsAsciiLetter(c) || c == '_';

        /// <summary>
        /// Returns '\0' when the editor offset lies at or past the end of the given text.
        /// </summary>
        protected virtual Char GetCharacterBy(UInt32 lineNumber, UInt32 offsetInLine, String allInputText) =>
            Some(TextEditor!.ViewModel.Editor
                    .GetOffset((Int32)lineNumber, (Int32)offsetInLine))
                .Map(offset => offset >= allInputText.Length
                    ? '\0'
                    : allInputText[offset])
                .GetOrElse(() => throw new InvalidOperationException());

        /// <summary>
        /// Carries server completion items back to the agent; only the completion callback creates
        /// it.
        /// </summary>
        protected sealed class CompletionReceived
        {
            internal CompletionReceived(ImmutableArray<CompletionItem> completionItems, Int32 lineNumber)
            {
                CompletionItems = completionItems;
                LineNumber = lineNumber;
            }

            internal Int32 LineNumber { get; }
            internal ImmutableArray<CompletionItem> CompletionItems { get; }
        }

        public sealed class CompletionInProgress
        {
            /// <summary>
            /// The constructor is private, so the static Instance is the only value of this
            /// message.
            /// </summary>
            private CompletionInProgress() { }

            internal static readonly CompletionInProgress Instance = new CompletionInProgress();
        }

        public override Boolean OnClose()
        {
            // If the base refuses to close, nothing is notified or disposed.
            if (!base.OnClose())
            {
                return false;
            }

            // The manager is posted to before the dispatcher check, so a dispatcher that is not an
            // ISyncAgent<ILanguageServerMessage> throws only after the removal has been sent.
            _presenterManager.Post(new PresenterManager.RemovePresenterByComponentUId(UniqueId));
            (_lspDispatcher as ISyncAgent<ILanguageServerMessage>).AsOption()
                .Match(syncAgent =>
                        syncAgent.Post(new ProgramClosedV2(FileUri: _fileUri)),
                    () => throw new InvalidOperationException());

            Dispose();
            return true;
        }

        public void Dispose()
        {
            // The aggregator sends into Self, so it is stopped first; the event is unhooked last.
            SourceCodeChangesAggregator.Stop();
            Self.Stop();
            VariableEditorPresenter.VariablesUpdated -= OnVariablesUpdated;
        }

        /// <summary>
        /// IReplyAgent members forward to the internal agent, so outside messages pass through the
        /// same registrator.
        /// </summary>
        public Task Send(object message) => Self.Send(message);
        public StopWaiting Stop() => Self.Stop();
        public string Name => Self.Name;
        public Task<TResult> Ask<TResult>(object message) => Self.Ask<TResult>(message);
    }
}
