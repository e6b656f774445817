// Application layer of the ST editor plug-in: a validation error of a
// variable declaration. PropertyNames names the table cells it marks (VariableName, VariableScope,
// VariableTypeName, VariableProperty, DefaultValue); the Option fields select the rows it applies to
// (None matches every row).
using FunctionalProgramming;

namespace StEditor.Application.BoundaryObjects;

public sealed record VariableError(
    IReadOnlyCollection<string> PropertyNames,
    string Message,
    Option<string> VariableName,
    Option<string> VariableTypeName,
    Option<string> VariableScope,
    Option<string> VariableProperty);
