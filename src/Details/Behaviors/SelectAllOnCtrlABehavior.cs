/*
 * Selects every row of a hierarchical live-variable tree grid when Ctrl+A is pressed on it. The
 * handler replaces the row selection of the bound Source with the model index path of each row the
 * source currently exposes.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Models.TreeDataGrid;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Xaml.Interactivity;
using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Infrastructure.Details.Behaviors
{
    public class SelectAllOnCtrlABehavior : Behavior<TreeDataGrid>
    {
        public static readonly StyledProperty<HierarchicalTreeDataGridSource<OnlineVariableViewModel>>
            SourceProperty =
                AvaloniaProperty.Register<SelectAllOnCtrlABehavior,
                    HierarchicalTreeDataGridSource<OnlineVariableViewModel>>(
                    nameof(Source));

        /// <summary>
        /// Declared required, so the behavior must be created with a Source; OnKeyDown reads it
        /// without a null check.
        /// </summary>
        public required HierarchicalTreeDataGridSource<OnlineVariableViewModel> Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            if (AssociatedObject is not null)
            {
                AssociatedObject.KeyDown += OnKeyDown;
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();

            if (AssociatedObject is not null)
            {
                AssociatedObject.KeyDown -= OnKeyDown;
            }
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            // The pattern matches only when Control is the sole modifier, so Ctrl+Shift+A is
            // ignored.
            if (e is not { KeyModifiers: KeyModifiers.Control, Key: Key.A })
            {
                return;
            }

            if (Source.RowSelection is null)
            {
                return;
            }

            Source.RowSelection.Clear();

            foreach (var row in Source.Rows)
            {
                // Rows that do not implement IModelIndexableRow carry no model index path and are
                // skipped.
                if (row is IModelIndexableRow indexableRow)
                {
                    Source.RowSelection.Select(indexableRow.ModelIndexPath);
                }
            }

            // Marking the event handled stops the tree grid from processing the same key press as
            // well.
            e.Handled = true;
        }
    }
}
