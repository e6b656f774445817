// Application layer of the ST editor plug-in: requests of the variable table
// to the variable services (each carries the table's agent to answer to) and the answers it gets.
using AgentModel.Contract;
using StEditor.Application.BoundaryObjects;

namespace StEditor.Application.Messages.VariableEditorPresenter;

public sealed record AddNewVariableByComponentUId(Guid ComponentUId, IAgent ReplyTo);

public sealed record RemoveVariableByUId(Guid VariableUId, Guid ComponentUId, IAgent ReplyTo);

/// <summary>A changed table row; ErroneousVariableUIds are the rows that showed errors when it was sent.</summary>
public sealed record ChangeVariableByUId(
    Guid VariableUId,
    Guid ComponentUId,
    int OrdinalNumber,
    string Name,
    string Scope,
    string TypeName,
    string DefaultValue,
    string Property,
    string? Comment,
    IEnumerable<Guid> ErroneousVariableUIds,
    IAgent ReplyTo);

public sealed record AddNewVariable(
    Guid UniqueId,
    string Name,
    string TypeName,
    string Scope,
    string Property,
    string? DefaultValue,
    string Comment);

public sealed record UpdateErrors(IReadOnlyCollection<VariableError> Errors);

public sealed record RemoveVariable(Guid VariableUId, IReadOnlyCollection<VariableError> VariableErrors);
