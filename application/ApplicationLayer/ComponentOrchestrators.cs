// Application layer of the ST editor plug-in: the sagas behind the host's component commands
// that the dispatcher confirms (import, verify, roll back, rename, sync name) and their factories.
using AgentModel.Contract;
using AgentModel.Implementations.Saga;
using EditorModule.Messages;
using EditorModule.Messages.CommandResults;
using EditorModule.Messages.Events;
using FunctionalProgramming;
using LanguageServerProxy.Messages;
using StEditor.Application.Domain;
using StEditor.Application.Messages;
using StEditor.Application.Messages.PresenterManager;
using StEditor.Application.Messages.StEditorPresenter;
using static FunctionalProgramming.Prelude;

namespace StEditor.Application.ApplicationLayer;

/// <summary>Imports component files of the factory's type: the first gets the command's UId, any further one a new UId.</summary>
public sealed class OpenFromFileServiceOrchestratorFactory(
    ComponentRepository repository,
    IAgent<Exception> errorHandler,
    IAgent<LogMessage> logAgent) : IOpenFromFileServiceOrchestratorFactory
{
    /// <summary>
    /// The three Create methods differ only in the kind constant, which the saga passes to every
    /// Import call.
    /// </summary>
    public IOrchestrator CreateForProgram(OpenComponentContext context) => Create(Component.Program, context);

    public IOrchestrator CreateForFunction(OpenComponentContext context) => Create(Component.Function, context);

    public IOrchestrator CreateForFunctionBlock(OpenComponentContext context) => Create(Component.FunctionBlock, context);

    /// <summary>
    /// Builds a new saga for every command, so no state carries over between imports.
    /// </summary>
    private ComponentCommandSaga Create(string type, OpenComponentContext context)
        => new OpenFromFileOrchestrator(repository, type, errorHandler, logAgent, context);
}

public sealed class OpenFromFileOrchestrator : ComponentCommandSaga
{
    public OpenFromFileOrchestrator(ComponentRepository repository, string type, IAgent<Exception> errorHandler,
                                    IAgent<LogMessage> logAgent, OpenComponentContext context)
        : base(errorHandler, logAgent, context.ReturnChannel, context.Header)
        => AddStep("Import", () =>
        {
            // Example: FileNames ["a.st", "b.st"] imports a.st under the command's UId and b.st
            // under a fresh Guid. An empty list imports nothing, and the saga still answers
            // success.
            for (var i = 0; i < context.FileNames.Count; i++)
            {
                // If one Import throws, files imported earlier in the loop stay in the repository;
                // the step fails and the answer is a FailedResult with the exception's message.
                repository.Import(i == 0 ? context.ComponentUId : Guid.NewGuid(), type, context.FileNames[i]);
            }

            return Task.CompletedTask;
        });
}

/// <summary>
/// The kind never matters here; each saga gets its own ComponentDocuments built from the factory's
/// agents.
/// </summary>
public sealed class VerifyComponentOrchestratorFactory(
    ComponentRepository repository,
    IReplyAgent presenterManager,
    IAgent<ILanguageServerMessage> languageServer,
    IParseSourceCodeService parseSourceCodeService,
    IAgent componentValidationThrottle,
    IAgent<Exception> errorHandler,
    IAgent<LogMessage> logAgent) : IVerifyComponentOrchestratorFactory
{
    public IOrchestrator CreateForProgram(VerifyComponentContext context) => Create(context);

    public IOrchestrator CreateForFunction(VerifyComponentContext context) => Create(context);

    public IOrchestrator CreateForFunctionBlock(VerifyComponentContext context) => Create(context);

    private ComponentCommandSaga Create(VerifyComponentContext context)
        => new VerifyComponentOrchestrator(repository, new ComponentDocuments(presenterManager, languageServer, parseSourceCodeService),
            componentValidationThrottle, errorHandler, logAgent, context);
}

/// <summary>
/// Checks the name against the other components' names (ignoring case, as ST does): the open tab shows or clears
/// the clash and the validation throttle books it. Then checks the code through the language server. Answers
/// success, or a FailedResult naming the clash and the error diagnostics.
/// </summary>
public sealed class VerifyComponentOrchestrator : ComponentCommandSaga
{
    private readonly ComponentRepository _repository;
    private readonly ComponentDocuments _documents;
    private readonly IAgent _componentValidationThrottle;
    private readonly Guid _componentUId;
    /// <summary>
    /// Filled across both steps: CheckName adds the clash and CheckCode adds the errors before
    /// building Result. The list holds data for one saga only.
    /// </summary>
    private readonly List<string> _problems = [];

