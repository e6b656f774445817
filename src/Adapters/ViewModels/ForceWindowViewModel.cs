/*
 * Holds the state of the dialog for forcing a variable's value: the edited text, an error to show,
 * whether the variable is forced and whether the dialog may close. Every property except OldValue
 * and VariableUId raises change notifications through SetProperty.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace StEditor.Infrastructure.Adapters.ViewModels;

/// <summary>A viewmodel for <see cref="ForceWindowView"/>.</summary>
internal sealed class ForceWindowViewModel : ObservableObject
{
    /// <summary> An old value. It won't be updated. </summary>
    public readonly OnlineVariableValueViewModel OldValue;

    private string? _value;
    private string? _error;
    private bool _isForced;
    /// <summary>
    /// Backing field for CanCloseWindow, whose property is declared below the constructor.
    /// </summary>
    private bool _canCloseWindow;

    /// <summary> Gets or Initializes the variable uid. </summary>
    public Guid VariableUId { get; init; }

    /// <summary> Gets or sets the value. </summary>
    public string? Value
    {
        get => _value;
        set => SetProperty(ref _value, value);
    }

    /// <summary> Gets or sets the error. </summary>
    public string? Error
    {
        get => _error;
        set => SetProperty(ref _error, value);
    }

    /// <summary> Gets or sets a value indicating whether is forced. </summary>
    public bool IsForced
    {
        get => _isForced;
        set => SetProperty(ref _isForced, value);
    }

    /// <summary>Initializes a new instance of <see cref="ForceWindowViewModel"/>.</summary>
    /// <param name="initialValue">An initial value.</param>
    /// <param name="isForced">Indicates if the variable is forced.</param>
    /// <param name="variableUId">The variable unique identifier.</param>
    /// <param name="oldValue">The old value. Won't be updated.</param>
    public ForceWindowViewModel(string initialValue,
                                bool isForced,
                                Guid variableUId,
                                OnlineVariableValueViewModel oldValue)
    {
        // Assigned through the properties, so notifications are raised here too, before any view
        // is bound.
        Value = initialValue;
        IsForced = isForced;
        VariableUId = variableUId;
        // Kept as given; no notification is ever raised for it.
        OldValue = oldValue;
        // The dialog starts closable; nothing else in this class writes CanCloseWindow.
        CanCloseWindow = true;
    }

    /// <summary> Gets or sets if it can close the window. </summary>
    public bool CanCloseWindow
    {
        get => _canCloseWindow;
        set => SetProperty(ref _canCloseWindow, value);
    }
}
