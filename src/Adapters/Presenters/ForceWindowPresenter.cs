// Presenter of the force window: holds the window's
// view model, hands a prepared or write-now value back to the OnlineVariablesPresenter and lets it close the view.
using CommunityToolkit.Mvvm.Input;
using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Infrastructure.Adapters.Presenters;

internal sealed class ForceWindowPresenter
{
    /// <param name="submit">Gets the view model and whether the value is written now (true) or only prepared (false).</param>
    public ForceWindowPresenter(ForceWindowViewModel viewModel, Func<ForceWindowViewModel, bool, Task> submit)
    {
        ViewModel = viewModel;
        PrepareCommand = new AsyncRelayCommand(() => Submit(submit, false));
        WriteCommand = new AsyncRelayCommand(() => Submit(submit, true));
    }

    public ForceWindowViewModel ViewModel { get; }

    public CloseViewRequest CloseViewCommand { get; } = new();

    public IAsyncRelayCommand PrepareCommand { get; }

    public IAsyncRelayCommand WriteCommand { get; }

    /// <summary>True from a submit until the device's answer (error or confirmation) arrives.</summary>
    public bool IsWaiting => !ViewModel.CanCloseWindow;

    /// <summary>Shows the device's error and lets the window close on deactivation again.</summary>
    public void ShowError(string message)
    {
        ViewModel.Error = message;
        ViewModel.CanCloseWindow = true;
    }

    public void Close() => CloseViewCommand.Execute();

    /// <summary>The window stays open (no close on deactivation) until the device answers.</summary>
    private Task Submit(Func<ForceWindowViewModel, bool, Task> submit, bool isWriteImmediately)
    {
        ViewModel.Error = null;
        ViewModel.CanCloseWindow = false;
        return submit(ViewModel, isWriteImmediately);
    }
}
