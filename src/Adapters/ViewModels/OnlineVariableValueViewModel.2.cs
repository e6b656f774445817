/*
 * Bindable pair of a variable's displayed value text and its forced flag, each raising change
 * notification when set.
 */
namespace StEditor.Infrastructure.Adapters.ViewModels;

using CommunityToolkit.Mvvm.ComponentModel;

public sealed class OnlineVariableValueViewModel : ObservableObject
{
    public OnlineVariableValueViewModel(string value, bool isForced = false)
    {
        _value = value;
        _isForced = isForced;
    }

    private string _value;
    private bool _isForced;

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    public bool IsForced
    {
        get => _isForced;
        set => SetProperty(ref _isForced, value);
    }
}
