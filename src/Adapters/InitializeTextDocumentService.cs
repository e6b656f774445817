/*
 * Runs a two-step saga when a document is opened. First it announces the document's text to the
 * language server under language id "st". Then it asks the diagnostics agent for that file's
 * diagnostics and keeps the answer. Only after both steps, and only if a list arrived, is that
 * list pushed to the document's presenter. A failed saga instead reports a fresh
 * InvalidOperationException to the error agent.
 */
using System;
using System.Threading.Tasks;
using AgentModel.Contract;
using AgentModel.Implementations.Saga;
using LanguageServerProxy.Messages.Commands;
using StEditor.Application;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using AgentModel.Implementations;

namespace StEditor.Infrastructure.Adapters;

public class InitializeTextDocumentService : Orchestrator
{
    private readonly IAgent _updateDiagnosticService;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IAgent<ILanguageServerMessage> _lspDispatcher;
    private readonly OpenedDocumentData _context;
    /// <summary>
    /// Stays empty unless the diagnostics callback runs. If the agent answers through the plain
    /// continuation instead, completion sends nothing to the presenter.
    /// </summary>
    private Option<FList<DiagnosticData>> _diagnostics;

    public InitializeTextDocumentService(IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent, [InjectAgent(InjectingAgentType.Diagnostics)] IAgent updateDiagnosticService, 
        IAgent<ILanguageServerMessage> lspDispatcher, 
        OpenedDocumentData context)
        :base(errorHandler, logAgent)
    {
        _errorHandler = errorHandler;
        _context = context;
        _lspDispatcher = lspDispatcher;
        _updateDiagnosticService = updateDiagnosticService;

        AddPivotingStep("InformLanguageServer", InformLanguageServer);
        AddRepeatableStep("RequestDiagnostics", RequestDiagnostics);
    }

    private Task InformLanguageServer()
    {
        // Both reply callbacks are no-ops, so the saga moves on as soon as the send task finishes,
        // whatever the server answers.
        return _lspDispatcher
            .Send(new OpenDocumentCommand { 
                Content = _context.SourceCode, 
                Identifier = new FileIdentifier(_context.FileName), 
                LanguageId = "st", 
                OnSuccess = () => Task.CompletedTask, 
                OnFailure = () => Task.CompletedTask 
                })
            .Then(ContinueSaga);
    }

    private Task RequestDiagnostics()
    {
        return _updateDiagnosticService
            .Send(new RequestDiagnostics(_context.FileName, diagnostics => Handle(diagnostics), ContinueSaga));
    }

    /// <summary>
    /// Stores the list before continuing, so OnSagaCompleted finds it when the saga ends.
    /// </summary>
    Task Handle(FList<DiagnosticData> diagnostics)
    {
        return Task.CompletedTask
            .Then(() => _diagnostics = diagnostics)
            .Then(ContinueSaga);
    }

    protected override Task OnSagaCompleted()
    {
        return _diagnostics.Match(diagnostics => _context.Presenter.Send(new UpdateDiagnostics(diagnostics)), () => Task.CompletedTask);
    }
    
    protected override Task OnSagaFailed()
    {
        return _errorHandler.Send(new InvalidOperationException());
    }
}
