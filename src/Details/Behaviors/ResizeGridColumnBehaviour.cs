/*
 * Keeps the last column of the nearest ancestor Grid as wide as its first column while the
 * associated control is visible. It sets that column back to Auto when the control is hidden or
 * leaves the visual tree. Visibility changes are tracked through PropertyChanged from attach until
 * detach.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;
using System.Linq;

namespace StEditor.Infrastructure.Details.Behaviors
{
    internal sealed class ResizeGridColumnBehaviour : Behavior<Control>
    {
        public static readonly StyledProperty<bool> ResizeOnLoadProperty =
            AvaloniaProperty.Register<ResizeGridColumnBehaviour, bool>(nameof(ResizeOnLoad));

        public bool ResizeOnLoad
        {
            get => GetValue(ResizeOnLoadProperty);
            set => SetValue(ResizeOnLoadProperty, value);
        }

        protected override void OnAttachedToVisualTree()
        {
            base.OnAttachedToVisualTree();

            if (AssociatedObject is null)
            {
                return;
            }

            // Subscribing happens before the grid lookup, so visibility is still tracked even when
            // no Grid ancestor is found at attach time.
            AssociatedObject.PropertyChanged += OnControlPropertyChanged;

            var grid = AssociatedObject.FindAncestorOfType<Grid>();
            if (grid is null)
            {
                return;
            }

            if (ResizeOnLoad)
            {
                // ResizeOnLoad decides only this first copy; later visibility changes resize the
                // column either way. First and Last throw on a grid with no column definitions,
                // and with a single column they are the same column.
                grid.ColumnDefinitions.Last().Width = grid.ColumnDefinitions.First().Width;
            }
        }

        protected override void OnDetachedFromVisualTree()
        {
            base.OnDetachedFromVisualTree();

            if (AssociatedObject is null)
            {
                return;
            }

            AssociatedObject.PropertyChanged -= OnControlPropertyChanged;

            var grid = AssociatedObject.FindAncestorOfType<Grid>();
            if (grid is null)
            {
                return;
            }

            grid.ColumnDefinitions.Last().Width = GridLength.Auto;
        }

        private void OnControlPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (AssociatedObject is null || e.Property != Visual.IsVisibleProperty)
            {
                return;
            }

            if (AssociatedObject.FindAncestorOfType<Grid>() is not {} grid || e.NewValue is not bool isVisible)
            {
                return;
            }

            // For example, a first column of 200 pixels makes the last one 200 while the control
            // is visible, and Auto, sized to its content, while it is hidden.
            grid.ColumnDefinitions.Last().Width =
                isVisible ? grid.ColumnDefinitions.First().Width : GridLength.Auto;
        }
    }
}
