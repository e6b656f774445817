// Stand-in for the language-server proxy's requests: diagnostics and completion for an open document.
using LanguageServerProxy.Messages.Responses;
using LanguageServerProxy.Messages.Responses.Diagnostics;

namespace LanguageServerProxy.Messages.Requests;

public sealed class DiagnosticsRequest : ILanguageServerMessage
{
    public FileIdentifier Identifier { get; init; }
    public Func<DiagnosticResponse, Task> OnSuccess { get; init; }
    public Func<Task> OnFailureV2 { get; init; }
}

/// <summary>Asks for completion at a place of the document (0-based line, character offset in the line).</summary>
public sealed class CompletionListRequest : ILanguageServerMessage
{
    public FileIdentifier Identifier { get; init; }
    public uint LineNumber { get; init; }
    public uint Offset { get; init; }
    public char LastCharacterBeforeCaret { get; init; }
    public Func<CompletionListResponse, Task> OnSuccess { get; init; }
    public Func<Task> OnFailureV2 { get; set; }
}
