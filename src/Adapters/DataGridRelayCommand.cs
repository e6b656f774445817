/*
 * Wraps an async relay command so that it reports itself as not executable while a TextBox in the
 * main window has keyboard focus. Every other member, including both events, is passed straight to
 * the wrapped command.
 */
using CommunityToolkit.Mvvm.Input;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace StEditor.Infrastructure.Adapters
{
    // Is necessary to prevent command triggers when user in editing mode

    internal class DataGridRelayCommand(IAsyncRelayCommand command) : IAsyncRelayCommand
    {
        public bool CanExecute(object? parameter)
        {
            return IsNotEditingControl() && command.CanExecute(parameter);
        }

        /// <summary>
        /// Execute forwards without calling IsNotEditingControl, so the focus check applies only
        /// through CanExecute.
        /// </summary>
        public void Execute(object? parameter)
        {
            command.Execute(parameter);
        }

        public event EventHandler? CanExecuteChanged
        {
            add => command.CanExecuteChanged += value;
            remove => command.CanExecuteChanged -= value;
        }

        public void NotifyCanExecuteChanged()
        {
            command.NotifyCanExecuteChanged();
        }

        public event PropertyChangedEventHandler? PropertyChanged
        {
            add => command.PropertyChanged += value;
            remove => command.PropertyChanged -= value;
        }

        public Task ExecuteAsync(object? parameter)
        {
            return command.ExecuteAsync(parameter);
        }

        public void Cancel()
        {
            command.Cancel();
        }

        public Task ExecutionTask => command.ExecutionTask;

        public bool CanBeCanceled => command.CanBeCanceled;

        public bool IsCancellationRequested => command.IsCancellationRequested;

        public bool IsRunning => command.IsRunning;

        private static bool IsNotEditingControl()
        {
            // With no current application, no classic desktop lifetime, no main window or no
            // focused element, the expression yields null. The is TextBox test is then false, and
            // the command counts as not editing.
            return !((Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                     ?.MainWindow?.FocusManager?.GetFocusedElement() is TextBox);
        }
    }
}
