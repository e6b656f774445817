/*
 * Builds VariableViewModel instances either from an add-variable command or from a stored variable
 * snapshot, so both paths fill the same fields.
 */
using StEditor.Application.Domain.ProgramCode;
using StEditor.Application.Messages;
using StEditor.Infrastructure.Adapters.ViewModels;
using VariableEditorPresenter = StEditor.Application.Messages.VariableEditorPresenter;

namespace StEditor.Infrastructure.Adapters;

/// <summary>
/// Converts the domain in variables to its view models.
/// </summary>
internal static class VariableViewModelConverter
{
    /// <summary>
    /// A null default value becomes an empty string; scope and property are copied as given.
    /// </summary>
    internal static VariableViewModel From(VariableEditorPresenter.AddNewVariable command)
        => new()
        {
            VariableUId = command.UniqueId,
            VariableName = command.Name,
            VariableTypeName = command.TypeName,
            VariableScope = command.Scope,
            VariableProperty = command.Property,
            DefaultValue = command.DefaultValue ?? string.Empty,
            Comment = command.Comment
        };

    /// <summary>
    /// Scope and property go through GetInputValue, and a non-null default value is turned into
    /// text with ToString; a missing one becomes an empty string.
    /// </summary>
    internal static VariableViewModel From(VariableSnapshot snapshot)
        => new()
        {
            VariableUId = snapshot.UniqueId,
            VariableName = snapshot.Name,
            VariableScope = snapshot.Scope.GetInputValue(),
            VariableTypeName = snapshot.TypeName,
            VariableProperty = snapshot.Property.GetInputValue(),
            DefaultValue = snapshot.DefaultValue?.ToString() ?? string.Empty,
            Comment = snapshot.Comment
        };
}
