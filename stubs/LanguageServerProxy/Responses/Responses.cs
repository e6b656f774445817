// Stand-in for the language-server proxy's responses: highlights after a change, the token legend, completion lists.
using System.Collections.Immutable;
using LanguageServerProxy.Messages.Completion;

namespace LanguageServerProxy.Messages.Responses;

/// <summary>
/// Highlights is the message the editor presenter handles (the application's RedrawHighlight with the
/// document's tokens); the server makes it with the factory it was given, since this library can't name it.
/// </summary>
public sealed record ChangeDocumentResponse(object Highlights);

/// <summary>The token types and modifiers the server uses; SemanticToken.TokenType indexes TokenTypes.</summary>
public sealed record SemanticTokensLegend(ImmutableArray<string> TokenTypes, ImmutableArray<string> TokenModifiers);

public sealed record CompletionListResponse(ImmutableArray<CompletionItem> CompletionList);
