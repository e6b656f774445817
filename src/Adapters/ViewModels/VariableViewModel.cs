/*
 * One declared variable in the variable table. The string indexer gives the validation error of a
 * cell by property name (null when the cell is valid), which the view shows as a red border and
 * tooltip.
 */
using StEditor.Application.BoundaryObjects;

namespace StEditor.Infrastructure.Adapters.ViewModels;

/// <summary>
/// Each of the six editable text properties stores its value through SetProperty, while VariableUId
/// and OrdinalNumber are init-only and stay fixed once the row is built.
/// </summary>
public sealed class VariableViewModel : BaseVariableViewModel
{
    /// <summary>
    /// Error messages keyed by property name; SetError may store one message under several names,
    /// and only ClearErrors removes entries.
    /// </summary>
    private readonly Dictionary<string, string> _errors = [];
    private string _variableName = string.Empty;
    private string _variableTypeName = string.Empty;
    private string _variableScope = string.Empty;
    private string _variableProperty = string.Empty;
    private string _defaultValue = string.Empty;
    private string? _comment;

    public Guid VariableUId { get; init; }

    public int OrdinalNumber { get; init; }

    public string VariableName { get => _variableName; set => SetProperty(ref _variableName, value); }

    public string VariableTypeName { get => _variableTypeName; set => SetProperty(ref _variableTypeName, value); }

    public string VariableScope { get => _variableScope; set => SetProperty(ref _variableScope, value); }

    public string VariableProperty { get => _variableProperty; set => SetProperty(ref _variableProperty, value); }

    public string DefaultValue { get => _defaultValue; set => SetProperty(ref _defaultValue, value); }

    public string? Comment { get => _comment; set => SetProperty(ref _comment, value); }

    public string? this[string propertyName] => _errors.GetValueOrDefault(propertyName);

    /// <summary>
    /// Copies a VariableData into a new row; a null DefaultValue becomes an empty string, while a
    /// null Comment stays null.
    /// </summary>
    public static VariableViewModel From(VariableData data)
        => new()
        {
            VariableUId = data.UniqueId,
            OrdinalNumber = data.OrdinalNumber,
            VariableName = data.Name,
            VariableTypeName = data.TypeName,
            VariableScope = data.Scope,
            VariableProperty = data.Property,
            DefaultValue = data.DefaultValue ?? string.Empty,
            Comment = data.Comment
        };

    public bool HasErrors() => _errors.Count > 0;

    public void ClearErrors()
    {
        _errors.Clear();
        // "Item" is the default name of a C# indexer, so this notification makes bindings to
        // this[...] read again; without it the red borders would outlive the cleared errors.
        OnPropertyChanged("Item");
    }

    /// <summary>
    /// Adds to the existing errors instead of replacing them: a name already present gets the new
    /// message, and other names keep theirs.
    /// </summary>
    public void SetError(IReadOnlyCollection<string> propertyNames, string message)
    {
        foreach (var propertyName in propertyNames)
        {
            _errors[propertyName] = message;
        }

        OnPropertyChanged("Item");
    }

    /// <summary>
    /// VariableUId and OrdinalNumber are left out, and a null Comment gives the same empty string
    /// as an empty one, so rows that differ only there yield equal attributes.
    /// </summary>
    public override IEnumerable<object> GetEqualityAttributes()
    {
        yield return VariableName;
        yield return VariableTypeName;
        yield return VariableScope;
        yield return VariableProperty;
        yield return DefaultValue;
        yield return Comment ?? string.Empty;
    }
}
