// Stand-in for the language-server proxy's commands: start the server, open, change and close documents.
using System.Collections.Immutable;
using LanguageServerProxy.Messages.Responses;

namespace LanguageServerProxy.Messages.Commands;

/// <summary>Starts the server with the token types and modifiers the editor can colour; it answers with its legend.</summary>
public sealed class InitializeCommand : ILanguageServerMessage
{
    public ImmutableArray<string> TokenTypes { get; init; }
    public ImmutableArray<string> TokenModifiers { get; init; }
    public Func<SemanticTokensLegend, Task> OnSuccess { get; init; }
    public Func<Task> OnFailure { get; init; }
}

public sealed class OpenDocumentCommand : ILanguageServerMessage
{
    public FileIdentifier Identifier { get; init; }
    public string LanguageId { get; init; }
    public string Content { get; init; }
    public Func<Task> OnSuccess { get; init; }
    public Func<Task> OnFailure { get; init; }
}

/// <summary>Replaces the whole content of an open document; the server answers with the new highlights.</summary>
public sealed class ChangeDocumentCommand : ILanguageServerMessage
{
    public FileIdentifier Identifier { get; init; }
    public string Content { get; init; }
    public Func<ChangeDocumentResponse, Task> OnSuccess { get; init; }
    public Func<Task> OnFailure { get; init; }
}

public sealed class CloseDocumentCommand : ILanguageServerMessage
{
    public FileIdentifier Identifier { get; init; }
    public Func<Task> OnSuccess { get; init; }
    public Func<Task> OnFailure { get; init; }
}
