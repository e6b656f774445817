/*
 * Describes one text edit as a line and offset range plus the text that replaces it. AsReset
 * builds a zero-width range at a single position with empty text and ShouldReset set, and
 * AsChanged builds an ordinary range replacement with the flag cleared; the private constructor
 * allows only these two forms.
 */
namespace StEditor.Infrastructure.Adapters.Messages.SourceCodeChangesAggregator;

internal readonly struct SourceCodeChanged
{
	internal uint StartLine { get; }

	internal uint EndLine { get; }

	internal uint StartOffset { get; }

	internal uint EndOffset { get; }

	internal string NewText { get; }

	internal bool ShouldReset { get; }

	private SourceCodeChanged(uint startLine, uint endLine, uint startOffset, uint endOffset, string newText, bool shouldReset)
	{
		this.StartLine = startLine;
		this.EndLine = endLine;
		this.StartOffset = startOffset;
		this.EndOffset = endOffset;
		this.NewText = newText;
		this.ShouldReset = shouldReset;
	}

	internal static SourceCodeChanged AsReset(uint line, uint offset) =>
		new(line, line, offset, offset, string.Empty, true);

	internal static SourceCodeChanged AsChanged(uint startLine, uint endLine, uint startOffset, uint endOffset, string newText)
	=> new(startLine, endLine, startOffset, endOffset, newText, false);
}
