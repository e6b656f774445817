// Application layer of the ST editor plug-in: starts the language server with the
// editor's token types and hands its legend to the presenter manager (LanguageServerInitialized).
using AgentModel.Contract;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Commands;
using StEditor.Application.Messages;

namespace StEditor.Application.ApplicationLayer;

public sealed class InitializeStEditorService(
    IAgent<ILanguageServerMessage> languageServer,
    IAgent presenterManager,
    IAgent<Exception> errorHandler) : IInitializeStEditorService
{
    /// <summary>fileName (the project file) is not needed to start the server.</summary>
    public Task Initialize(string fileName, IReadOnlyList<string> tokenTypes)
        => languageServer.Send(new InitializeCommand
        {
            TokenTypes = [.. tokenTypes],
            TokenModifiers = [],
            OnSuccess = legend => presenterManager.Send(new LanguageServerInitialized([.. legend.TokenTypes], [.. legend.TokenModifiers])),
            OnFailure = () => errorHandler.Send(new InvalidOperationException("The language server could not be initialized."))
        });
}
