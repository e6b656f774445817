/*
 * Represents one node in the online variable tree. Name, id and type name are fixed at
 * construction. The current value and the prepared value are separate value objects that can be
 * replaced as a whole. Children hold nested nodes, and expansion and write permission are bindable
 * flags. Changing a value object's contents notifies through that object, while replacing the
 * object notifies through this node.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

public sealed class OnlineVariableViewModel : ObservableObject
{
    public OnlineVariableViewModel(
        Guid uniqueId,
        string name,
        OnlineVariableValueViewModel variableValue,
        string typeName,
        OnlineVariableValueViewModel preparedValue,
        bool canWriteValue,
        ObservableCollection<OnlineVariableViewModel> children)
    {
        UniqueId = uniqueId;
        Name = name;
        _variableValue = variableValue;
        TypeName = typeName;
        _preparedValue = preparedValue;
        IsExpanded = false;
        CanWriteValue = canWriteValue;
        // The collection is stored by reference, so items the caller adds to it appear as children
        // here.
        _children = children;
    }

    private OnlineVariableValueViewModel _variableValue;
    private OnlineVariableValueViewModel _preparedValue;
    private ObservableCollection<OnlineVariableViewModel> _children;
    private bool _isExpanded;
    private bool _canWriteValue;

    /// <summary>
    /// Each call builds a new placeholder with Guid.Empty, empty strings, no children and writing
    /// disabled.
    /// </summary>
    public static OnlineVariableViewModel AsEmpty() => new(Guid.Empty, string.Empty, new OnlineVariableValueViewModel(string.Empty), string.Empty,
        new OnlineVariableValueViewModel(string.Empty), false, new ObservableCollection<OnlineVariableViewModel>());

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


    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }


    public bool CanWriteValue
    {
        get => _canWriteValue;
        set => SetProperty(ref _canWriteValue, value);
    }
}
