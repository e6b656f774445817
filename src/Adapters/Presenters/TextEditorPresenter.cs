/*
 * Connects one code document to its margins, renderers, the language server and the breakpoint
 * services. The constructor builds the view models, commands, margins and renderers, and
 * subscribes EditorOnChanged to document changes. On each edit, the handler recomputes which lines
 * can hold a breakpoint, drops breakpoints that no longer sit on such a line, reports the
 * remaining set, and sends the changed range and text to the source-code changes aggregator.
 * Breakpoints are added and removed through commands that update the margin collection first and
 * then start a service configured for online or offline mode. Positions sent out are a zero-based
 * character and the editor's line number.
 */
using System.Collections.Immutable;
using AgentModel.Contract;
using Avalonia.Media;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Indentation.CSharp;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using StEditor.Application.ApplicationLayer.Debug;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Adapters.Margins;
using StEditor.Infrastructure.Adapters.Messages;
using StEditor.Infrastructure.Adapters.Messages.SourceCodeChangesAggregator;
using StEditor.Infrastructure.Adapters.ViewModels;
using StEditor.Infrastructure.Details;
using UniformResourceName;
using static FunctionalProgramming.EnumerableExtensions;
using SourceCodeChanged = StEditor.Infrastructure.Adapters.Messages.SourceCodeChangesAggregator.SourceCodeChanged;

namespace StEditor.Infrastructure.Adapters.Presenters;

internal class TextEditorPresenter : ObservableObject
{
    /// <summary>
    /// ViewModel hash recorded by MarkAsSaved; until MarkAsSaved runs it stays 0, so IsModified
    /// compares against 0.
    /// </summary>
    private int _initModification;
    /// <summary>
    /// Mutable because UpdateFileName replaces it; later highlight requests and every
    /// BreakpointData built afterwards carry the new name.
    /// </summary>
    private string _fileName;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IAgent<SourceCodeChanged> _sourceCodeChangesAggregator;
    private readonly IAgent _stEditorPresenter;
    private readonly IAutoCompletionWindow _autoCompletionWindow;
    private readonly IAgent<ILanguageServerMessage> _languageServerProxy;
    private readonly IAddNewBreakpointServiceFactory _addNewBreakpointServiceFactory;
    private readonly IUpdateComponentBreakpointsService _updateBreakpointCollectionService;
    private readonly IRemoveBreakpointServiceFactory _removeBreakpointServiceFactory;
    /// <summary>
    /// Component id and editor URN are stamped on every BreakpointData and configuration message
    /// this presenter sends.
    /// </summary>
    private readonly Guid _componentUId;
    private readonly Urn _editorUrn;

    public IRelayCommand<object> LoadedCommand { get; }
    public IAsyncRelayCommand<Caret> RequestCompletionCommand { get; }
    public IAsyncRelayCommand<int> AddNewBreakpointCommand { get; }
    public IAsyncRelayCommand RemoveBreakpointCommand { get; }
    public TextEditorViewModel ViewModel { get; }
    public BreakpointMarginViewModel BreakpointMarginViewModel { get; }
    public DebuggerLocationViewModel DebuggerLocationViewModel { get; }
    public BreakpointMargin BreakpointMargin { get; }
    public DebuggerLocationMargin DebuggerLocationMargin { get; }
    public TokenColorizingTransformer TokenColorizingTransformer { get; set; }
    public DebuggerLineBackgroundRenderer DebuggerLocationRenderer { get; set; }
    public BaseRenderer DiagnosticUnderlineBackgroundRenderer { get; set; }

    /// <summary>
    /// Leaves every field, command and view model at its default value.
    /// </summary>
    internal TextEditorPresenter() { }
    
