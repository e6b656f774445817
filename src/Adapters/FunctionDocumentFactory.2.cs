/*
 * Opens a function in the editor and returns its tab document. It follows the same flow as the
 * function block factory. The open-in-editor service shows the component, and then the presenter
 * manager agent supplies its presenter. If showing fails, the exception is reported and null is
 * returned.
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
    /// Фабрика для создания DocumentViewModel для function
    /// </summary>
    internal class FunctionDocumentFactory : IDocumentFactoryV2
    {
        private readonly IReplyAgent _presenterManager;
        /// <summary>
        /// Holds the same open-in-editor service type the function block factory uses; here only
        /// ShowFunctionBy is called.
        /// </summary>
        private readonly IOpenComponentInEditorService _openProgramInEditorService;
        private readonly IAgent<Exception> _errorHandler;

        /// <summary>
        /// Built from the function plugin name; PluginUrn and the explicit interface member both
        /// return this value.
        /// </summary>
        public Urn DocumentUrn { get; } = Urn.FromNss(StEditor.Application.Constants.FunctionPluginName);

        public FunctionDocumentFactory(
            [InjectAgent(InjectingAgentType.Presenter)] IReplyAgent presenterManager,
            IOpenComponentInEditorService openProgramInEditorService,
            IAgent<Exception> errorHandler)
        {
            _presenterManager = presenterManager;
            _openProgramInEditorService = openProgramInEditorService;
            _errorHandler = errorHandler;
        }

        public async Task<TabDocument?> CreateDocument(Guid componentUId)
        {
            return await _openProgramInEditorService
                .ShowFunctionBy(componentUId)
                .Match(
                    async _ => await _presenterManager.Ask<StEditorPresenter?>(
                        new GetPresenterByComponentUId(componentUId)),
                    async ex =>
                    {
                        // A failure is reported to the error handler and turned into a null
                        // document rather than thrown to the caller.
                        await _errorHandler.Send(ex);
                        return null;
                    });
        }

        [Obsolete]
        public string PluginName => StEditor.Application.Constants.FunctionPluginName;

        public Urn PluginUrn => DocumentUrn;

        Urn IDocumentFactoryV2.DocumentUrn => DocumentUrn;
    }
}
