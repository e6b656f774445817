/*
 * The plug-in's composition root. On the UI thread it creates the plug-in's agents, presenters'
 * manager, application services, message adapters and document factories, and joins them: one
 * diagnostics agent and one validation throttle go to every constructor that asks for them. The
 * host registers MessageConsumers (by PluginUrn) and DocumentFactories (by DocumentUrn).
 */
using AgentModel.Contract;
using EditorModule.MessageSystem;
using EditorModule.OnlineMode;
using LanguageServerProxy;
using StEditor.Application.ApplicationLayer;
using StEditor.Application.ApplicationLayer.Debug;
using StEditor.Application.Domain;
using StEditor.Application.Messages.StEditorPresenter;
using StEditor.Infrastructure.Adapters;
using StEditor.Infrastructure.Adapters.Lsp;
using StEditor.Infrastructure.Details;

namespace StEditor.Infrastructure;

/// <summary>
/// Holds nothing besides the three properties, so the agents and services built in the constructor
/// stay reachable only through the objects that received them.
/// </summary>
public sealed class StEditorPlugin
{
    /// <summary>
    /// Loaded once into brushes, which both the presenter manager and the program message adapter
    /// receive.
    /// </summary>
    private const string HighlightBrushes = "avares://StEditor.Infrastructure/Themes/HighlightBrushes.axaml";

