// Application layer of the ST editor plug-in: a declared variable as the
// variable table shows it (scope and property as their ST keywords, e.g. VAR_INPUT, RETAIN).
namespace StEditor.Application.BoundaryObjects;

public sealed record VariableData(
    Guid UniqueId,
    int OrdinalNumber,
    string Name,
    string TypeName,
    string Scope,
    string Property,
    string? DefaultValue,
    string Comment);
