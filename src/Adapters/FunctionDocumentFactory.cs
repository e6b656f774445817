/*
 * Opens a function component as an editor tab. The open service looks the component up by id. On
 * success, a text document initializer is created for the returned data and started, and then the
 * data's presenter is returned as the tab. On failure, the exception is sent to the error agent
 * and no tab is produced.
 */
using StEditor.Application.ApplicationLayer;
using System;
using EditorModule.MessageSystem;
using AgentModel.Contract;
using UniformResourceName;
using FunctionalProgramming;
using StEditor.Application;
using System.Threading.Tasks;

namespace StEditor.Infrastructure.Adapters
{
    internal class FunctionDocumentFactory : IDocumentFactoryV2
    {
        private readonly IOpenComponentInEditorService _openProgramInEditorService;
        private readonly IAgent<Exception> _errorHandler;

        public Urn DocumentUrn { get; } = Urn.FromNss(Constants.FunctionPluginName);
        
        private readonly IInitializeTextDocumentServiceFactory _initializeTextDocumentServiceFactory;

        public FunctionDocumentFactory(IOpenComponentInEditorService openProgramInEditorService,
             IAgent<Exception> errorHandler, IInitializeTextDocumentServiceFactory initializeTextDocumentServiceFactory)
        {
            _openProgramInEditorService = openProgramInEditorService;
            _errorHandler = errorHandler;
            _initializeTextDocumentServiceFactory = initializeTextDocumentServiceFactory;
        }

        /// <summary>
        /// The result is null both when the lookup fails and when the presenter is not a
        /// TabDocument, since the as cast yields null rather than throwing.
        /// </summary>
        public Task<TabDocument?> CreateDocument(Guid componentUId)
        {
            return _openProgramInEditorService
                .ShowFunctionBy(componentUId)
                .Match(
                    data => _initializeTextDocumentServiceFactory
                        .Create(data)
                        .Start().Then(() => data.Presenter as TabDocument),
                    async ex =>
                    {
                        await _errorHandler.Send(ex);
                        return null;
                    });
        }
    }
}
