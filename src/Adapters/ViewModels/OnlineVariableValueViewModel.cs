/*
 * Holds one displayed variable value as text with a forced flag; each setter raises a change
 * notice only when the new value differs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using StEditor.Infrastructure.Properties;

namespace StEditor.Infrastructure.Adapters.ViewModels;

public sealed class OnlineVariableValueViewModel : ObservableObject
{
    private string _value;
    private bool _isForced;

    public OnlineVariableValueViewModel(string value, bool isForced = false)
    {
        _value = value;
        _isForced = isForced;
    }

    public string Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    /// <summary>
    /// Lets the view mark a value that is forced rather than read normally.
    /// </summary>
    public bool IsForced
    {
        get => _isForced;
        set => SetProperty(ref _isForced, value);
    }
}
