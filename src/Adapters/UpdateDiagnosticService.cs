/*
 * Turns a diagnostics request for a file into a language-server diagnostics query. It translates
 * each returned message with Translator.From into a list and passes that list to the requester's
 * success callback; failures go straight to the requester's failure callback.
 */
using AgentModel;
using AgentModel.Contract;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Requests;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;

namespace StEditor.Infrastructure.Adapters;

public sealed class UpdateDiagnosticService : BaseAgent
{
    private readonly IAgent<ILanguageServerMessage> _lspDispatcher;

    public UpdateDiagnosticService(IAgent<Exception> errorHandler,
                                   IAgent<LogMessage> logAgent,
                                   IAgent<ILanguageServerMessage> lspDispatcher)
        : base(errorHandler,
               logAgent)
    {
        _lspDispatcher = lspDispatcher;
        RegisterHandler<RequestDiagnostics>(Handle);
    }

    private Task Handle(RequestDiagnostics c)
        => _lspDispatcher.Send(new DiagnosticsRequest
        {
            Identifier = new FileIdentifier(c.FileName),
            OnSuccess = diagnosticsResponse
                            => HandleResponse(c.OnSuccess,
                                              diagnosticsResponse),
            OnFailureV2 = c.OnFailure
        });

    /// <summary>
    /// Copies the translated messages into an array before building the list, keeping server order;
    /// an empty response still invokes the callback, with an empty list.
    /// </summary>
    private static Task
        HandleResponse(Func<FList<DiagnosticData>,
                           Task> onDiagnosticsReceived,
                       LanguageServerProxy.Messages.Responses.Diagnostics.DiagnosticResponse response)
        => onDiagnosticsReceived.Invoke(
            FList.CreateRange(response.DiagnosticMessages
                                      .Select(Translator.From)
                                      .ToArray()));
}
