/*
 * Opens a function block in the editor and returns its tab document. CreateDocument asks the
 * open-in-editor service to show the component. On success, it asks the presenter manager agent
 * for the presenter of that component UId. On failure, it sends the exception to the error handler
 * and yields null instead of throwing.
 */
using System;
using System.Threading.Tasks;
using AgentModel.Contract;
using EditorModule.MessageSystem;
using FunctionalProgramming;
using StEditor.Application;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.Messages.PresenterManager;
using StEditor.Infrastructure.Adapters.Presenters;
using UniformResourceName;

namespace StEditor.Infrastructure.Adapters
{
    /// <summary>
    /// Фабрика для создания DocumentViewModel для function block
    /// </summary>
    internal class FunctionBlockDocumentFactory : IDocumentFactoryV2
    {
        private readonly IReplyAgent _presenterManager;
        private readonly IOpenComponentInEditorService _openComponentInEditorService;
        private readonly IAgent<Exception> _errorHandler;

        /// <summary>
        /// Built from the function block plugin name; PluginUrn and the explicit interface member
        /// both return this same value.
        /// </summary>
        public Urn DocumentUrn { get; } = Urn.FromNss(StEditor.Application.Constants.FunctionBlockPluginName);

        public FunctionBlockDocumentFactory(
            [InjectAgent(InjectingAgentType.Presenter)] IReplyAgent presenterManager,
            IOpenComponentInEditorService openComponentInEditorService,
            IAgent<Exception> errorHandler)
        {
            _presenterManager = presenterManager;
            _openComponentInEditorService = openComponentInEditorService;
            _errorHandler = errorHandler;
        }

        public async Task<TabDocument?> CreateDocument(Guid componentUId)
        {
            // The presenter is requested only after ShowFunctionBlockBy succeeds, and the reply
            // may itself be null when the manager holds no presenter for that UId.
            return await _openComponentInEditorService
                .ShowFunctionBlockBy(componentUId)
                .Match(
                    async _ => await _presenterManager.Ask<StEditorPresenter?>(
                        new GetPresenterByComponentUId(componentUId)),
                    async ex =>
                    {
                        await _errorHandler.Send(ex);
                        return null;
                    });
        }

        [Obsolete]
        public string PluginName => StEditor.Application.Constants.FunctionBlockPluginName;

        [Obsolete($"см.{nameof(DocumentUrn)} ")]
        public Urn PluginUrn => DocumentUrn;

        Urn IDocumentFactoryV2.DocumentUrn => DocumentUrn;
    }
}