    internal VerifyComponentOrchestrator(ComponentRepository repository, ComponentDocuments documents,
                                         IAgent componentValidationThrottle, IAgent<Exception> errorHandler,
                                         IAgent<LogMessage> logAgent, VerifyComponentContext context)
        : base(errorHandler, logAgent, context.ReturnChannel, context.Header)
    {
        _repository = repository;
        _documents = documents;
        _componentValidationThrottle = componentValidationThrottle;
        _componentUId = context.ComponentUId;
        // CheckCode runs only after CheckName returns. If CheckName throws, the answer is a
        // FailedResult with that exception's message, and the code is not checked.
        AddStep("CheckName", CheckName);
        AddStep("CheckCode", CheckCode);
    }

    /// <summary>The clash that Verify reports and an opened tab shows at once, or null.</summary>
    internal static Error? NameConflict(ComponentRepository repository, Component component)
        => repository.Components.Any(c => c.UId != component.UId
                                          && string.Equals(c.Name, component.Name, StringComparison.OrdinalIgnoreCase))
            ? new Error("Name conflict", $"Another component is already named '{component.Name}'.")
            : null;

    private async Task CheckName()
    {
        // Example: another component named "MAIN" makes "Main" clash, because the comparison
        // ignores case.
        var component = _repository.Get(_componentUId);
        var conflict = NameConflict(_repository, component);
        // The tab gets None when there is no clash, which clears a clash it showed before.
        Option<Error> error = conflict is null ? None : Some(conflict);
        if (await _documents.TabOf(_componentUId) is { } tab)
        {
            await tab.Send(new UpdateNameIntersectionError(error));
        }

        // Any kind other than Function or FunctionBlock maps to the program plug-in's URN.
        var pluginUrn = ComponentDocuments.PluginUrnOf(component.Type);
        // Exactly one of the two events goes to the throttle on every verify, so a clash booked
        // earlier is cleared once it is gone.
        await _componentValidationThrottle.Send(conflict is not null
            ? new ComponentErrorDetectedEvent { SenderPluginUrn = pluginUrn, ComponentUId = _componentUId }
            : new ComponentErrorFixedEvent { SenderPluginUrn = pluginUrn, ComponentUId = _componentUId });
        if (conflict is not null)
        {
            _problems.Add(conflict.ErrorMessage);
        }
    }

    private async Task CheckCode()
    {
        // Diagnose uses the open tab's source when there is one, else the formatted component. If
        // it throws, the saga fails with that message and the name clash is not reported.
        _problems.AddRange(ComponentDocuments.Errors(await _documents.Diagnose(_repository.Get(_componentUId))));
        // Example: one clash and two code errors give a FailedResult of three lines, the clash
        // first.
        Result = _problems.Count == 0 ? SuccessfulResult.Instance : new FailedResult(string.Join(Environment.NewLine, _problems));
    }
}

/// <summary>
/// The kind is ignored; every context builds the same rollback saga.
/// </summary>
public sealed class RollbackComponentOrchestratorFactory(
    ComponentRepository repository,
    IReplyAgent presenterManager,
    IAgent<Exception> errorHandler,
    IAgent<LogMessage> logAgent) : IRollbackComponentOrchestratorFactory
{
    public IOrchestrator CreateForProgram(RollbackComponentContext context) => Create(context);

    public IOrchestrator CreateForFunction(RollbackComponentContext context) => Create(context);

    public IOrchestrator CreateForFunctionBlock(RollbackComponentContext context) => Create(context);

    private ComponentCommandSaga Create(RollbackComponentContext context)
        => new RollbackComponentOrchestrator(repository, presenterManager, errorHandler, logAgent, context);
}

/// <summary>Reads the component from its file again; an open tab gets the saved name, text, variables and their
/// errors (ReplaceContent) and is marked as saved.</summary>
public sealed class RollbackComponentOrchestrator : ComponentCommandSaga
{
    private readonly ComponentRepository _repository;
    private readonly IReplyAgent _presenterManager;
    private readonly Guid _componentUId;
    /// <summary>
    /// Set by the Reload step and read by RestoreTab. The `!` there holds because RestoreTab runs
    /// only after Reload has returned.
    /// </summary>
    private Component? _component;

    public RollbackComponentOrchestrator(ComponentRepository repository, IReplyAgent presenterManager,
                                         IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent,
                                         RollbackComponentContext context)
        : base(errorHandler, logAgent, context.ReturnChannel, context.Header)
    {
        _repository = repository;
        _presenterManager = presenterManager;
        _componentUId = context.ComponentUId;
        // The assignment's value is wrapped in a finished Task, so the step completes
        // synchronously. If Reload throws, RestoreTab never runs.
        AddStep("Reload", () => Task.FromResult(_component = _repository.Reload(_componentUId)));
        AddStep("RestoreTab", RestoreTab);
    }

