/*
 * Gives a dialog window three behaviours: its first text box takes focus on opening, Escape closes
 * it, and losing activation closes it when CanClose is true. Window events are subscribed on
 * attach. They are removed on detach, or just before this behavior closes the window itself.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using FunctionalProgramming;
using System.Linq;
using Avalonia.VisualTree;
using System;

namespace StEditor.Infrastructure.Details.Behaviors
{
    internal sealed class ForceWindowBehavior : Behavior<Window>
    {
        /// <summary>
        /// CanClose defaults to false, so deactivation closes the window only after it has been set
        /// to true.
        /// </summary>
        public static readonly StyledProperty<bool> CanCloseProperty =
            AvaloniaProperty.Register<ForceWindowBehavior, bool>(nameof(CanClose));

        public bool CanClose
        {
            get => GetValue(CanCloseProperty);
            set => SetValue(CanCloseProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject is null)
            {
                return;
            }

            AssociatedObject.Opened += OnWindowOpened;
            AssociatedObject.KeyDown += OnKeyDown;
            AssociatedObject.Deactivated += OnDeactivate;
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject is null)
            {
                return;
            }

            AssociatedObject.Opened -= OnWindowOpened;
            AssociatedObject.KeyDown -= OnKeyDown;
            AssociatedObject.Deactivated -= OnDeactivate;
        }

        private void OnWindowOpened(object? sender, EventArgs args)
        {
            if (AssociatedObject is not Window associatedWindow)
            {
                return;
            }

            // Takes the first TextBox in visual-tree traversal order; when the window has none,
            // the option is empty and nothing gets focus.
            var textBoxAsOption = associatedWindow.GetVisualDescendants()
                                                  .OfType<TextBox>()
                                                  .FirstOrDefault()
                                                  .AsOption();
            textBoxAsOption.Tap(textBox =>
                               {
                                   textBox.Focus();
                                   // Selecting all the text lets the first keystroke replace the
                                   // preset value.
                                   textBox.SelectAll();
                               });
        }

        private void OnKeyDown(object? sender, KeyEventArgs args)
        {
            // Closes only on Escape; other keys are left unhandled and pass on.
            Prelude.Some(Unit.Default)
                   .Where(_ => args.Key == Key.Escape)
                   .Tap(_ => Close());
        }

        private void OnDeactivate(object? sender, EventArgs args)
        {
            Prelude.Some(Unit.Default)
                   .Where(_ => CanClose)
                   .Tap(_ => Close());
        }

        private void Close()
        {
            if (AssociatedObject is null)
            {
                return;
            }

            // The handlers are removed before Close so that none of them runs again for a window
            // this behavior has already closed.
            AssociatedObject.Opened -= OnWindowOpened;
            AssociatedObject.KeyDown -= OnKeyDown;
            AssociatedObject.Deactivated -= OnDeactivate;

            AssociatedObject.Close();
        }
    }
}