    public TextEditorPresenter(IAgent<Exception> errorHandler, 
                               FList<string> tokenTypes, 
                               FList<string> tokenModifiers, 
                               string sourceCode, 
                               bool isOnlineModeEnabled, 
                               ICodeHighlightBrushesSelector stCodeHighlightBrushesSelector, 
                               IAutoCompletionWindow autoCompletionWindow,
                               IAgent<SourceCodeChanged> sourceCodeChangesAggregator,
                               IAgent stEditorPresenter,
                               IAgent<ILanguageServerMessage> languageServerProxy,
                               IDiagnosticUnderlineBackgroundRendererFactory diagnosticUnderlineBackgroundRendererFactory,
                               string fileName,
                               Guid componentUId, 
                               Urn editorUrn,
                               IAddNewBreakpointServiceFactory addNewBreakpointServiceFactory,
                               IUpdateComponentBreakpointsService updateBreakpointCollectionService,
                               IRemoveBreakpointServiceFactory removeBreakpointServiceFactory)
    {
        _errorHandler = errorHandler;
        _sourceCodeChangesAggregator = sourceCodeChangesAggregator;
        _stEditorPresenter = stEditorPresenter;
        _languageServerProxy = languageServerProxy;
        _fileName = fileName;
        _autoCompletionWindow = autoCompletionWindow;
        _stEditorPresenter = stEditorPresenter;
        _languageServerProxy = languageServerProxy;
        _fileName = fileName;
        _addNewBreakpointServiceFactory = addNewBreakpointServiceFactory;
        _updateBreakpointCollectionService = updateBreakpointCollectionService;
        _removeBreakpointServiceFactory = removeBreakpointServiceFactory;
        _componentUId = componentUId;
        _autoCompletionWindow = autoCompletionWindow;
        _editorUrn = editorUrn;
        
        // The view model is created before the commands and the Changed subscription because the
        // completion predicate and EditorOnChanged read it.
        ViewModel = new(new(sourceCode), isOnlineModeEnabled);
        DebuggerLocationViewModel = new();
        BreakpointMarginViewModel = new();
        LoadedCommand = new RelayCommand<object>(OnLoaded);
        // The predicate is evaluated by the command, so completion becomes unavailable as soon as
        // online mode is turned on.
        RequestCompletionCommand = new
            AsyncRelayCommand<Caret>(async (Caret _) => await OnRequestCompletion(_), 
                                              (Caret _) => !ViewModel.IsOnlineModeEnabled);
        AddNewBreakpointCommand = new AsyncRelayCommand<int>(OnAddNewBreakpoint);
        RemoveBreakpointCommand = new AsyncRelayCommand<int>(OnRemoveBreakpoint);
        // From here on, every document change runs EditorOnChanged, including changes made before
        // OnLoaded.
        ViewModel.Editor.Changed += EditorOnChanged;
        BreakpointMargin = new();
        DebuggerLocationMargin = new(DebuggerLocationViewModel);
        TokenColorizingTransformer = new(tokenTypes, tokenModifiers, stCodeHighlightBrushesSelector);
        DebuggerLocationRenderer = new(stCodeHighlightBrushesSelector, DebuggerLocationViewModel);
        DiagnosticUnderlineBackgroundRenderer = diagnosticUnderlineBackgroundRendererFactory.Create();
        _initModification = ViewModel.GetHashCode();
    }
    
    /// <summary>
    /// Forwards the exception to the error agent and returns the send task so callers can await
    /// delivery.
    /// </summary>
    internal Task HandleError(Exception ex)
    {
        return _errorHandler.Send(ex);
    }
    
    /// <summary>
    /// Converts the caret offset to a (character, line) pair and sends a reset request; AsReset
    /// receives the line first, then the character. Example: caret at offset 0 gives location 1:1,
    /// so (0, 1) and AsReset(1, 0). A missing caret sends nothing. Any exception, including the one
    /// from GetLspPosition, goes to the error handler.
    /// </summary>
    private Task OnRequestCompletion(Caret caret)
    {
        return Prelude.TryCatch(async () =>
                        {
                            return await caret.AsOption()
                                              .Map(c => c.Offset)
                                              .Map(GetLspPosition)
                                              .Tap(position =>
                                                   _sourceCodeChangesAggregator
                                                      .Send(SourceCodeChanged.AsReset(position.Line, position.Character)));
                        })
                     .OnFailure(exception => _errorHandler.Send(exception))
                     .Ignore();
    }

    /// <summary>
    /// PossibleBreakpointLineNumbers and PossibleBreakpointOffsets are parallel lists, so the
    /// line's index picks its first-code offset; a line that is not a candidate gives index -1 and
    /// nothing is added. The offset plus one is passed as the column, and the new breakpoint starts
    /// Unresolved. It is added to the margin before the service is created. The service receives
    /// the online or offline configuration message and is started only after that send completes.
    /// </summary>
    private Task OnAddNewBreakpoint(int lineNumber)
    {
        return lineNumber.AsOption()
                         .Map(_ => BreakpointMarginViewModel.PossibleBreakpointLineNumbers.IndexOf(lineNumber))
                         .Where(index => !int.IsNegative(index))
                         .Bind(index => TryCreateBreakpointBy(lineNumber, 
                                                              BreakpointMarginViewModel.PossibleBreakpointOffsets[index] + 1,
                                                              BreakpointDisplayState.Unresolved))
                         .Tap(breakpoint => BreakpointMarginViewModel.Breakpoints.Add(breakpoint))
                         .Map(breakpoint =>
                          (breakpointData: new BreakpointData(breakpoint.Anchor.Line,
                                                              ToBreakpointOffset(breakpoint.Anchor.Column),
                                                              breakpoint.State,
                                                              _componentUId,
                                                              _fileName),
                           service: _addNewBreakpointServiceFactory.Create()))
                         .Tap(tuple => tuple.service
                                             .Send(ViewModel.IsOnlineModeEnabled
                                                       ? (object)new ConfigureForOnlineMode(tuple.breakpointData, _editorUrn)
                                                       : new ConfigureForOfflineMode(tuple.breakpointData, _editorUrn))
                                             .Then(() => tuple.service.Start()))
                         .Ignore();
    }
    
