/*
 * Presents an AvaloniaEdit document and turns its edits and completion requests into
 * SourceCodeChanged messages for the changes aggregator. The constructor builds the view model
 * first, then the token colorizer, the breakpoint margin and the breakpoint transformer; the last
 * two share that view model. GetLspPosition converts each document change from character offsets
 * to line and column positions, and the change is then sent. A completion request sends a reset at
 * the caret position instead. Failures on either path go to the error handler rather than
 * escaping.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using AvaloniaEdit.Document;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EditorModule.Messages;
using EditorModule.Messages.MessageSystem;
using FunctionalProgramming;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.Messages;
using StEditor.Infrastructure.Adapters.ViewModels;
using StEditor.Infrastructure.Details;
using Alta.Themes.Services;
using System.Collections.Immutable;

namespace StEditor.Infrastructure.Adapters.Presenters;

internal class TextEditorPresenter : ObservableObject
{
    /// <summary>
    /// Hash code of ViewModel captured at the last MarkAsSaved; it stays zero until then.
    /// </summary>
    private int _initModification;
    private readonly AgentModel.Contract.IAgent<Exception> _errorHandler;
    private readonly AgentModel.Contract.IAgent<SourceCodeChanged> _sourceCodeChangesAggregator;
    private readonly IAutoCompletionWindow _autoCompletionWindow;

    internal TextEditorPresenter() { }

    public TextEditorPresenter
    (
        AgentModel.Contract.IAgent<Exception> errorHandler,
        FList<string> tokenTypes,
        FList<string> tokenModifiers,
        bool isOnlineModeEnabled,
        ICodeHighlightBrushes stCodeHighlightBrushes,
        IAutoCompletionWindow autoCompletionWindow,
        AgentModel.Contract.IAgent<SourceCodeChanged> sourceCodeChangesAggregator)
    {
        _errorHandler = errorHandler;
        _sourceCodeChangesAggregator = sourceCodeChangesAggregator;
        _autoCompletionWindow = autoCompletionWindow;
        ViewModel = new TextEditorViewModel(new TextDocument(), isOnlineModeEnabled);
        LoadedCommand = new RelayCommand<object>(OnLoaded);
        // Completion can only be requested while online mode is off.
        RequestCompletionCommand = new AsyncRelayCommand<AvaloniaEdit.Editing.Caret>(OnRequestCompletion, _ => !ViewModel.IsOnlineModeEnabled);
        ViewModel.Editor.Changed += EditorOnChanged;
        TokenColorizingTransformer = new TokenColorizingTransformer(tokenTypes, tokenModifiers, stCodeHighlightBrushes);
        BreakpointMargin = new BreakpointMargin(ViewModel);
        BreakpointTextTransformer = new BreakpointHighlightTextTransformer(stCodeHighlightBrushes, ViewModel);
    }

    public IRelayCommand<object> LoadedCommand { get; }

    public IAsyncRelayCommand<AvaloniaEdit.Editing.Caret> RequestCompletionCommand { get; }

    /// <summary>
    /// Пресентер всегда хранит актуальную ViewModel.
    /// </summary>
    public TextEditorViewModel ViewModel { get; }

    public TokenColorizingTransformer? TokenColorizingTransformer { get; set; }

    public BreakpointMargin? BreakpointMargin { get; set; }

    public BreakpointHighlightTextTransformer? BreakpointTextTransformer { get; set; }

    /// <summary>
    /// Проверка наличия изменений в ViewModel.
    /// </summary>
    public bool IsModified()
    {
        // Reports a change whenever the view model's current hash code differs from the one stored
        // by Handle(MarkAsSaved).
        return this._initModification != ViewModel.GetHashCode();
    }

    public void ShowAutoCompletion(ImmutableArray<CompletionItemData> completionItems)
    {
        _autoCompletionWindow.Show(completionItems, this);
    }

    public void Handle(MarkAsSaved b)
    {
        this._initModification = ViewModel.GetHashCode();
    }

    private void OnLoaded(object? textArea)
    {
        // A null text area is skipped; otherwise the completion window is attached to it.
        textArea
            .AsOption()
            .Tap(area => _autoCompletionWindow.Initialize(area));
    }

    private Task OnRequestCompletion(AvaloniaEdit.Editing.Caret? caret)
    {
        // A null caret sends nothing. Otherwise the caret offset becomes a line and column
        // position, and a reset at that single point is sent; a failed attempt is passed to the
        // error handler.
        return Prelude
            .TryCatch(() => caret
                .AsOption()
                .Map(c => c.Offset)
                .Map(GetLspPosition)
                .Tap(line => _sourceCodeChangesAggregator.Send(SourceCodeChanged.AsReset(line.line, line.offset))))
            .OnFailure(exception => _errorHandler.Send(exception))
            .Ignore();
    }

    /// <summary>
    /// This is an async void event handler, so every exception is caught here and forwarded to the
    /// error handler instead of being left to the event source.
    /// </summary>
    private async void EditorOnChanged(object? sender, DocumentChangeEventArgs e)
    {
        try
        {
            // When the mapped offset equals the change offset, the end position comes from offset
            // plus insertion length; for example, inserting "ab" at offset 5 gives an end at
            // offset 7. Otherwise the mapped offset is used as the end. A change with no inserted
            // text sends an empty string.
            await Prelude
                .Some(e.GetNewOffset(e.Offset, AnchorMovementType.Default))
                .Map(newOffset =>
                        e.Offset == newOffset
                            ? (GetLspPosition(e.Offset), GetLspPosition(e.Offset + e.InsertionLength))
                            : (GetLspPosition(e.Offset), GetLspPosition(newOffset)))
                .Tap(tuple => _sourceCodeChangesAggregator.Send(SourceCodeChanged.AsChanged(
                    tuple.Item1.line,
                    tuple.Item2.line,
                    tuple.Item1.offset,
                    tuple.Item2.offset,
                    e.InsertedText.TextLength > 0 ? e.InsertedText.Text : string.Empty)));
        }
        catch (Exception exception)
        {
            await _errorHandler.Send(exception);
        }
    }

    private (uint offset, uint line) GetLspPosition(int offset)
    {
        return Prelude
            .Some(ViewModel.Editor.GetLocation(offset))
            .Map(location => ((uint)(location.Column-1), (uint)location.Line))
            .GetOrElse(() => throw new InvalidOperationException());
    }
}
