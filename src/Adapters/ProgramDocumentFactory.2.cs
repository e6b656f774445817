/*
 * Produces the tab document for a program component. It asks the open service to show the
 * component and, only when that succeeds, asks the presenter manager for the presenter registered
 * under the same UId and returns it as the document. On failure the exception goes to the error
 * handler and the result is null.
 */
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using static FunctionalProgramming.Prelude;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.Messages.PresenterManager;
using StEditor.Application;
using StEditor.Infrastructure.Adapters.Presenters;
using System;
using System.Threading.Tasks;

namespace StEditor.Infrastructure.Adapters;

internal sealed class ProgramDocumentFactory : IDocumentFactoryV2
{
    private readonly IReplyAgent _presenterManager;
    private readonly IOpenComponentInEditorService _openProgramInEditorService;
    private readonly IAgent<Exception> _errorHandler;

    /// <summary>
    /// Kept for callers of the older property name and returns the same URN as DocumentUrn.
    /// </summary>
    [Obsolete("см. DocumentUrn")]
    public UniformResourceName.Urn PluginUrn => DocumentUrn;

    /// <summary>
    /// Built from the same plugin name constant as ProgramMessageAdapter.PluginUrn, so both resolve
    /// to one URN.
    /// </summary>
    public UniformResourceName.Urn DocumentUrn { get; } = UniformResourceName.Urn.FromNss(Constants.ProgramPluginName);

    UniformResourceName.Urn IDocumentFactoryV2.DocumentUrn => DocumentUrn;

    public ProgramDocumentFactory(
        [InjectAgent(InjectingAgentType.PresenterManager)]IReplyAgent presenterManager,
        IOpenComponentInEditorService openProgramInEditorService,
        IAgent<Exception> errorHandler)
    {
        _presenterManager = presenterManager;
        _openProgramInEditorService = openProgramInEditorService;
        _errorHandler = errorHandler;
    }

    public async Task<TabDocument?> CreateDocument(Guid componentUId)
    {
        // The lookup runs after the show call succeeds, because a presenter is read from the
        // manager by UId and none is looked up on failure.
        return await _openProgramInEditorService.ShowProgramBy(componentUId)
                .Match(
                    _ => _presenterManager.Ask<StEditorPresenter>(new GetPresenterByComponentUId(componentUId)),
                    async ex =>
                    {
                        await _errorHandler.Send(ex);
                        return null;
                    });
    }
}
