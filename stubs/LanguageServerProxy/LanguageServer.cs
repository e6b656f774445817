// Stand-in for the language server behind the LSP dispatcher: an in-process agent that keeps the open documents'
// text and answers initialize, highlight, diagnostics and completion from it (see StText for the rules).
using System.Collections.Immutable;
using AgentModel;
using AgentModel.Contract;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Commands;
using LanguageServerProxy.Messages.Requests;
using LanguageServerProxy.Messages.Responses;
using LanguageServerProxy.Messages.Responses.Diagnostics;

namespace LanguageServerProxy;

/// <summary>
/// Messages are handled one at a time in arrival order, and each answer callback is awaited before the next
/// message, so answers arrive in request order. All positions are 0-based lines and characters of the document
/// text as sent (for an editor tab: the header line, then the editor's text, so server line n is editor line n).
/// </summary>
public sealed class LanguageServer : IAgent<ILanguageServerMessage>, ISyncAgent<ILanguageServerMessage>
{
    private readonly Func<ImmutableArray<SemanticToken>, object> _highlights;
    private readonly ISyncAgent<ILanguageServerMessage> _mailbox;
    private readonly Dictionary<FileIdentifier, string> _documents = [];
    private ImmutableArray<string> _tokenTypes = [];

    /// <param name="highlights">Wraps a document's tokens into the message the editor tab handles.</param>
    public LanguageServer(Func<ImmutableArray<SemanticToken>, object> highlights)
    {
        _highlights = highlights;
        _mailbox = (ISyncAgent<ILanguageServerMessage>)Agent.Start<ILanguageServerMessage>(
            Agent.NameFromType<LanguageServer>(), Handle, null, null, null);
    }

    public string Name => _mailbox.Name;

    public Task Send(ILanguageServerMessage message) => _mailbox.Send(message);

    public void Post(ILanguageServerMessage message) => _mailbox.Post(message);

    public StopWaiting Stop() => _mailbox.Stop();

    private Task Handle(ILanguageServerMessage message) => message switch
    {
        InitializeCommand c => Handle(c),
        OpenDocumentCommand c => Handle(c),
        ChangeDocumentCommand c => Handle(c),
        CloseDocumentCommand c => Handle(c),
        RequestHighlight c => Handle(c),
        DiagnosticsRequest c => Handle(c),
        CompletionListRequest c => Handle(c),
        _ => Task.CompletedTask
    };

    /// <summary>The legend is the token types and modifiers the editor named; tokens index into it.</summary>
    private Task Handle(InitializeCommand c)
    {
        _tokenTypes = c.TokenTypes.IsDefault ? [] : c.TokenTypes;
        return c.OnSuccess(new SemanticTokensLegend(_tokenTypes, c.TokenModifiers.IsDefault ? [] : c.TokenModifiers));
    }

    private Task Handle(OpenDocumentCommand c)
    {
        _documents[c.Identifier] = c.Content;
        return c.OnSuccess();
    }

    private Task Handle(ChangeDocumentCommand c)
    {
        if (!_documents.ContainsKey(c.Identifier))
        {
            return c.OnFailure();
        }

        _documents[c.Identifier] = c.Content;
        return c.OnSuccess(new ChangeDocumentResponse(Highlights(c.Content)));
    }

    private Task Handle(CloseDocumentCommand c)
        => _documents.Remove(c.Identifier) ? c.OnSuccess() : c.OnFailure();

    /// <summary>An unknown document has no tokens (the message has no failure callback).</summary>
    private Task Handle(RequestHighlight c)
        => c.OnSuccess(Highlights(_documents.GetValueOrDefault(c.Identifier, "")));

    private Task Handle(DiagnosticsRequest c)
        => _documents.TryGetValue(c.Identifier, out var text)
               ? c.OnSuccess(new DiagnosticResponse(new StText(text).Diagnostics()))
               : c.OnFailureV2();

    /// <summary>Completes the word before (LineNumber, Offset); an unknown document or line fails.</summary>
    private Task Handle(CompletionListRequest c)
        => _documents.TryGetValue(c.Identifier, out var text) && new StText(text).Completion(c.LineNumber, c.Offset) is { } items
               ? c.OnSuccess(new CompletionListResponse(items))
               : c.OnFailureV2();

    private object Highlights(string text) => _highlights(new StText(text).SemanticTokens(_tokenTypes));
}
