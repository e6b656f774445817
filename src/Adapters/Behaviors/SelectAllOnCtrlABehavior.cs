/*
 * Makes Ctrl+A in a TreeDataGrid select every row of the bound hierarchical source. It subscribes
 * to KeyDown on attach and unsubscribes on detach. On the shortcut, it clears the current row
 * selection and then selects each row that exposes a model index path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Xaml.Interactivity;
using Avalonia.Controls.Models.TreeDataGrid;

using StEditor.Infrastructure.Adapters.ViewModels;

namespace StEditor.Infrastructure.Adapters.Behaviors;

public class SelectAllOnCtrlABehavior : Behavior<TreeDataGrid>
{
  public static readonly StyledProperty<HierarchicalTreeDataGridSource<OnlineVariableViewModel>> SourceProperty =
      AvaloniaProperty.Register<SelectAllOnCtrlABehavior, HierarchicalTreeDataGridSource<OnlineVariableViewModel>>(nameof(Source));

  public required HierarchicalTreeDataGridSource<OnlineVariableViewModel> Source
  {
    get => this.GetValue(SourceProperty);
    set => this.SetValue(SourceProperty, value);
  }

  protected override void OnAttached()
  {
    base.OnAttached();

    if (this.AssociatedObject is not null)
    {
      this.AssociatedObject.KeyDown += this.OnKeyDown;
    }
  }

  protected override void OnDetaching()
  {
    base.OnDetaching();
    if (this.AssociatedObject is not null)
    {
      this.AssociatedObject.KeyDown -= this.OnKeyDown;
    }
  }

  private void OnKeyDown(object? sender, KeyEventArgs e)
  {
    // KeyModifiers must equal Control exactly, so combinations such as Ctrl+Shift+A are ignored.
    if (e?.KeyModifiers != KeyModifiers.Control || e.Key != Key.A)
    {
      return;
    }

    if (this.Source.RowSelection is null)
    {
      return;
    }

    this.Source.RowSelection.Clear();
    // Rows that are not IModelIndexableRow are skipped. Marking the event handled afterwards stops
    // further processing of the key.
    foreach (IRow row in this.Source.Rows)
    {
      if (row is IModelIndexableRow indexableRow)
      {
        this.Source.RowSelection.Select(indexableRow.ModelIndexPath);
      }
    }

    e.Handled = true;
  }
}