    public StEditorPlugin(string projectFolder,
                          IEventHandler eventHandler,
                          IMessageDispatcherWithConfirmation coordinator,
                          IAgent<Exception> errorHandler,
                          IAgent<LogMessage> logAgent,
                          PlcDevice device)
    {
        // Loaded first because almost every service and factory below takes this one repository,
        // so all of them work on the same loaded components.
        Repository = ComponentRepository.Load(projectFolder);
        var brushes = CodeHighlightBrushesSelector.From(HighlightBrushes, new FileSystemService());
        // The lambda turns the tokens the server reports into a RedrawHighlight message, and this
        // one instance goes to the presenter manager and to the diagnostic, build, file-name,
        // verify, rename, text-document and initialize services.
        var languageServer = new LanguageServer(tokens => new RedrawHighlight(tokens));
        // Shared by the presenter manager and by the build, file-name, verify, rename and open
        // services.
        var parseSourceCodeService = new ParseSourceCodeService();
        var updateDiagnosticService = new UpdateDiagnosticService(errorHandler, logAgent, languageServer);
        var componentValidationThrottle = new ComponentValidationThrottle(errorHandler, logAgent, eventHandler);
        // Shared by the breakpoint services and the online-mode services, so both see the same
        // breakpoints.
        var breakpointStore = new BreakpointStore();
        // Declared before it can be built, because BreakpointServices needs the presenter manager
        // and the presenter manager needs BreakpointServices. The Lazy below captures this
        // variable rather than its current null, so its Value yields the manager only if it is
        // first read after the assignment that follows; a read during BreakpointServices'
        // construction would give null and keep it.
        PresenterManager presenterManager = null!;
        var breakpointServices = new BreakpointServices(breakpointStore, Repository, new Lazy<IReplyAgent>(() => presenterManager), device, errorHandler);
        // breakpointServices fills three separate parameters here, just as
        // debuggerLocationServices and onlineModeServices later fill several parameters of each
        // adapter.
        presenterManager = new PresenterManager(errorHandler, logAgent,
            new AddNewVariableService(Repository), new ChangeVariableService(Repository), new RemoveVariableService(Repository),
            new SequentiallyMessageDispatcher(), new TaskDelayService(), languageServer, brushes, new AutoCompletionWindow(),
            eventHandler, parseSourceCodeService, new ChangeOnlineVariableService(), updateDiagnosticService, componentValidationThrottle,
            new DiagnosticUnderlineBackgroundRendererFactory(new DiagnosticRangeNormalizer()),
            breakpointServices, breakpointServices, breakpointServices, new VerifyOnlineVariableService());
        // Built after the presenter manager, which it takes, and handed both to the online
        // variable reader and to the program message adapter.
        var updateOnlineVariableService = new UpdateOnlineVariableService(presenterManager, device);
        var onlineModeServices = new OnlineModeServices(Repository, breakpointStore, presenterManager, device,
                                                        new OnlineVariableReader(updateOnlineVariableService, errorHandler));
        var debuggerLocationServices = new DebuggerLocationServices(presenterManager);
        var addNewComponentService = new AddNewComponentService(Repository);
        var saveComponentService = new SaveComponentService(Repository, presenterManager);
        var buildComponentService = new BuildComponentService(Repository, presenterManager, languageServer, parseSourceCodeService);
        var removeComponentService = new RemoveComponentService(Repository);
        var resetAllService = new ResetAllService(Repository, componentValidationThrottle);
        var changeFileNameService = new ChangeFileNameService(Repository, presenterManager, languageServer, parseSourceCodeService);
        // The adapters get factories for open-from-file, verify, rollback and rename, not
        // ready-made orchestrators.
        var openFromFileFactory = new OpenFromFileServiceOrchestratorFactory(Repository, errorHandler, logAgent);
        var verifyFactory = new VerifyComponentOrchestratorFactory(Repository, presenterManager, languageServer, parseSourceCodeService,
                                                                   componentValidationThrottle, errorHandler, logAgent);
        var rollbackFactory = new RollbackComponentOrchestratorFactory(Repository, presenterManager, errorHandler, logAgent);
        var renameFactory = new RenameComponentOrchestratorFactory(Repository, presenterManager, languageServer, parseSourceCodeService,
                                                                   errorHandler, logAgent);
        var initializeTextDocumentServiceFactory = new InitializeTextDocumentServiceFactory(errorHandler, logAgent, updateDiagnosticService, languageServer);
        var openService = new OpenComponentInEditorService(Repository, presenterManager, parseSourceCodeService);
        var initializeStEditorService = new InitializeStEditorService(languageServer, presenterManager, errorHandler);

        // There is one factory per component kind, and all three share the same open service and
        // the same text-document service factory.
        DocumentFactories =
        [
            new ProgramDocumentFactory(openService, errorHandler, initializeTextDocumentServiceFactory),
            new FunctionDocumentFactory(openService, errorHandler, initializeTextDocumentServiceFactory),
            new FunctionBlockDocumentFactory(openService, errorHandler, initializeTextDocumentServiceFactory)
        ];
        // The three component adapters get the shared services, some of them in several parameters
        // (renameFactory twice each, debuggerLocationServices three times each), while the global
        // variable list adapter gets only the error handler's Send as a delegate.
        MessageConsumers =
        [
            new ProgramMessageAdapter(errorHandler, removeComponentService, addNewComponentService, coordinator, resetAllService,
                                      saveComponentService, rollbackFactory, renameFactory, buildComponentService, openFromFileFactory, brushes,
                                      updateOnlineVariableService, renameFactory, changeFileNameService, verifyFactory, onlineModeServices,
                                      initializeStEditorService, debuggerLocationServices, debuggerLocationServices, onlineModeServices,
                                      breakpointServices, breakpointServices, onlineModeServices, debuggerLocationServices),
            new FunctionMessageAdapter(errorHandler, addNewComponentService, saveComponentService, openFromFileFactory, removeComponentService,
                                       renameFactory, rollbackFactory, resetAllService, buildComponentService, renameFactory, changeFileNameService,
                                       coordinator, verifyFactory, debuggerLocationServices, debuggerLocationServices, onlineModeServices,
                                       debuggerLocationServices),
            new FunctionBlockMessageAdapter(errorHandler, addNewComponentService, openFromFileFactory, saveComponentService, removeComponentService,
                                            renameFactory, resetAllService, rollbackFactory, buildComponentService, renameFactory,
                                            changeFileNameService, coordinator, verifyFactory, debuggerLocationServices, debuggerLocationServices,
                                            onlineModeServices, debuggerLocationServices),
            new GlobalVariableListMessageAdapter(errorHandler.Send)
        ];
    }

    /// <summary>
    /// The same instance that was passed to the services above, not a copy.
    /// </summary>
    public ComponentRepository Repository { get; }

    public IReadOnlyList<MessageConsumer> MessageConsumers { get; }

    public IReadOnlyList<IDocumentFactoryV2> DocumentFactories { get; }
}
