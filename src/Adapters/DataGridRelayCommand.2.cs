/*
 * Wraps an async relay command and forwards every member to it. The exception is CanExecute, which
 * also returns false while a TextBox has focus in the main desktop window. Bindings that consult
 * CanExecute therefore treat the command as disabled while text is being typed.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace StEditor.Infrastructure.Adapters
{
    internal class DataGridRelayCommand : IAsyncRelayCommand
    {
        private readonly IAsyncRelayCommand _command;

        public DataGridRelayCommand(IAsyncRelayCommand command)
        {
            _command = command;
        }

        /// <summary>
        /// Execute and ExecuteAsync do not repeat the focus check, so callers that skip CanExecute
        /// still run the command.
        /// </summary>
        public bool CanExecute(object? parameter) => IsNotEditingControl() && _command.CanExecute(parameter);
        public void Execute(object? parameter) => _command.Execute(parameter);

        public event EventHandler? CanExecuteChanged
        {
            add => _command.CanExecuteChanged += value;
            remove => _command.CanExecuteChanged -= value;
        }

        public void NotifyCanExecuteChanged() => _command.NotifyCanExecuteChanged();

        public event PropertyChangedEventHandler? PropertyChanged
        {
            add => _command.PropertyChanged += value;
            remove => _command.PropertyChanged -= value;
        }

        public Task ExecuteAsync(object? parameter) => _command.ExecuteAsync(parameter);
        public void Cancel() => _command.Cancel();

        public Task ExecutionTask => _command.ExecutionTask;
        public bool CanBeCanceled => _command.CanBeCanceled;
        public bool IsCancellationRequested => _command.IsCancellationRequested;
        public bool IsRunning => _command.IsRunning;

        private static bool IsNotEditingControl()
        {
            // Without a classic desktop lifetime, a main window or a focus manager, the chain
            // yields null; null is not a TextBox, so the command stays enabled.
            var currentElement =
                (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                    ?.MainWindow?
                    .FocusManager?
                    .GetFocusedElement();
            return currentElement is not TextBox;
        }
    }
}
