// Stand-in for the theme library's completion box items: what a completion list shows and where the choice goes.
namespace Alta.Themes.Controls.CompletionBox;

/// <summary>ImageSource is SVG text (or null).</summary>
public sealed record CompletionItemData(string? ImageSource, string Label, string LabelDescription, TextEdit? TextEdit);

public sealed record TextEdit(Range? Range, Range? InsertRange, Range? ReplaceRange);

public sealed record Range(Position Start, Position End);

public sealed record Position(uint Line, uint Character);
