/*
 * Holds the agents shared by all documents and, on each call, combines them with one opened
 * document's data to build a new initialization orchestrator. Because every call builds a new
 * instance, no two documents share diagnostics state.
 */
using AgentModel.Contract;
using StEditor.Application;
using StEditor.Application.BoundaryObjects;
using AgentModel.Implementations.Saga;
using LanguageServerProxy.Messages;

namespace StEditor.Infrastructure.Adapters;

public class InitializeTextDocumentServiceFactory(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent, [InjectAgent(InjectingAgentType.Diagnostics)] IAgent updateDiagnosticService, IAgent<ILanguageServerMessage> lspDispatcher)
    : IInitializeTextDocumentServiceFactory
{
    public IOrchestrator Create(OpenedDocumentData context)
    {
        return new InitializeTextDocumentService(errorHandler, logAgent, updateDiagnosticService, lspDispatcher, context);
    }
}
