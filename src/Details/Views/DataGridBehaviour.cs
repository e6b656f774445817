/*
 * Sends the keyboard into a grid cell as soon as the cell enters edit mode: the cell's editing
 * control takes focus, and for an AutoCompleteBox its inner text box does, with its text selected
 * as the grid's own text columns do, so typed text replaces it and Enter and Escape reach the
 * editor instead of the grid. An Enter that the editor keeps for itself (an AutoCompleteBox takes
 * its suggestion with it) still commits the cell. The grid events are subscribed on attach and
 * removed on detach.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

namespace StEditor.Infrastructure.Details.Views
{
    internal sealed class DataGridBehaviour : Behavior<DataGrid>
    {
        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject is not null)
            {
                AssociatedObject.PreparingCellForEdit += OnPreparingCellForEdit;
                AssociatedObject.AddHandler(InputElement.KeyDownEvent, OnKeyDown, handledEventsToo: true);
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject is not null)
            {
                AssociatedObject.PreparingCellForEdit -= OnPreparingCellForEdit;
                AssociatedObject.RemoveHandler(InputElement.KeyDownEvent, OnKeyDown);
            }
        }

        private static void OnPreparingCellForEdit(object? sender, DataGridPreparingCellForEditEventArgs e)
        {
            // The editing control has no template parts yet, so focus waits until it is loaded.
            Dispatcher.UIThread.Post(() =>
            {
                var textBox = e.EditingElement.GetVisualDescendants().OfType<TextBox>().FirstOrDefault();
                textBox?.SelectAll();
                ((InputElement?)textBox ?? e.EditingElement).Focus();
            }, DispatcherPriority.Loaded);
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e is { Key: Key.Enter, Handled: true } && AssociatedObject is not null)
            {
                AssociatedObject.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            }
        }
    }
}
