/*
 * Keeps the last column of the nearest ancestor Grid as wide as its first column while the
 * attached control is visible. It resets that column to Auto when the control is hidden or leaves
 * the visual tree. The control's PropertyChanged is watched from visual-tree attachment until
 * detachment, reacting only to IsVisible. ResizeOnLoad decides whether the width is also copied at
 * attachment.
 */
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

namespace StEditor.Infrastructure.Adapters.Behaviors;

internal sealed class ResizeGridColumnBehaviour : Behavior<Control>
{
  public static readonly StyledProperty<bool> ResizeOnLoadProperty = AvaloniaProperty.Register<ResizeGridColumnBehaviour, bool>(nameof(ResizeOnLoad));

  public bool ResizeOnLoad
  {
    get => this.GetValue(ResizeOnLoadProperty);
    set => this.SetValue(ResizeOnLoadProperty, value);
  }

  protected override void OnAttachedToVisualTree()
  {
    base.OnAttachedToVisualTree();

    if (this.AssociatedObject is null)
    {
      return;
    }

    // The subscription is made before the grid lookup, so it stays in place even when no ancestor
    // Grid exists.
    this.AssociatedObject.PropertyChanged += this.OnControlPropertyChanged;

    Grid? grid = this.AssociatedObject.FindAncestorOfType<Grid>();
    if (grid is null)
    {
      return;
    }

    if (this.ResizeOnLoad)
    {
      grid.ColumnDefinitions.Last().Width = grid.ColumnDefinitions.First().Width;
    }
  }

  protected override void OnDetachedFromVisualTree()
  {
    base.OnDetachedFromVisualTree();

    if (this.AssociatedObject is null)
    {
      return;
    }

    this.AssociatedObject.PropertyChanged -= this.OnControlPropertyChanged;

    Grid? grid = this.AssociatedObject.FindAncestorOfType<Grid>();
    if (grid is null)
    {
      return;
    }

    grid.ColumnDefinitions.Last().Width = GridLength.Auto;
  }

  private void OnControlPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
  {
    if (this.AssociatedObject is null || e.Property != Visual.IsVisibleProperty)
    {
      return;
    }

    if (this.AssociatedObject.FindAncestorOfType<Grid>() is not Grid grid || e.NewValue is not bool isVisible)
    {
      return;
    }

    // Example: with a first column of 200 pixels, showing the control sets the last column to 200
    // and hiding it sets it to Auto. With a single column, both calls refer to the same
    // definition.
    grid.ColumnDefinitions.Last().Width = isVisible ? grid.ColumnDefinitions.First().Width : GridLength.Auto;
  }
}
