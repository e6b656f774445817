/*
 * Builds editor tabs for function-block components, with the same flow as the function factory but
 * using ShowFunctionBlockBy and the function-block plugin name. A successful lookup creates and
 * starts a text document initializer for the data and then returns its presenter as the tab. A
 * failed lookup reports the exception to the error agent and ends with no tab.
 */
using StEditor.Application.ApplicationLayer;
using AgentModel.Contract;
using System;
using System.Threading.Tasks;
using EditorModule.MessageSystem;
using UniformResourceName;
using FunctionalProgramming;
using StEditor.Application;

namespace StEditor.Infrastructure.Adapters
{
    internal class FunctionBlockDocumentFactory : IDocumentFactoryV2
    {
        private readonly IOpenComponentInEditorService _openComponentInEditorService;
        private readonly IAgent<Exception> _errorHandler;
        private readonly IInitializeTextDocumentServiceFactory _initializeTextDocumentServiceFactory;
        public Urn DocumentUrn { get; } = Urn.FromNss(Constants.FunctionBlockPluginName);

        public FunctionBlockDocumentFactory(
            IOpenComponentInEditorService openComponentInEditorService,
            IAgent<Exception> errorHandler,
            IInitializeTextDocumentServiceFactory initializeTextDocumentServiceFactory)
        {
            _openComponentInEditorService = openComponentInEditorService;
            _errorHandler = errorHandler;
            _initializeTextDocumentServiceFactory = initializeTextDocumentServiceFactory;
        }

        /// <summary>
        /// Completes with null on a failed lookup, and also when the presenter is not a
        /// TabDocument, because of the as cast; callers must handle both cases.
        /// </summary>
        public Task<TabDocument?> CreateDocument(Guid componentUId)
        {
            return _openComponentInEditorService
                .ShowFunctionBlockBy(componentUId).Match(data => _initializeTextDocumentServiceFactory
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
