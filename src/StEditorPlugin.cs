/*
 * The plug-in's composition root. On the UI thread it creates the plug-in's agents, presenters'
 * manager, application services, message adapters and document factories, and joins them: one
 * diagnostics agent and one validation throttle go to every constructor that asks for them. The
 * host registers MessageConsumers (by PluginUrn) and DocumentFactories (by DocumentUrn).
 */
using AgentModel.Contract;
using EditorModule.MessageSystem;
using LanguageServerProxy;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.Domain;
using StEditor.Application.Messages.StEditorPresenter;
using StEditor.Infrastructure.Adapters;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Details;

namespace StEditor.Infrastructure;

public sealed class StEditorPlugin
{
    private const string HighlightBrushes = "avares://StEditor.Infrastructure/Themes/HighlightBrushes.axaml";

    public StEditorPlugin(string projectFolder,
                          IEventHandler eventHandler,
                          IMessageDispatcherWithConfirmation coordinator,
                          IAgent<Exception> errorHandler,
                          IAgent<LogMessage> logAgent)
    {
        Repository = ComponentRepository.Load(projectFolder);
        var brushes = CodeHighlightBrushesSelector.From(HighlightBrushes, new FileSystemService());
        var languageServer = new LanguageServer(tokens => new RedrawHighlight(tokens));
        var parseSourceCodeService = new ParseSourceCodeService();
        var updateDiagnosticService = new UpdateDiagnosticService(errorHandler, logAgent, languageServer);
        var componentValidationThrottle = new ComponentValidationThrottle(errorHandler, logAgent, eventHandler);
        var presenterManager = new PresenterManager(errorHandler, logAgent,
            new AddNewVariableService(Repository), new ChangeVariableService(Repository), new RemoveVariableService(Repository),
            new SequentiallyMessageDispatcher(), new TaskDelayService(), languageServer, brushes, new AutoCompletionWindow(),
            eventHandler, parseSourceCodeService, null!, updateDiagnosticService, componentValidationThrottle,
            new DiagnosticUnderlineBackgroundRendererFactory(new DiagnosticRangeNormalizer()), null!, null!, null!, null!);
        var initializeTextDocumentServiceFactory = new InitializeTextDocumentServiceFactory(errorHandler, logAgent, updateDiagnosticService, languageServer);
        var openService = new OpenComponentInEditorService(Repository, presenterManager, parseSourceCodeService);
        var initializeStEditorService = new InitializeStEditorService(languageServer, presenterManager, errorHandler);

        DocumentFactories =
        [
            new ProgramDocumentFactory(openService, errorHandler, initializeTextDocumentServiceFactory),
            new FunctionDocumentFactory(openService, errorHandler, initializeTextDocumentServiceFactory),
            new FunctionBlockDocumentFactory(openService, errorHandler, initializeTextDocumentServiceFactory)
        ];
        MessageConsumers =
        [
            new ProgramMessageAdapter(errorHandler, null!, null!, coordinator, null!, null!, null!, null!, null!, null!, brushes, null!,
                                      null!, null!, null!, null!, initializeStEditorService, null!, null!, null!, null!, null!, null!, null!),
            new FunctionMessageAdapter(errorHandler, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, coordinator,
                                       null!, null!, null!, null!, null!),
            new FunctionBlockMessageAdapter(errorHandler, null!, null!, null!, null!, null!, null!, null!, null!, null!, null!, coordinator,
                                            null!, null!, null!, null!, null!),
            new GlobalVariableListMessageAdapter(errorHandler.Send)
        ];
    }

    public ComponentRepository Repository { get; }

    public IReadOnlyList<MessageConsumer> MessageConsumers { get; }

    public IReadOnlyList<IDocumentFactoryV2> DocumentFactories { get; }
}
