// Application layer of the ST editor plug-in: what the component command services share:
// a component's open tab and source, its document in the language server, and the base of the command sagas.
using AgentModel.Contract;
using AgentModel.Implementations.Saga;
using EditorModule.Messages;
using EditorModule.Messages.CommandResults;
using EditorModule.MessageSystem;
using LanguageServerProxy.Messages;
using LanguageServerProxy.Messages.Commands;
using LanguageServerProxy.Messages.Requests;
using LanguageServerProxy.Messages.Responses.Diagnostics;
using StEditor.Application.Domain;
using StEditor.Application.Messages.PresenterManager;
using StEditor.Application.Messages.StEditorPresenter;
using UniformResourceName;

namespace StEditor.Application.ApplicationLayer;

/// <summary>A component's open tab, and its document in the language server (named by the component's file path,
/// as the tab names it; lines count from the header line, so server line n is editor line n).</summary>
internal sealed class ComponentDocuments(
    IReplyAgent presenterManager,
    IAgent<ILanguageServerMessage> languageServer,
    IParseSourceCodeService parseSourceCodeService)
{
    /// <summary>The tab showing the component, or null when none is open.</summary>
    public Task<IReplyAgent?> TabOf(Guid componentUId)
        => presenterManager.Ask<IReplyAgent?>(new GetPresenterByComponentUId(componentUId));

    /// <summary>The open tab's formatted source (header line and editor text), else the component's.</summary>
    public Task<string> SourceOf(Component component, IReplyAgent? tab)
        => tab?.Ask<string>(new GetSourceCode())
           ?? Task.FromResult(parseSourceCodeService.Format(component.Type, component.Name, component.Body, null));

    /// <summary>The diagnostics of the component's current source. The server's document gets that source (the tab
    /// gets the new highlights); a document the server did not hold is opened, and closed again when no tab shows it.</summary>
    public async Task<IReadOnlyList<DiagnosticMessage>> Diagnose(Component component)
    {
        var tab = await TabOf(component.UId);
        var file = new FileIdentifier(component.FilePath);
        var source = await SourceOf(component, tab);
        var wasOpen = await Call<bool>((done, _) => new ChangeDocumentCommand
        {
            Identifier = file,
            Content = source,
            OnSuccess = async response =>
            {
                if (tab is not null)
                {
                    await tab.Send(response.Highlights);
                }

                done(true);
            },
            OnFailure = () => Run(() => done(false))
        });
        if (!wasOpen)
        {
            await Open(file, source);
        }

        var diagnostics = await Call<IReadOnlyList<DiagnosticMessage>>((done, fail) => new DiagnosticsRequest
        {
            Identifier = file,
            OnSuccess = response => Run(() => done([.. response.DiagnosticMessages])),
            OnFailureV2 = () => Run(() => fail($"The language server gave no diagnostics for {file.FileName}."))
        });
        if (!wasOpen && tab is null)
        {
            await Close(file);
        }

        return diagnostics;
    }

    /// <summary>Moves an open tab's document in the server: the old one closed, the new one opened with the source.</summary>
    public async Task Reopen(string oldFileName, string newFileName, string source)
    {
        await Close(new FileIdentifier(oldFileName));
        await Open(new FileIdentifier(newFileName), source);
    }

    /// <summary>The error diagnostics as `Line n: message`, one per entry (n counts from 1, as the editor's margin does).</summary>
    public static IReadOnlyList<string> Errors(IEnumerable<DiagnosticMessage> diagnostics)
        => [.. diagnostics.Where(d => d.Severity == DiagnosticMessageSeverity.Error)
                          .Select(d => $"Line {d.Range.Start.Line + 1}: {d.Message}")];

    public static Urn PluginUrnOf(string componentType) => Urn.FromNss(componentType switch
    {
        Component.Function => Constants.FunctionPluginName,
        Component.FunctionBlock => Constants.FunctionBlockPluginName,
        _ => Constants.ProgramPluginName
    });

    private Task Open(FileIdentifier file, string source)
        => Call<bool>((done, fail) => new OpenDocumentCommand
        {
            Identifier = file,
            LanguageId = "st",
            Content = source,
            OnSuccess = () => Run(() => done(true)),
            OnFailure = () => Run(() => fail($"The language server could not open {file.FileName}."))
        });

    /// <summary>A document the server does not hold counts as closed.</summary>
    private Task Close(FileIdentifier file)
        => Call<bool>((done, _) => new CloseDocumentCommand
        {
            Identifier = file,
            OnSuccess = () => Run(() => done(true)),
            OnFailure = () => Run(() => done(false))
        });

    /// <summary>Sends the request and completes with what its callbacks report (done: a value, fail: a reason).</summary>
    private async Task<T> Call<T>(Func<Action<T>, Action<string>, ILanguageServerMessage> request)
    {
        var answer = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        await languageServer.Send(request(value => answer.TrySetResult(value),
                                          reason => answer.TrySetException(new InvalidOperationException(reason))));
        return await answer.Task;
    }

    private static Task Run(Action action)
    {
        action();
        return Task.CompletedTask;
    }
}

/// <summary>
/// A component command's saga: steps run in order, each going on to the next when it ends. At the end the command's
/// return channel gets Result (success unless a step set another), or a FailedResult with the reason when a step
/// threw; either way the dispatcher's header is confirmed.
/// </summary>
public abstract class ComponentCommandSaga(
    IAgent<Exception> errorHandler,
    IAgent<LogMessage> logAgent,
    ReturnChannel returnChannel,
    CompletionHeader header) : Orchestrator(errorHandler, logAgent)
{
    private string _failure = "";

    protected object Result { get; set; } = SuccessfulResult.Instance;

    protected void AddStep(string name, Func<Task> step)
        => AddPivotingStep(name, async () =>
        {
            try
            {
                await step();
            }
            catch (Exception ex)
            {
                _failure = ex.Message;
                throw;
            }

            await ContinueSaga();
        });

    protected override Task OnSagaCompleted() => Answer(Result);

    protected override Task OnSagaFailed() => Answer(new FailedResult(_failure));

    private async Task Answer(object result)
    {
        try
        {
            await returnChannel.Send(result);
        }
        finally
        {
            header.Confirm();
        }
    }
}
