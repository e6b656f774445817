// Stand-in for the language-server proxy's message contract: what every message to the server shares.
namespace LanguageServerProxy.Messages;

/// <summary>Marks a message the language server handles.</summary>
public interface ILanguageServerMessage;

public sealed record FileIdentifier(string FileName);

/// <summary>One highlighted piece of a line: 0-based line, offset and length in characters, index into the legend's types, modifier bits.</summary>
public readonly record struct SemanticToken(uint Line, uint Offset, uint Length, uint TokenType, uint TokenModifier);

/// <summary>0-based line and character in a document.</summary>
public sealed record DocumentPosition(uint Line, uint Character);

public sealed record DocumentRange(DocumentPosition Start, DocumentPosition End);

/// <summary>Asks for the semantic highlight of a whole open document.</summary>
public sealed class RequestHighlight : ILanguageServerMessage
{
    public FileIdentifier Identifier { get; init; }

    /// <summary>Gets the highlights message made by the server (see ChangeDocumentResponse.Highlights).</summary>
    public Func<object, Task> OnSuccess { get; init; }
}
