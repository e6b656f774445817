/*
 * Messages passed between the editor's adapters: the language server's token types and modifiers,
 * semantic tokens to redraw, single source edits, and batches of such edits.
 */
using AvaloniaEdit.Highlighting;
using EditorModule.Messages;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using StEditor.Infrastructure.Adapters.ViewModels;
using System.Collections.Immutable;

namespace StEditor.Infrastructure.Adapters.Messages;

internal sealed class LanguageServerInitialized
{
    internal LanguageServerInitialized(
        FList<string> tokenTypes,
        FList<string> tokenModifiers)
    {
        TokenTypes = tokenTypes;
        TokenModifiers = tokenModifiers;
    }

    internal FList<string> TokenTypes { get; }
    internal FList<string> TokenModifiers { get; }
}

public readonly struct RedrawCodeHighlight
{
    public RedrawCodeHighlight(
        ImmutableArray<SemanticToken> tokens)
    {
        Tokens = tokens;
    }

    public ImmutableArray<SemanticToken> Tokens { get; }
}

/// <summary>
/// Describes one edit as a start and end position plus the replacement text; each position is a
/// line and an offset within that line. TextEditorPresenter fills the offset with the zero-based
/// column and the line with the number the document reports.
/// </summary>
internal readonly struct SourceCodeChanged
{
    internal uint StartLine { get; }
    internal uint EndLine { get; }
    internal uint StartOffset { get; }
    internal uint EndOffset { get; }

    internal string NewText { get; }
    internal bool ShouldReset { get; }

    private SourceCodeChanged(
        uint startLine,
        uint endLine,
        uint startOffset,
        uint endOffset,
        string newText,
        bool shouldReset)
    {
        StartLine = startLine;
        EndLine = endLine;
        StartOffset = startOffset;
        EndOffset = endOffset;
        NewText = newText;
        ShouldReset = shouldReset;
    }

    /// <summary>
    /// Builds a zero-width range at one position, with empty text and ShouldReset set.
    /// TextEditorPresenter sends this form when completion is requested at the caret.
    /// </summary>
    internal static SourceCodeChanged AsReset(uint line, uint offset)
    {
        return new SourceCodeChanged(
            line,
            line,
            offset,
            offset,
            string.Empty,
            shouldReset: true);
    }

    /// <summary>
    /// ShouldReset is always false here, so a text edit can never be marked as a reset through this
    /// factory.
    /// </summary>
    internal static SourceCodeChanged AsChanged(
        uint startLine,
        uint endLine,
        uint startOffset,
        uint endOffset,
        string newText)
    {
        return new SourceCodeChanged(
            startLine,
            endLine,
            startOffset,
            endOffset,
            newText,
            shouldReset: false);
    }
    
}

/// <summary>
/// Wraps a list of edits so they travel as one message.
/// </summary>
internal class SourceCodeChangesAggregated
{
    internal SourceCodeChangesAggregated(
        FList<SourceCodeChanged> changes)
    {
        Changes = changes;
    }

    internal FList<SourceCodeChanged> Changes { get; }
}