    private async Task RestoreTab()
    {
        // With no open tab, the step ends and the saga still answers success.
        if (await _presenterManager.Ask<IReplyAgent?>(new GetPresenterByComponentUId(_componentUId)) is not { } tab)
        {
            return;
        }

        // Read once, so ReplaceContent and the variable check work from the same type names.
        var typeNames = _repository.TypeNames();
        await tab.Send(new UpdateName(_component!.Name, _component.FilePath));
        await tab.Send(new ReplaceContent(_component.Body, _component.Variables, typeNames,
            VariableRules.Validate(_component, typeNames)));
        // Sent after the name and content, as the tab's last message from this rollback.
        await tab.Send(new MarkAsSaved());
    }
}

/// <summary>Renames the component (in memory: the file gets the name on save); an open tab shows the new name and
/// its document is reopened in the language server with the renamed source.</summary>
public sealed class RenameComponentOrchestratorFactory(
    ComponentRepository repository,
    IReplyAgent presenterManager,
    IAgent<ILanguageServerMessage> languageServer,
    IParseSourceCodeService parseSourceCodeService,
    IAgent<Exception> errorHandler,
    IAgent<LogMessage> logAgent) : IRenameComponentOrchestratorFactory, ISyncComponentNameOrchestratorFactory
{
    /// <summary>
    /// Implements both factory interfaces; each pair of Create methods is picked by overloading on
    /// the context type, and the kind is ignored.
    /// </summary>
    public IOrchestrator CreateForProgram(RenameComponentContext context) => Create(context);

    public IOrchestrator CreateForFunction(RenameComponentContext context) => Create(context);

    public IOrchestrator CreateForFunctionBlock(RenameComponentContext context) => Create(context);

    public IOrchestrator CreateForProgram(SyncComponentNameContext context) => Create(context);

    public IOrchestrator CreateForFunction(SyncComponentNameContext context) => Create(context);

    public IOrchestrator CreateForFunctionBlock(SyncComponentNameContext context) => Create(context);

    /// <summary>
    /// Copies the rename's fields into a SyncComponentNameContext, so one saga type serves both
    /// commands.
    /// </summary>
    private ComponentCommandSaga Create(RenameComponentContext context)
        => new RenameComponentOrchestrator(repository, Documents(), errorHandler, logAgent,
            new(context.ComponentUId, context.NewName, context.ReturnChannel, context.Header));

    private ComponentCommandSaga Create(SyncComponentNameContext context)
        => new RenameComponentOrchestrator(repository, Documents(), errorHandler, logAgent, context);

    /// <summary>
    /// Each saga gets a new ComponentDocuments built from the factory's agents.
    /// </summary>
    private ComponentDocuments Documents() => new(presenterManager, languageServer, parseSourceCodeService);
}

/// <summary>Rename and sync name do the same work; a rename's context is carried as a SyncComponentNameContext.</summary>
public sealed class RenameComponentOrchestrator : ComponentCommandSaga
{
    private readonly ComponentRepository _repository;
    private readonly ComponentDocuments _documents;
    private readonly SyncComponentNameContext _context;
    private Component? _component;

    internal RenameComponentOrchestrator(ComponentRepository repository, ComponentDocuments documents,
                                         IAgent<Exception> errorHandler, IAgent<LogMessage> logAgent,
                                         SyncComponentNameContext context)
        : base(errorHandler, logAgent, context.ReturnChannel, context.Header)
    {
        _repository = repository;
        _documents = documents;
        _context = context;
        // Update's return value is kept for InformTab, which needs the component's FilePath.
        AddStep("Rename", () => Task.FromResult(_component = _repository.Update(_context.ComponentUId,
            c => c with { Name = _context.NewName })));
        AddStep("InformTab", InformTab);
    }

    private async Task InformTab()
    {
        // With no open tab, nothing more is done, and the saga still answers success.
        if (await _documents.TabOf(_context.ComponentUId) is not { } tab)
        {
            return;
        }

        await tab.Send(new UpdateName(_context.NewName, _component!.FilePath));
        // The old and new paths are the same: the document is closed and opened again so the
        // server holds the tab's source with its renamed header.
        await _documents.Reopen(_component.FilePath, _component.FilePath, await tab.Ask<string>(new GetSourceCode()));
    }
}
