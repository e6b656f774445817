/*
 * Tracks the line where the debugger is stopped; None means there is no current line.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FunctionalProgramming;

namespace StEditor.Infrastructure.Adapters.ViewModels;

/// <summary>
/// View model for <see cref="CodeEditorView"/> for managing debug location data.
/// </summary>
public sealed class DebuggerLocationViewModel : ObservableObject
{
    private Option<int> _currentLine;

    public Option<int> CurrentLine
    {
        get => _currentLine;
        // PropertyChanging is raised on every assignment, even of an equal value, while
        // SetProperty raises PropertyChanged only when the value changes.
        set => Prelude.Some()
                      .Tap(_ => OnPropertyChanging(nameof(CurrentLine)))
                      .Tap(_ => SetProperty(ref _currentLine,
                                            value,
                                            nameof(CurrentLine)));
    }

    public DebuggerLocationViewModel() =>
        _currentLine = Prelude.None;
}
