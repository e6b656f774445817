/*
 * Reacts to each edited source text by pushing the new content to the language server, then asking
 * for diagnostics on the same file, then forwarding any pending auto-completion request. The
 * change command's success callback sends the returned highlights to the presenter. The
 * diagnostics request carries the second Handle as its callback, so the diagnostic list comes back
 * into this handler. There it is shown in the editor through the presenter and then passed to the
 * validation throttle, tagged with this component's identifier and plugin name.
 */
using AgentModel;
using AgentModel.Contract;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Commands;
using StEditor.Application;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;
using StEditor.Application.Messages.Print;
using StEditor.Infrastructure.Adapters.Messages;
using UniformResourceName;

namespace StEditor.Infrastructure.Adapters;


/// <summary>
/// Handle the event <see cref="SourceCodeChanged"/>.
/// </summary>
public class SourceCodeChangedEventHandler : BaseAgent
{
    /// <summary>
    /// Receives RequestDiagnostics messages, whose callback routes the resulting diagnostic list
    /// back to the second Handle rather than through this agent's mailbox.
    /// </summary>
    private readonly IAgent _updateDiagnosticService;
    private readonly IAgent<ILanguageServerMessage> _lspDispatcher;
    /// <summary>
    /// Gets one RequestDiagnosticResult for each received diagnostic list, after that list has been
    /// shown in the editor.
    /// </summary>
    private readonly IAgent _componentValidationThrottle;
    private readonly IAgent _presenter;
    /// <summary>
    /// Together with _pluginUrn, identifies which component the forwarded diagnostic results belong
    /// to.
    /// </summary>
    private readonly Guid _componentUId;
    private readonly Urn _pluginUrn;

    /// <param name="errorHandler">Agent handling the error raised by the handlers of <see cref="BaseAgent"/>.</param>
    /// <param name="logAgent">Agent handling logging from <see cref="BaseAgent"/>.</param>
    /// <param name="updateDiagnosticService">
    /// Service to send the source code to the <see cref="StProjectAggregateService"/> in order to
    /// validate the compilation errors.
    /// </param>
    /// <param name="lspDispatcher"> Agent handling LSP messages.</param>
    /// <param name="presenter"> Agent handling output to the editor.</param>
    /// <param name="componentUId">Unique identifier of the code component.</param>
    /// <param name="pluginUrn">Name of the plugin that send the code.</param>
    /// <param name="componentValidationThrottle">Agent throttling on validation requests</param>
    public SourceCodeChangedEventHandler(IAgent<Exception> errorHandler,
                                         IAgent<LogMessage> logAgent,
                                         [InjectAgent(InjectingAgentType.StProjectAggregateService)]
                                         IAgent updateDiagnosticService,
                                         IAgent<ILanguageServerMessage> lspDispatcher,
                                         IAgent presenter,
                                         Guid componentUId,
                                         Urn pluginUrn,
                                         [InjectAgent(InjectingAgentType.DiagnosticThrottle)]
                                         IAgent componentValidationThrottle) :
        base(errorHandler,
             logAgent)
    {
        _updateDiagnosticService =
            updateDiagnosticService;
        _presenter = presenter;
        _componentUId =
            componentUId;
        _pluginUrn =
            pluginUrn;
        _componentValidationThrottle = componentValidationThrottle;

        _presenter = presenter;
        _lspDispatcher = lspDispatcher;

        // Only SourceCodeChanged is registered; the diagnostic list handler is reached solely
        // through the callback carried in RequestDiagnostics.
        RegisterHandler<SourceCodeChanged>(Handle);
    }

    /// <summary>
    /// The three sends are chained with Then so they run in order: the server gets the new content
    /// before diagnostics are requested for it, and completion is requested last, against the
    /// updated text. A failed change reports nothing and leaves the highlights as they were. When
    /// AutoCompletionRequest is empty, no completion message is sent.
    /// </summary>
    private Task Handle(SourceCodeChanged ev) =>
        _lspDispatcher.Send(new ChangeDocumentCommand
                            {
                                Content = ev.SourceCode,
                                Identifier = new FileIdentifier(ev.FileName),
                                OnSuccess = c => _presenter.Send(c.Highlights),
                                OnFailure = () => Task.CompletedTask
                            })
                      .Then(() => _updateDiagnosticService.Send(new RequestDiagnostics(ev.FileName,
                                                                                 Handle)))
                      .Then(() => ev.AutoCompletionRequest
                                    .Match(request => _lspDispatcher.Send(request),
                                           () => Task.CompletedTask));

    /// <summary>
    /// Show the received diagnostics in the editor and forward them to the validation throttle.
    /// </summary>
    /// <param name="diagnostics">
    /// List of messages to show in the User Interface and to keep for the generation of
    /// the <see cref="StProjectAggregateService"/>.
    /// </param>
    private Task Handle(FList<DiagnosticData> diagnostics) =>
        _presenter.Send(new UpdateDiagnostics(diagnostics))
                  .Then(() => _componentValidationThrottle.Send(new RequestDiagnosticResult(_pluginUrn,
                            _componentUId,
                            diagnostics)));
}
