// Application layer of the ST editor plug-in: the services behind the host's direct
// component commands (create, save, build, remove, reset, change file name); each answers the command's return channel.
using AgentModel.Contract;
using EditorModule.Messages;
using EditorModule.Messages.CommandResults;
using EditorModule.MessageSystem;
using LanguageServerProxy.Messages;
using StEditor.Application.Domain;
using StEditor.Application.Messages;
using StEditor.Application.Messages.PresenterManager;
using StEditor.Application.Messages.StEditorPresenter;
using static FunctionalProgramming.Prelude;

namespace StEditor.Application.ApplicationLayer;

/// <summary>A new empty component with the command's UId and name, its file <path>/<name>.st written.</summary>
public sealed class AddNewComponentService(ComponentRepository repository) : IAddNewComponentService
{
    /// <summary>
    /// The three Create methods differ only in the Component kind constant they pass; name, UId,
    /// path and header go to Create unchanged.
    /// </summary>
    public Task CreateNewProgram(string componentName, Guid componentUId, string path, CommandHeader header)
        => Create(Component.Program, componentName, componentUId, path, header);

    public Task CreateNewFunction(string componentName, Guid componentUId, string path, CommandHeader header)
        => Create(Component.Function, componentName, componentUId, path, header);

    public Task CreateNewFunctionBlock(string componentName, Guid componentUId, string path, CommandHeader header)
        => Create(Component.FunctionBlock, componentName, componentUId, path, header);

    /// <summary>
    /// Sends the answer only after repository.Add returns; if Add throws, the exception leaves the
    /// returned task and nothing is sent on the header's return channel.
    /// </summary>
    private async Task Create(string type, string name, Guid componentUId, string path, CommandHeader header)
    {
        repository.Add(componentUId, type, name, path);
        await header.ReturnChannel.Send(SuccessfulResult.Instance);
    }
}

/// <summary>Writes the component's file: the open tab's text (its '*' then goes), else the component as held.</summary>
public sealed class SaveComponentService(ComponentRepository repository, IReplyAgent presenterManager) : ISaveComponentService
{
    /// <summary>
    /// The Save methods all route to the same Save. The kind is never checked, so the UId alone
    /// picks the component.
    /// </summary>
    public Task SaveProgramBy(Guid componentUId, CommandHeader header) => Save(componentUId, header);

    public Task SaveFunctionBy(Guid componentUId, CommandHeader header) => Save(componentUId, header);

    public Task SaveFunctionBlockBy(Guid componentUId, CommandHeader header) => Save(componentUId, header);

    /// <summary>The tab's source is the header line and the body; the variables are the repository's.</summary>
    private async Task Save(Guid componentUId, CommandHeader header)
    {
        // A null reply means no tab shows the component, so the body already held in the
        // repository is what gets written.
        var tab = await presenterManager.Ask<IReplyAgent?>(new GetPresenterByComponentUId(componentUId));
        if (tab is not null)
        {
            var source = await tab.Ask<string>(new GetSourceCode());
            // Drops everything up to and including the first newline, which is the header line.
            // Example: "PROGRAM Main\nx := 1;" has its newline at index 12, so the body becomes "x
            // := 1;". With no newline, IndexOf gives -1, the slice starts at 0 and the whole
            // source is kept.
            repository.Update(componentUId, c => c with { Body = source[(source.IndexOf('\n') + 1)..] });
        }

        // Get runs after Update, so the component written carries the tab's text.
        repository.Write(repository.Get(componentUId));
        // MarkAsSaved is sent only once Write has returned; if Write throws, the tab keeps its
        // unsaved mark and no answer is sent.
        if (tab is not null)
        {
            await tab.Send(new MarkAsSaved());
        }

        await header.ReturnChannel.Send(SuccessfulResult.Instance);
    }
}

/// <summary>Compiles the component's current source through the language server: success without error
/// diagnostics, else a FailedResult listing them.</summary>
public sealed class BuildComponentService(
    ComponentRepository repository,
    IReplyAgent presenterManager,
    IAgent<ILanguageServerMessage> languageServer,
    IParseSourceCodeService parseSourceCodeService) : IBuildComponentService
{
    /// <summary>
    /// The primary-constructor agents are captured once here, and every Build call reuses this
    /// instance.
    /// </summary>
    private readonly ComponentDocuments _documents = new(presenterManager, languageServer, parseSourceCodeService);

    public Task BuildProgramBy(Guid componentUId, ReturnChannel returnChannel) => Build(componentUId, returnChannel);

    public Task BuildFunctionBy(Guid componentUId, ReturnChannel returnChannel) => Build(componentUId, returnChannel);

    public Task BuildFunctionBlockBy(Guid componentUId, ReturnChannel returnChannel) => Build(componentUId, returnChannel);

    private async Task Build(Guid componentUId, ReturnChannel returnChannel)
    {
        var component = repository.Get(componentUId);
        // Only Error severity counts, so warnings alone still give SuccessfulResult. If Diagnose
        // throws (the server gave no diagnostics), no answer is sent.
        var errors = ComponentDocuments.Errors(await _documents.Diagnose(component));
        // Example: "Main" with two errors answers "Main has 2 error(s):", followed by the two
        // "Line n: message" entries, each on its own line.
        await returnChannel.Send(errors.Count == 0
            ? SuccessfulResult.Instance
            : new FailedResult($"{component.Name} has {errors.Count} error(s):{Environment.NewLine}"
                               + string.Join(Environment.NewLine, errors)));
    }
}