    /// <summary>
    /// Takes the first breakpoint anchored on the given line, removes it from the margin, then
    /// starts a remove service. The service's context carries the breakpoint data, the editor URN
    /// and the current online flag.
    /// </summary>
    private Task OnRemoveBreakpoint(int lineNumber)
    {
        return lineNumber.AsOption()
                         .Map(_ => BreakpointMarginViewModel.Breakpoints
                                                            .FirstOrDefault(breakpoint => breakpoint.Anchor.Line ==
                                                                                          lineNumber))
                         .Tap(breakpoint => BreakpointMarginViewModel.Breakpoints.Remove(breakpoint))
                         .Tap(breakpoint => _removeBreakpointServiceFactory.Create(new RemoveBreakpointContext(
                                                                                 new BreakpointData(breakpoint.Anchor
                                                                                                              .Line,
                                                                                     ToBreakpointOffset(
                                                                                         breakpoint.Anchor.Column),
                                                                                     breakpoint.State,
                                                                                     _componentUId, _fileName),
                                                                                _editorUrn,
                                                                                ViewModel.IsOnlineModeEnabled)).Start())
                         .Ignore();
    }
    
    /// <summary>
    /// Compares whatever ViewModel.GetHashCode returns now with the value stored at the last
    /// MarkAsSaved.
    /// </summary>
    internal bool IsModified()
    {
        return _initModification != ViewModel.GetHashCode();
    }

    internal void UpdateFileName(string fileName)
    {
        _fileName = fileName;
    }
    
    public void ShowAutoCompletion(ImmutableArray<CompletionItemData> completionItems)
    {
        // Passes this presenter so the completion window can refer back to this tab.
        _autoCompletionWindow.Show(completionItems, this);
    }
    
    public void MarkAsSaved()
    {
        _initModification = ViewModel.GetHashCode();
    }

    /// <summary>
    /// Replaces the whole margin set. Each zero-based Offset becomes a column by adding 1, which
    /// ToBreakpointOffset undoes; for example, Offset 4 becomes column 5 and is reported back as 4.
    /// Choose keeps only the entries for which an anchor could be created.
    /// </summary>
    internal void SetBreakpointsBy(FList<BreakpointData> breakpointsData)
    {
        Prelude.Some()
               .Map(_ => breakpointsData.Choose(current =>
                                         TryCreateBreakpointBy(current.LineNumber, 
                                                               current.Offset + 1, 
                                                               current.State)))
               .Tap(_ => BreakpointMarginViewModel.Breakpoints.Clear())
               .Tap(breakpoints => BreakpointMarginViewModel.Breakpoints.AddRange(breakpoints));
    }

    /// <summary>
    /// Replaces the candidate lists with the supplied ones. OnAddNewBreakpoint reads an offset at
    /// the index of a line number, so the two lists are expected to match entry for entry.
    /// </summary>
    internal void UpdatePossibleBreakpointLocationsBy(FList<int> lineNumbers, FList<int> offsets)
    {
        Prelude.Some()
               .Tap(_ => BreakpointMarginViewModel.PossibleBreakpointOffsets.Clear())
               .Tap(_ => BreakpointMarginViewModel.PossibleBreakpointLineNumbers.Clear())
               .Tap(_ => BreakpointMarginViewModel.PossibleBreakpointLineNumbers.AddRange(lineNumbers))
               .Tap(_ => BreakpointMarginViewModel.PossibleBreakpointOffsets.AddRange(offsets));
    }

    internal void UpdateDebuggerMarkerLocation(Option<int> lineNumber)
    {
        // The debugger margin and line renderer share this view model, so setting the line here
        // drives both of them.
        DebuggerLocationViewModel.CurrentLine = lineNumber;
    }
    
