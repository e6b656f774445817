/*
 * Colours semantic tokens in an AvaloniaEdit view and receives new token sets as
 * RedrawCodeHighlight agent messages. The legend's token type names are mapped to brushes in
 * legend order. Handle stores the latest tokens and redraws the visible lines. The view then calls
 * Colorize for each line, which recolours the token spans on that line using the brush at each
 * token's type index.
 */
namespace StEditor.Infrastructure.Adapters;

using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Application.Messages.CodeCompletionFeature;
using Avalonia.Media;
using AvaloniaEdit.Rendering;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using Lsp;
using Messages;
using AgentModel;
using AgentModel.Contract;

/// <summary>
/// Transformer класс, изменяющий визуальный вид выделенных компонентов, таких как ключевые слова, переменные, функции, названия функциональных блоков
/// </summary>
public class TokenColorizingTransformer : ColorizingTransformer, IAgent<RedrawCodeHighlight>
{
    internal TokenColorizingTransformer(
        FList<string> tokenTypes,
        FList<string> tokenModifiers,
        ICodeHighlightBrushes stCodeHighlightBrushes)
    {
        _stCodeHighlightBrushes = stCodeHighlightBrushes;

        UpdateBrushes(stCodeHighlightBrushes, tokenTypes, tokenModifiers);
        // Handle runs on the synchronization context that is current at construction, so the
        // transformer must be created on the UI thread for Handle to touch the TextView.
        _self = Agent.Start<RedrawCodeHighlight>(Agent.NameFromType(this), Handle, null, null,
            TaskScheduler.FromCurrentSynchronizationContext(), false);
    }

    internal void UpdateLegend(FList<string> tokenTypes, FList<string> tokenModifiers)
    {
        UpdateBrushes(_stCodeHighlightBrushes, tokenTypes, tokenModifiers);
    }

    private Task Handle(RedrawCodeHighlight command)
    {
        // Tokens are stored even when no view is attached, so the first render after attachment
        // already uses them.
        _tokens = command.Tokens;

        // проблемы с потокам из-за асинхронного взаимодействия агента с сервером и выполнения кода ниже
        // textView = null
        if (_textView is null)
            return Task.CompletedTask;

        // приходит быстрее чем выполняется Render 
        if (!_textView.VisualLinesValid)
        {
            // Builds the visual lines when a command arrives before the first render, so
            // VisualLines is not empty.
            _textView.EnsureVisualLines();
        }

        foreach (var visualLine in _textView.VisualLines)
        {
            // Redrawing each visible line makes the view call Colorize again with the new tokens.
            _textView.Redraw(visualLine);
        }

        return Task.CompletedTask;
    }

    private void UpdateBrushes(ICodeHighlightBrushes brushes, FList<string> tokenTypes, FList<string> tokenModifiers)
    {
        // A brush's index is the position of its type name in tokenTypes, and Colorize looks it up
        // by token.TokenType. tokenModifiers do not affect the brushes, and a new legend only
        // shows on the next Colorize.
        _tokenTypesBrushes = tokenTypes.Select(brushes.GetOrDefault).ToImmutableArray();
    }

    protected override void Colorize(ITextRunConstructionContext context)
    {
        // Only visual lines that cover a single document line are handled. A line folding several
        // document lines throws.
        if (context.VisualLine.FirstDocumentLine != context.VisualLine.LastDocumentLine)
        {
            throw new NotSupportedException();
        }

        var line = context.VisualLine.FirstDocumentLine;
        var lineToken = _tokens.Where(token => line.LineNumber - 1 == (long) token.Line);

        foreach (var token in lineToken)
        {
            // Offset and Length are used as columns within the line: Offset 4 with Length 3
            // recolours columns 4 to 7. TokenType must index into the brush array built from the
            // legend.
            ChangeVisualElements(
                (int) token.Offset,
                (int) (token.Offset + token.Length),
                element => element.TextRunProperties.SetForegroundBrush(_tokenTypesBrushes[(int) token.TokenType]));
        }
    }

    protected override void OnAddToTextView(TextView textView)
    {
        // Kept so Handle can force redraws. It stays null until the transformer is added to a
        // view.
        _textView = textView;
        base.OnAddToTextView(textView);
    }
    
    public Task Send(RedrawCodeHighlight message) => _self.Send(message);
    
    public StopWaiting Stop() => _self.Stop();
    
    public string Name => _self.Name;

    private ImmutableArray<SemanticToken> _tokens = [];
    private readonly IAgent<RedrawCodeHighlight> _self;
    private readonly ICodeHighlightBrushes _stCodeHighlightBrushes;

    private TextView? _textView;

    private ImmutableArray<IBrush> _tokenTypesBrushes = ImmutableCollectionsMarshal.AsImmutableArray(Array.Empty<IBrush>());
}
