// Application layer of the ST editor plug-in: the variable table's services. They
// change the component's variables in the repository (the file is written on save) and answer the table.
using System.Text.RegularExpressions;
using FunctionalProgramming;
using StEditor.Application.BoundaryObjects;
using StEditor.Application.Domain;
using StEditor.Application.Messages.VariableEditorPresenter;
using static FunctionalProgramming.Prelude;

namespace StEditor.Application.ApplicationLayer;

/// <summary>Adds `VarN` (the first N whose name is free) as VAR of type INT.</summary>
public sealed class AddNewVariableService(ComponentRepository repository) : IAddNewVariableService
{
    /// <summary>
    /// The new row's ordinal number is one above the highest existing one, so ordinals 1 and 3 give
    /// 4 and an empty table gives 0 + 1 = 1 (DefaultIfEmpty supplies the 0). The row is then read
    /// back as the last item of the updated component's list, where Add appended it.
    /// </summary>
    public Task Handle(AddNewVariableByComponentUId message)
    {
        var variable = repository.Update(message.ComponentUId, c => c with
        {
            Variables = c.Variables.Add(new VariableData(Guid.NewGuid(),
                c.Variables.Select(v => v.OrdinalNumber).DefaultIfEmpty().Max() + 1,
                FreeName(c), "INT", "VAR", "NONE", null, ""))
        }).Variables[^1];
        // The reply carries the stored values, so the table's new row matches what the repository
        // holds.
        return message.ReplyTo.Send(new AddNewVariable(variable.UniqueId, variable.Name, variable.TypeName,
            variable.Scope, variable.Property, variable.DefaultValue, variable.Comment));
    }

    /// <summary>
    /// Names compare ignoring case: with "VAR1" and "Var3" present, Var1 is taken and Var2 is
    /// returned.
    /// </summary>
    private static string FreeName(Component component)
        => Enumerable.Range(1, int.MaxValue)
            .Select(n => "Var" + n)
            .First(name => !component.Variables.Any(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)));
}

/// <summary>Stores the changed row and answers with the errors of all rows.</summary>
public sealed class ChangeVariableService(ComponentRepository repository) : IChangeVariableService
{
    public Task Handle(ChangeVariableByUId message)
    {
        var changed = repository.Update(message.ComponentUId, c =>
        {
            var index = c.Variables.FindIndex(v => v.UniqueId == message.VariableUId);
            // A variable UId that is not in the component throws InvalidOperationException instead
            // of adding a row. An empty default value is stored as null and a null comment as "".
            return index < 0
                ? throw new InvalidOperationException($"Variable {message.VariableUId} is not in component {c.Name}.")
                : c with
                {
                    Variables = c.Variables.SetItem(index, new VariableData(message.VariableUId, message.OrdinalNumber,
                        message.Name, message.TypeName, message.Scope, message.Property,
                        message.DefaultValue.Length == 0 ? null : message.DefaultValue, message.Comment ?? ""))
                };
        });
        // The answer lists the errors of every row, checked against the repository's current type
        // names, not only those of the changed row.
        return message.ReplyTo.Send(new UpdateErrors(VariableRules.Validate(changed, repository.TypeNames())));
    }
}

/// <summary>Removes the row and answers with the errors of the remaining rows.</summary>
public sealed class RemoveVariableService(ComponentRepository repository) : IRemoveVariableService
{
    public Task Handle(RemoveVariableByUId message)
    {
        // An unknown variable UId removes nothing, and the table is still answered.
        var changed = repository.Update(message.ComponentUId,
            c => c with { Variables = c.Variables.RemoveAll(v => v.UniqueId == message.VariableUId) });
        return message.ReplyTo.Send(new RemoveVariable(message.VariableUId,
            VariableRules.Validate(changed, repository.TypeNames())));
    }
}

/// <summary>The checks of a component's declarations; names, types and keywords compare ignoring case.</summary>
internal static partial class VariableRules
{
    /// <summary>
    /// Validate looks these tables up by component.Type, so it handles only these three types; any
    /// other type throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, string[]> AllowedScopes = new()
    {
        [Component.Program] = ["VAR", "VAR_TEMP", "VAR_STAT"],
        [Component.Function] = ["VAR", "VAR_INPUT", "VAR_OUTPUT", "VAR_IN_OUT", "VAR_TEMP"],
        [Component.FunctionBlock] = ["VAR", "VAR_INPUT", "VAR_OUTPUT", "VAR_IN_OUT", "VAR_TEMP", "VAR_STAT"]
    };

    private static readonly Dictionary<string, string[]> AllowedProperties = new()
    {
        [Component.Program] = ["NONE", "CONSTANT", "RETAIN", "PERSISTANT"],
        [Component.Function] = ["NONE", "CONSTANT"],
        [Component.FunctionBlock] = ["NONE", "CONSTANT", "RETAIN", "PERSISTANT"]
    };

    /// <summary>
    /// A letter or underscore, then letters, digits or underscores (ASCII only); the empty string
    /// does not match.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex Identifier();

    /// <summary>
    /// Each row is checked on its own for name, type, scope and property, so one row can give up to
    /// four errors. Each error carries the offending value in its own slot and None in the others.
    /// Duplicate names are checked afterwards.
    /// </summary>
    public static IReadOnlyCollection<VariableError> Validate(Component component, IReadOnlyCollection<string> typeNames)
    {
        var ignoreCase = StringComparer.OrdinalIgnoreCase;
        var errors = new List<VariableError>();
        foreach (var v in component.Variables)
        {
            if (!Identifier().IsMatch(v.Name))
            {
                // An empty name gets its own message instead of the invalid-identifier one.
                errors.Add(new(["VariableName"], v.Name.Length == 0 ? "The name is empty." : $"'{v.Name}' is not a valid identifier.",
                    v.Name, None, None, None));
            }

            if (!typeNames.Contains(v.TypeName, ignoreCase))
            {
                errors.Add(new(["VariableTypeName"], $"Unknown type '{v.TypeName}'.", v.Name, v.TypeName, None, None));
            }

            if (!AllowedScopes[component.Type].Contains(v.Scope, ignoreCase))
            {
                errors.Add(new(["VariableScope"], $"{v.Scope} is not allowed in a {component.Type}.", v.Name, None, v.Scope, None));
            }

            if (!AllowedProperties[component.Type].Contains(v.Property, ignoreCase))
            {
                errors.Add(new(["VariableProperty"], $"{v.Property} is not allowed in a {component.Type}.", v.Name, None, None,
                    v.Property));
            }
        }

        // Grouping ignores case, so "Speed" and "SPEED" give a single error naming the first
        // spelling seen. Empty names are left out because the row check has already reported them.
        errors.AddRange(component.Variables
            .GroupBy(v => v.Name, ignoreCase)
            .Where(names => names.Key.Length > 0 && names.Count() > 1)
            .Select(names => new VariableError(["VariableName"], $"'{names.Key}' is declared more than once.",
                names.Key, None, None, None)));
        return errors;
    }
}
