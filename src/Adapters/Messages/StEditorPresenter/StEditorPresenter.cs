/*
 * Two editor messages: one carries semantic tokens used to repaint syntax highlighting, the other
 * carries a batch of incremental source changes collected in an FList.
 */
using System.Collections.Immutable;
using FunctionalProgramming;
using LanguageServerProxy.Messages;

namespace StEditor.Infrastructure.Adapters.Messages.StEditorPresenter;

public readonly struct RedrawCodeHighlight
{
	public ImmutableArray<SemanticToken> Tokens { get; }

	public RedrawCodeHighlight(ImmutableArray<SemanticToken> tokens)
	{
		Tokens = tokens;
	}
}

internal class SourceCodeChangesAggregated
{
	internal FList<SourceCodeChangesAggregator.SourceCodeChanged> Changes { get; }

	internal SourceCodeChangesAggregated(FList<SourceCodeChangesAggregator.SourceCodeChanged> changes)
	{
		Changes = changes;
	}
}
