// Application layer of the ST editor plug-in: opens a component as an editor tab by
// asking the presenter manager for a new presenter with the component's text, variables, type names and errors.
using System.Collections.Immutable;
using AgentModel.Contract;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.BoundaryObjects.Exceptions;
using StEditor.Application.Domain;
using StEditor.Application.Messages;
using StEditor.Application.Messages.PresenterManager;

namespace StEditor.Application.ApplicationLayer;

public sealed class OpenComponentInEditorService(
    ComponentRepository repository,
    IAgent presenterManager,
    IParseSourceCodeService parseSourceCodeService) : IOpenComponentInEditorService
{
    public OpenDocumentResult ShowProgramBy(Guid componentUId)
        => new(Open(componentUId, Component.Program, (c, typeNames, onAdded) => new AddNewProgramPresenter(c.UId,
            c.FilePath, new ComponentContent(c.Body, c.Type), c.Name, NameConflict(c), c.Variables, typeNames,
            VariableRules.Validate(c, typeNames), c.Name, onAdded)));

    public OpenDocumentResult ShowFunctionBy(Guid componentUId)
        => new(Open(componentUId, Component.Function, (c, typeNames, onAdded) => new AddNewFunctionPresenter(c.UId,
            c.FilePath, new FunctionContent(c.Body, c.Type, c.ReturnType ?? ""), c.Name, NameConflict(c), c.Variables,
            typeNames, VariableRules.Validate(c, typeNames), c.Name, onAdded)));

    public OpenDocumentResult ShowFunctionBlockBy(Guid componentUId)
        => new(Open(componentUId, Component.FunctionBlock, (c, typeNames, onAdded) =>
            new AddNewFunctionBlockPresenter(c.UId, c.FilePath, new ComponentContent(c.Body, c.Type), c.Name,
                NameConflict(c), c.Variables, typeNames, VariableRules.Validate(c, typeNames), c.Name, onAdded)));

    /// <summary>The tab opens with the errors the component already has, as Verify and the variable table
    /// (VariableRules.Validate, against the same type names the table gets) would report them.</summary>
    private Error? NameConflict(Component component) => VerifyComponentOrchestrator.NameConflict(repository, component);

    /// <summary>Ends when the presenter manager reports the new presenter; a component that is missing or of
    /// another type fails with ComponentNotFoundException.</summary>
    private async Task<OpenedDocumentData> Open(Guid componentUId, string type,
        Func<Component, IImmutableList<string>, Func<PresenterAdded, Task>, object> addPresenter)
    {
        var component = repository.Get(componentUId);
        if (component.Type != type)
        {
            throw new ComponentNotFoundException(componentUId);
        }

        var added = new TaskCompletionSource<PresenterAdded>(TaskCreationOptions.RunContinuationsAsynchronously);
        await presenterManager.Send(addPresenter(component, repository.TypeNames(), presenter =>
        {
            added.SetResult(presenter);
            return Task.CompletedTask;
        }));
        var presenterAdded = await added.Task;
        return new OpenedDocumentData(parseSourceCodeService.Format(type, component.Name, component.Body, null),
            component.FilePath, presenterAdded.Presenter);
    }
}
