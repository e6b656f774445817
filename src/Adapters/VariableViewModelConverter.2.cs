/*
 * Builds a fresh VariableViewModel either from an AddNewVariable command or from a stored
 * VariableSnapshot. Both overloads fill the same fields and turn a missing default value into an
 * empty string, so the view model never holds null there.
 */
namespace StEditor.Infrastructure.Adapters;

using Application.Domain.ProgramCode;
using Application.Messages;
using ViewModels;

internal static class VariableViewModelConverter
{
    internal static VariableViewModel From(AddNewVariable command)
    {
        var viewModel = new VariableViewModel
        {
            VariableUId = command.UniqueId,
            VariableName = command.Name,
            VariableTypeName = command.TypeName,
            VariableScope = command.Scope,
            VariableProperty = command.Property,
            DefaultValue = command.DefaultValue ?? string.Empty,
            Comment = command.Comment
        };

        return viewModel;
    }


    /// <summary>
    /// The snapshot's default value can be any object and is shown through its ToString text. Scope
    /// and property are converted with GetInputValue before being stored.
    /// </summary>
    internal static VariableViewModel From(VariableSnapshot snapshot)
    {
        var viewModel = new VariableViewModel
        {
            VariableUId = snapshot.UniqueId,
            VariableName = snapshot.Name,
            VariableScope = snapshot.Scope.GetInputValue(),
            VariableTypeName = snapshot.TypeName,
            VariableProperty = snapshot.Property.GetInputValue(),
            DefaultValue = snapshot.DefaultValue?.ToString() ?? string.Empty,
            Comment = snapshot.Comment
        };

        return viewModel;
    }
}
