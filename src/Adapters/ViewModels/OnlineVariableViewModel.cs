/*
 * Represents one variable row: fixed identity, name and type, plus replaceable current and
 * prepared value objects, a write flag and child rows for nested variables. Swapping a value
 * object raises a change notice for that property, while edits inside a value object raise them on
 * that object instead.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.ObjectModel;
using System.Reflection.Metadata;

namespace StEditor.Infrastructure.Adapters.ViewModels;

public sealed class OnlineVariableViewModel : ObservableObject
{
    private OnlineVariableValueViewModel _variableValue;
    private OnlineVariableValueViewModel _preparedValue;
    private ObservableCollection<OnlineVariableViewModel> _children;
    private bool _canWriteValue;

    public OnlineVariableViewModel(Guid uniqueId, string name, OnlineVariableValueViewModel variableValue, string typeName, OnlineVariableValueViewModel preparedValue, bool canWriteValue, ObservableCollection<OnlineVariableViewModel> children)
    {
        UniqueId = uniqueId;
        Name = name;
        _variableValue = variableValue;
        TypeName = typeName;
        _preparedValue = preparedValue;
        // Rows always start collapsed.
        IsExpanded = false;
        CanWriteValue = canWriteValue;
        _children = children;
    }

    public string Name { get; }
    public Guid UniqueId { get; }
    public OnlineVariableValueViewModel VariableValue
    {
        get => _variableValue;
        set => SetProperty(ref _variableValue, value);
    }
    public string TypeName { get; }
    public OnlineVariableValueViewModel PreparedValue
    {
        get => _preparedValue;
        set => SetProperty(ref _preparedValue, value);
    }
    public ObservableCollection<OnlineVariableViewModel> Children
    {
        get => _children;
        set => SetProperty(ref _children, value);
    }
    /// <summary>
    /// Plain property with no change notice, so setting it in code does not update an already shown
    /// row.
    /// </summary>
    public bool IsExpanded { get; set; }
    public bool CanWriteValue
    {
        get => _canWriteValue;
        set => SetProperty(ref _canWriteValue, value);
    }

    /// <summary>
    /// Placeholder row with Guid.Empty, blank texts, no write access and no children, so it never
    /// shows an expander arrow.
    /// </summary>
    public static OnlineVariableViewModel AsEmpty()
    {
        return new OnlineVariableViewModel(Guid.Empty, string.Empty, new OnlineVariableValueViewModel(string.Empty), string.Empty, new OnlineVariableValueViewModel(string.Empty), false, []);
    }
}
