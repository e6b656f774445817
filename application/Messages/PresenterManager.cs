// Application layer of the ST editor plug-in: messages the presenter
// manager handles (open, look up and remove tabs; online mode for all tabs).
using System.Collections.Immutable;
using AgentModel.Contract;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Messages;

namespace StEditor.Application.Messages.PresenterManager;

/// <summary>The text of a component and its kind keyword (e.g. PROGRAM).</summary>
public sealed record ComponentContent(string Content, string ComponentType);

/// <summary>The text of a function, its kind keyword and its return type.</summary>
public sealed record FunctionContent(string Content, string ComponentType, string ReturnType);

public sealed record AddNewProgramPresenter(
    Guid ComponentUId,
    string FileName,
    ComponentContent Content,
    string ProgramName,
    Error? ProgramError,
    IImmutableList<VariableData> Variables,
    IImmutableList<string> TypeNames,
    IReadOnlyCollection<VariableError> Errors,
    string Title,
    Func<PresenterAdded, Task> OnPresenterAdded);

public sealed record AddNewFunctionPresenter(
    Guid ComponentUId,
    string FileName,
    FunctionContent Content,
    string FunctionName,
    Error? FunctionError,
    IImmutableList<VariableData> Variables,
    IImmutableList<string> TypeNames,
    IReadOnlyCollection<VariableError> Errors,
    string Title,
    Func<PresenterAdded, Task> OnPresenterAdded);

public sealed record AddNewFunctionBlockPresenter(
    Guid ComponentUId,
    string FileName,
    ComponentContent Content,
    string FunctionBlockName,
    Error? FunctionBlockError,
    IImmutableList<VariableData> Variables,
    IImmutableList<string> TypeNames,
    IReadOnlyCollection<VariableError> Errors,
    string Title,
    Func<PresenterAdded, Task> OnPresenterAdded);

/// <summary>The answer to an AddNew*Presenter: the new tab and whether it opened in online mode.</summary>
public sealed record PresenterAdded(Guid UniqueId, bool IsOnlineModeEnabled, IReplyAgent Presenter);

/// <summary>Ask message; the answer is the tab's presenter, or null when none is open.</summary>
public sealed record GetPresenterByComponentUId(Guid ComponentUId);

public sealed record RemovePresenterByComponentUId(Guid ComponentUId);

/// <summary>Switches every tab to online mode; OnEnabled gets the ids of the open program tabs.</summary>
public sealed record EnableOnlineMode(int OnlineSessionId, Func<ImmutableArray<Guid>, Task> OnEnabled);

public sealed record DisableOnlineMode;