    /// <summary>
    /// After the flag is cleared, candidate lines are recomputed from the text itself, replacing
    /// any lists supplied while online.
    /// </summary>
    internal void DisableOnlineMode()
    {
        Prelude.Some()
               .Tap(_ => ViewModel.IsOnlineModeEnabled = false)
               .Tap(_ => UpdatePossibleBreakpointLocations());
    }

    /// <summary>
    /// Rebuilds the popup from every diagnostic whose range covers the hover position, ordered by
    /// ascending severity value. Clearing first keeps stale messages from the last position out.
    /// Returns whether anything is shown.
    /// </summary>
    internal bool UpdateDiagnosticMessages(uint line, uint character)
    {
        ViewModel.PopupMessages.Clear();
        foreach (PopupMessageViewModel popupMessage in ViewModel.DiagnosticRanges
                                                                .Where(d => IsInRange(d, line, character))
                                                                .OrderBy(d => d.EditorDiagnosticSeverity)
                                                                .Select(d => new PopupMessageViewModel
                                                                             {
                                                                                 IconType = d.EditorDiagnosticSeverity,
                                                                                 Text = d.Message
                                                                             }))
        {
            ViewModel.PopupMessages.Add(popupMessage);
        }

        return ViewModel.PopupMessages.Count > 0;
    }

    internal void ClearPopupMessages()
    {
        ViewModel.PopupMessages.Clear();
    }

    internal void ShowDebuggerLocation()
    {
        DebuggerLocationMargin.ScrollToLocation();
    }
    
    /// <summary>
    /// A null text area does nothing. Otherwise the method initializes the completion window and
    /// requests highlighting for the current file, and the success callback forwards the result to
    /// the editor presenter agent. Candidate breakpoint lines are computed locally only offline;
    /// while online they come from UpdatePossibleBreakpointLocationsBy.
    /// </summary>
    private void OnLoaded(object textArea)
    {
        textArea.AsOption()
                .Tap(area => _autoCompletionWindow.Initialize(area))
                .Tap(_ => 
                         _languageServerProxy
                            .Send(new RequestHighlight
                                  {
                                      Identifier = new FileIdentifier(_fileName),
                                      OnSuccess = c => _stEditorPresenter.Send(c)
                                  }))
                .Where(_ => !ViewModel.IsOnlineModeEnabled)
                .Tap(_ => UpdatePossibleBreakpointLocations());
    }

    /// <summary>
    /// async void event handler, so the try/catch routes failures to the error handler instead of
    /// letting them escape the event. Candidate lines are recomputed before breakpoints are pruned,
    /// because pruning checks membership in the new list; this happens in online mode too.
    /// </summary>
    private async void EditorOnChanged(object? sender, DocumentChangeEventArgs e)
    {
        try
        {
            UpdatePossibleBreakpointLocations();
            UpdateBreakpointCollection();
            await e.GetNewOffset(e.Offset, AnchorMovementType.Default)
                   .AsOption()
                   .Map(newOffset => newOffset == e.Offset
                                         ? (startPosition: GetLspPosition(e.Offset),
                                            endPosition: GetLspPosition(e.Offset + e.InsertionLength))
                                         : (startPosition: GetLspPosition(e.Offset), endPosition  : GetLspPosition(newOffset)))
                   .Tap(tuple => _sourceCodeChangesAggregator
                                     .Send(SourceCodeChanged
                                              .AsChanged(tuple.startPosition.Line, tuple.endPosition.Line,
                                                  tuple.startPosition.Character, tuple.endPosition.Character, 
                                               e.InsertedText.TextLength > 0
                                                   ? e.InsertedText.Text
                                                   : string.Empty)));
        }
        catch (Exception exception)
        {
            await _errorHandler.Send(exception);
        }
    }
    
    private (uint Character, uint Line) GetLspPosition(int offset)
    {
        return ViewModel.Editor.GetLocation(offset)
                        .AsOption()
                        .Map(location => ((uint)(location.Column - 1), (uint)location.Line))
                        .GetOrElse(() => throw new InvalidOperationException());
    }
    
    /// <summary>
    /// Both ends are inclusive. On a multi-line range, the start line needs column &gt;=
    /// StartCharacter, the end line needs column &lt;= EndCharacter, and lines in between match any
    /// column. Example: range 2:5 to 4:3 matches (3, 0) but not (4, 4).
    /// </summary>
    private static bool IsInRange(DiagnosticViewModel d, uint line, uint column)
    {
        if (line < d.StartLine || line > d.EndLine)
        {
            return false;
        }

        if (d.StartLine == d.EndLine)
        {
            return (column >= d.StartCharacter) && 
                   (column <= d.EndCharacter);
        }

        if (line == d.StartLine)
        {
            return column >= d.StartCharacter;
        }

        return line != d.EndLine || column <= d.EndCharacter;
    }

