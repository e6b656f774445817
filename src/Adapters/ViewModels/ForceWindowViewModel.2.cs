/*
 * Holds the bindable state of a window for forcing a variable's value: the entered text, an error
 * message, the forced flag and the variable's id. Each setter raises change notification through
 * SetProperty. OldValue keeps the value object the window was opened with.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

internal sealed class ForceWindowViewModel : ObservableObject
{
    public readonly OnlineVariableValueViewModel OldValue;

    private string _value;
    private string _error;
    private bool _isForced;
    
    public ForceWindowViewModel(string initialValue, bool isForced, Guid variableUId, OnlineVariableValueViewModel oldValue)
    {
        Value = initialValue;
        IsForced = isForced;
        VariableUId = variableUId;
        OldValue = oldValue;

        // Closing starts out allowed, and any later change to the flag notifies bindings.
        CanCloseWindow = true;
    }

    public Guid VariableUId { get; init; }

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public string Error
    {
        get => _error;
        set => SetProperty(ref _error, value);
    }

    public bool IsForced
    {
        get => _isForced;
        set => SetProperty(ref _isForced, value);
    }

    private bool _canCloseWindow;
    
    public bool CanCloseWindow
    {
        get => _canCloseWindow;
        set => SetProperty(ref _canCloseWindow, value);
    }
}
