// Stand-in for the language-server proxy's completion items.
namespace LanguageServerProxy.Messages.Completion;

/// <summary>ImageSource is SVG text (or null).</summary>
public sealed record CompletionItem(string Label, string? LabelDescription, string? ImageSource, CompletionTextEdit? TextEditV2);

/// <summary>Where the chosen item goes: Range for a plain edit, InsertRange/ReplaceRange for an insert-or-replace edit.</summary>
public sealed record CompletionTextEdit(DocumentRange? Range, DocumentRange? InsertRange, DocumentRange? ReplaceRange);