    /// <summary>
    /// Only lines with non-whitespace text become candidates. Each one adds its number and the
    /// index of its first non-whitespace character, so "    x := 1;" gives 4. A non-blank line
    /// always has such a character, so the two lists grow together and stay aligned.
    /// </summary>
    private void UpdatePossibleBreakpointLocations()
    {
        Prelude.Some()
               .Tap(_ => BreakpointMarginViewModel.PossibleBreakpointLineNumbers.Clear())
               .Tap(_ => BreakpointMarginViewModel.PossibleBreakpointOffsets.Clear())
               .Tap(_ => ViewModel.Editor.Lines.ForEach(documentLine => 
                                                    Prelude.Some(ViewModel.Editor.GetText(documentLine))
                                                           .Where(documentLineText => !string.IsNullOrWhiteSpace(documentLineText))
                                                           .Tap(_=>BreakpointMarginViewModel.PossibleBreakpointLineNumbers.Add(documentLine.LineNumber))
                                                           .Tap(text => Prelude.Some(text.IndexOf(text.FirstOrDefault(character => !char.IsWhiteSpace(character))))
                                                                               .Bind(index => !int.IsNegative(index) ? (Option<int>)index : Prelude.None)
                                                                               .Tap(index => BreakpointMarginViewModel.PossibleBreakpointOffsets.Add(index)))));
    }
    
    /// <summary>
    /// Invalid breakpoints are those off a candidate line or with a deleted anchor. They are copied
    /// to a list before removal so the collection is not changed while it is being enumerated. The
    /// full remaining set, with zero-based offsets and the online flag, is then reported.
    /// </summary>
    private void UpdateBreakpointCollection()
    {
        Prelude.Some(BreakpointMarginViewModel.Breakpoints
                                              .Where(breakpoint => 
                                                         !BreakpointMarginViewModel.PossibleBreakpointLineNumbers.Contains(breakpoint.Anchor.Line) || 
                                                         breakpoint.Anchor.IsDeleted)
                                              .ToList())
               .Tap(invalidBreakpoints => invalidBreakpoints.ForEach(invalid => BreakpointMarginViewModel.Breakpoints.Remove(invalid)))
               .Tap(_ => _updateBreakpointCollectionService.UpdateBy(_componentUId,
                             BreakpointMarginViewModel.Breakpoints.Select(breakpoint => 
                                                                       new BreakpointData(breakpoint.Anchor.Line, 
                                                                                          ToBreakpointOffset(breakpoint.Anchor.Column), 
                                                                                          breakpoint.State,
                                                                                          _componentUId, _fileName))
                                                  .ToFList(),
                                                  ViewModel.IsOnlineModeEnabled));
    }

    /// <summary>
    /// If the position computed from (line, column) lies at or after the line start, the method
    /// chooses among three cases. A column up to TotalLength + 1 anchors there, unless the line is
    /// blank, which takes the null branch. A larger column anchors at the line's end. An
    /// earlier position anchors at the line start. SurviveDeletion keeps the anchor alive when text
    /// around it is removed.
    /// </summary>
    private Option<BreakpointViewModel> TryCreateBreakpointBy(int lineNumber, int column, BreakpointDisplayState state)
    {
        return Prelude.Some(ViewModel.Editor.GetLineByNumber(lineNumber))
                      .Map(line =>
                      {
                          if (ViewModel.Editor.GetOffset(lineNumber, column) >= line.Offset)
                          {
                              return column <= line.TotalLength + 1
                                         ? string.IsNullOrWhiteSpace(
                                                 ViewModel.Editor.GetText(line.Offset, line.Length))
                                                ? null
                                                : ViewModel.Editor.CreateAnchor(ViewModel.Editor
                                                                                         .GetOffset(lineNumber,
                                                                                             column))
                                         : ViewModel.Editor.CreateAnchor(line.EndOffset);
                          }

                          return ViewModel.Editor.CreateAnchor(line.Offset);
                      })
                      .Tap(anchor => anchor.MovementType
                          = AnchorMovementType.Default)
                      .Tap(anchor =>  anchor.SurviveDeletion 
                                      = true)
                      .Map(anchor => new BreakpointViewModel(anchor, state));
    }

    /// <summary>
    /// Turns the anchor's one-based column into the zero-based offset stored in BreakpointData; for
    /// example, column 5 becomes 4.
    /// </summary>
    private static int ToBreakpointOffset(int anchorColumn)
    {
        return anchorColumn - 1;
    }
}