/// <summary>Deletes the component's file and drops the component; the host closes its tab.</summary>
public sealed class RemoveComponentService(ComponentRepository repository) : IRemoveComponentService
{
    public Task RemoveProgramBy(Guid componentUId, ReturnChannel returnChannel) => Remove(componentUId, returnChannel);

    public Task RemoveFunctionBy(Guid componentUId, ReturnChannel returnChannel) => Remove(componentUId, returnChannel);

    public Task RemoveFunctionBlockBy(Guid componentUId, ReturnChannel returnChannel) => Remove(componentUId, returnChannel);

    private async Task Remove(Guid componentUId, ReturnChannel returnChannel)
    {
        // The path must be read before RemoveAll drops the entry. If Delete throws, the component
        // stays in the repository and no answer is sent.
        File.Delete(repository.Get(componentUId).FilePath);
        // Removes every entry with this UId, not just the first one.
        repository.RemoveAll(c => c.UId == componentUId);
        await returnChannel.Send(SuccessfulResult.Instance);
    }
}

/// <summary>Drops the components of a kind (ResetAll: every one) from memory and resets the validation throttle.</summary>
public sealed class ResetAllService(ComponentRepository repository, IAgent componentValidationThrottle) : IResetAllService
{
    /// <summary>
    /// Matches every kind, programs included; only functions and function blocks have their own
    /// reset.
    /// </summary>
    public Task ResetAll(ReturnChannel returnChannel) => Reset(_ => true, returnChannel);

    public Task ResetFunctionRepository(ReturnChannel returnChannel)
        => Reset(c => c.Type == Component.Function, returnChannel);

    public Task ResetFunctionBlockRepository(ReturnChannel returnChannel)
        => Reset(c => c.Type == Component.FunctionBlock, returnChannel);

    /// <summary>Answers once the throttle has reset.</summary>
    private async Task Reset(Predicate<Component> match, ReturnChannel returnChannel)
    {
        // Components leave the repository before the throttle is asked to reset, so the answer
        // follows both.
        repository.RemoveAll(match);
        // RunContinuationsAsynchronously keeps the rest of Reset from running inline on the thread
        // where the throttle calls the callback.
        var reset = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult lets the callback run more than once without throwing; only the first call
        // completes the task.
        await componentValidationThrottle.Send(new ResetComponentValidationThrottle(Some<Action>(() => reset.TrySetResult())));
        // Waits for the throttle to call the callback; until it does, no answer is sent.
        await reset.Task;
        await returnChannel.Send(SuccessfulResult.Instance);
    }
}

/// <summary>Renames the file after the component's name (<name>.st in the same folder); an open tab and the
/// language server's document follow.</summary>
public sealed class ChangeFileNameService(
    ComponentRepository repository,
    IReplyAgent presenterManager,
    IAgent<ILanguageServerMessage> languageServer,
    IParseSourceCodeService parseSourceCodeService) : IChangeFileNameService
{
    private readonly ComponentDocuments _documents = new(presenterManager, languageServer, parseSourceCodeService);

    public Task ChangeProgramFileNameByName(Guid componentUId, ReturnChannel returnChannel)
        => Change(componentUId, returnChannel);

    public Task ChangeFunctionFileNameByName(Guid componentUId, ReturnChannel returnChannel)
        => Change(componentUId, returnChannel);

    public Task ChangeFunctionBlockFileNameByName(Guid componentUId, ReturnChannel returnChannel)
        => Change(componentUId, returnChannel);

    private async Task Change(Guid componentUId, ReturnChannel returnChannel)
    {
        var component = repository.Get(componentUId);
        // Example: FilePath "/proj/Old.st" with name "Main" gives "/proj/Main.st"; only the file
        // name changes, never the folder.
        var fileName = Path.Combine(Path.GetDirectoryName(component.FilePath)!, component.Name + ".st");
        // An ordinal, case-sensitive comparison, so "main.st" to "Main.st" counts as a change and
        // moves the file.
        if (fileName != component.FilePath)
        {
            // File.Move throws when the target already exists. The repository then keeps the old
            // path and no answer is sent.
            File.Move(component.FilePath, fileName);
            repository.Update(componentUId, c => c with { FilePath = fileName });
        }

        var tab = await _documents.TabOf(componentUId);
        if (tab is not null)
        {
            // `component` is the record read before Update, so its FilePath is still the old path
            // here and in the Reopen call below.
            await tab.Send(new UpdateName(component.Name, fileName));
            if (fileName != component.FilePath)
            {
                // The source comes from the tab, so unsaved edits reach the server's document
                // under the new name.
                await _documents.Reopen(component.FilePath, fileName, await tab.Ask<string>(new GetSourceCode()));
            }
        }

        await returnChannel.Send(SuccessfulResult.Instance);
    }
}
