/*
 * Creates the document tab for a program. It asks the open-component service to show the program
 * by component UId, starts text-document initialization with the returned data, and hands back
 * that data's presenter as a TabDocument.
 */
using StEditor.Application.ApplicationLayer;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.BoundaryObjects.Exceptions;
using FunctionalProgramming;
using EditorModule.MessageSystem;
using AgentModel.Contract;
using UniformResourceName;
using StEditor.Infrastructure;
using static FunctionalProgramming.Prelude;

namespace StEditor.Infrastructure.Adapters;

internal sealed class ProgramDocumentFactory : IDocumentFactoryV2 {
    public Urn DocumentUrn { get; } = Urn.FromNss(StEditor.Application.Constants.ProgramPluginName);
    private readonly IOpenComponentInEditorService _openProgramInEditorService;
    private readonly IAgent<Exception> _errorHandler;
    private readonly IInitializeTextDocumentServiceFactory _initializeTextDocumentServiceFactory;

    public ProgramDocumentFactory(IOpenComponentInEditorService openProgramInEditorService,
        IAgent<Exception> errorHandler, IInitializeTextDocumentServiceFactory initializeTextDocumentServiceFactory) {
        _openProgramInEditorService = openProgramInEditorService;
        _errorHandler = errorHandler;
        _initializeTextDocumentServiceFactory = initializeTextDocumentServiceFactory;
    }
    /// <summary>
    /// Yields null when showing the program fails, after the exception has been sent to the error
    /// handler, and also when the presenter is not a TabDocument; callers must handle a null tab.
    /// </summary>
    public Task<TabDocument?> CreateDocument(Guid componentUId) {
        return _openProgramInEditorService.ShowProgramBy(componentUId)
            .Match(data => _initializeTextDocumentServiceFactory.Create(data).Start()
                    .Then(() => data.Presenter as TabDocument),
                async ex => {
            await _errorHandler.Send(ex);
            return null;
        });
    }
}
