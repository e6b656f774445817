/*
 * Colours editor text from semantic tokens sent by the language server. A brush array is built
 * once per legend, indexed by token type position. A redraw message stores the latest token list
 * and redraws every visible line, and AvaloniaEdit then calls Colorize for each visual line, which
 * picks that line's tokens and paints their ranges. Messages are handled on the scheduler of the
 * synchronization context current at construction, so Handle runs on the thread that owns the
 * TextView when the transformer is created on the UI thread.
 */
using System.Collections.Immutable;
using AgentModel;
using AgentModel.Contract;
using Avalonia.Media;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Rendering;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Requests;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditorPresenter = StEditor.Infrastructure.Adapters.Messages.StEditorPresenter;

namespace StEditor.Infrastructure.Adapters;

using Messages;

/// <summary>
/// Provides colorization of specific tokens.
/// </summary>
public class TokenColorizingTransformer :
    ColorizingTransformer,
    IAgent<StEditorPresenter.RedrawCodeHighlight>
{
    private readonly ICodeHighlightBrushesSelector _stCodeHighlightBrushesSelector;
    private readonly IAgent<StEditorPresenter.RedrawCodeHighlight> _self;
    private TextView? _textView;
    /// <summary>
    /// Zero-based line, column offset, length and type index for each token, replaced wholesale by
    /// each redraw message.
    /// </summary>
    private ImmutableArray<SemanticToken> _tokens = ImmutableArray<SemanticToken>.Empty;
    /// <summary>
    /// Position i holds the brush for legend entry i; a token's TokenType must be a valid index
    /// here or Colorize throws.
    /// </summary>
    private ImmutableArray<IBrush> _tokenTypesBrushes = ImmutableArray<IBrush>.Empty;

    /// <summary>Initializes a new instance of the <see cref="TokenColorizingTransformer"/> class.</summary>
    /// <param name="tokenTypes">Token types from initialization.</param>
    /// <param name="tokenModifiers">Token modifiers from initialization.</param>
    /// <param name="stCodeHighlightBrushesSelector">Service for selecting a brush for highlighting.</param>
    internal TokenColorizingTransformer(FList<string> tokenTypes,
                                        FList<string> tokenModifiers,
                                        ICodeHighlightBrushesSelector stCodeHighlightBrushesSelector)
    {
        _stCodeHighlightBrushesSelector =
            stCodeHighlightBrushesSelector;
        UpdateBrushes(stCodeHighlightBrushesSelector,
                      tokenTypes,
                      tokenModifiers);

        _self = Agent.Start<StEditorPresenter.RedrawCodeHighlight>(Agent.NameFromType(this),
                                                                   Handle,
                                                                   null,
                                                                   null,
                                                                   TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// Rebuilds only the brushes; tokens already stored keep their type indexes, so those indexes
    /// must fit the new legend.
    /// </summary>
    internal void UpdateLegend(FList<string> tokenTypes,
                               FList<string> tokenModifiers)
        => UpdateBrushes(_stCodeHighlightBrushesSelector,
                         tokenTypes,
                         tokenModifiers);

    private Task Handle(StEditorPresenter.RedrawCodeHighlight command)
    {
        _tokens = command.Tokens;
        // Before the transformer is attached, the tokens are only stored and take effect on the
        // first render.
        if (_textView is null)
        {
            return Task.CompletedTask;
        }
        if (!_textView.VisualLinesValid)
        {
            // Populates VisualLines so the loop below has lines to redraw.
            _textView.EnsureVisualLines();
        }
        foreach (var line in _textView.VisualLines)
        {
            _textView.Redraw(line);
        }

        return Task.CompletedTask;
    }

    private void UpdateBrushes(ICodeHighlightBrushesSelector brushesSelector,
                               FList<string> tokenTypes,
                               FList<string> tokenModifiers)
        => _tokenTypesBrushes = tokenTypes.Select(brushesSelector.GetOrDefault)
                                          .ToImmutableArray();

    /// <inheritdoc/>
    protected override void Colorize(ITextRunConstructionContext context)
    {
        if (context.VisualLine.FirstDocumentLine != context.VisualLine.LastDocumentLine)
        {
            // A visual line spanning several document lines is rejected because token positions
            // are matched against a single document line.
            throw new NotSupportedException();
        }

        foreach (var token in _tokens.Where(token =>
                                                (uint) (context.VisualLine.FirstDocumentLine.LineNumber
                                                      - 1) == token.Line))
        {
            // Offsets are used as visual columns: a token with Offset 4 and Length 3 recolours
            // columns 4 up to 7.
            ChangeVisualElements((int) token.Offset,
                                 (int) (token.Offset + token.Length),
                                 element =>
                                 {
                                     element.TextRunProperties
                                            .SetForegroundBrush(_tokenTypesBrushes[(int) token
                                                                   .TokenType]);
                                 });
        }
    }

    protected override void OnAddToTextView(TextView textView)
    {
        _textView = textView;
        base.OnAddToTextView(textView);
    }

    public Task Send(StEditorPresenter.RedrawCodeHighlight message)
        => _self.Send(message);

    public StopWaiting Stop()
        => _self.Stop();

    public string Name => _self.Name;
}
