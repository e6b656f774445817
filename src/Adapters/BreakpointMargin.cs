/*
 * Draws a column of breakpoint markers beside the editor text and toggles breakpoints on click.
 * Breakpoints are stored as document line numbers in the view model's Breakpoints set, which the
 * highlight transformer also reads. Pointer handlers remember the hovered line and request
 * redraws. Render walks the visible lines, drops breakpoints that can no longer be set and picks
 * an image for each line. A line accepts a breakpoint only when it has visible content and online
 * mode is on.
 */
using Avalonia;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Avalonia.Input;
using Avalonia.Media;
using StEditor.Infrastructure.Adapters.ViewModels;
using Avalonia.Interactivity;

namespace StEditor.Infrastructure.Adapters
{
    internal sealed class BreakpointMargin : AbstractMargin
    {
        private readonly TextEditorViewModel _viewModel;

        /// <summary>
        /// Styled image properties, set from styles or markup: one marks lines that could take a
        /// breakpoint, one marks lines that have one, and one marks the hovered line that could
        /// take one.
        /// </summary>
        public static readonly StyledProperty<IImage> CanInsertBreakpointImageProperty =
            AvaloniaProperty.Register<BreakpointMargin, IImage>(nameof(CanInsertBreakpointImage));

        public static readonly StyledProperty<IImage> BreakpointImageProperty =
                        AvaloniaProperty.Register<BreakpointMargin, IImage>(nameof(BreakpointImage));

        public static readonly StyledProperty<IImage> PreviewBreakpointImageProperty =
            AvaloniaProperty.Register<BreakpointMargin, IImage>(nameof(PreviewBreakpointImage));

        /// <summary>
        /// Document line under the pointer, or -1 for none; AvaloniaEdit numbers lines from 1, so
        /// -1 never matches a real line.
        /// </summary>
        private int _pointerOverLine = -1;

        public BreakpointMargin(TextEditorViewModel viewModel) => _viewModel = viewModel;

        public IImage CanInsertBreakpointImage
        {
            get => GetValue(CanInsertBreakpointImageProperty);
            set => SetValue(CanInsertBreakpointImageProperty, value);
        }

        public IImage BreakpointImage
        {
            get => GetValue(BreakpointImageProperty);
            set => SetValue(BreakpointImageProperty, value);
        }

        public IImage PreviewBreakpointImage
        {
            get => GetValue(PreviewBreakpointImageProperty);
            set => SetValue(PreviewBreakpointImageProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Width equals the editor's default line height and height is left at zero; until a
            // TextView is attached, the margin measures as zero.
            if (TextView is null) return default;

            return new Size(TextView.DefaultLineHeight, 0);
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            _pointerOverLine = GetLineNumberBy(e);
            TextView.Redraw(GetVisualLineBy(e));
            base.OnPointerMoved(e);
        }

        protected override void OnPointerExited(PointerEventArgs e)
        {
            _pointerOverLine = -1;
            TextView.Redraw(GetVisualLineBy(e));
            base.OnPointerExited(e);
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            _pointerOverLine = GetLineNumberBy(e);
            // A click below the last line gives -1 and is ignored without marking the event
            // handled.
            if (_pointerOverLine == -1) return;
            ToggleBreakpoint(_pointerOverLine);
            TextView.Redraw(GetVisualLineBy(e));
            e.Handled = true;
            base.OnPointerPressed(e);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
        {
            // Hiding the margin removes every breakpoint, and the full redraw clears the tint the
            // text transformer painted.
            if (e.Property == IsVisibleProperty && !IsVisible)
            {
                _viewModel.Breakpoints.Clear();
                TextView.Redraw();
            }
            base.OnPropertyChanged(e);
        }

        public override void Render(DrawingContext context)
        {
            context.DrawRectangle(Brushes.Transparent, null, Bounds);

            if (TextView?.VisualLinesValid != true) return;

            foreach (VisualLine visualLine in TextView.VisualLines)
            {
                int lineNumber = visualLine.FirstDocumentLine.LineNumber;

                // Painting removes a breakpoint when its line has become empty or online mode is
                // off; only visible lines are checked.
                if (HasBreakpoint(lineNumber) && !CanSetBreakpoint(lineNumber))
                    _viewModel.Breakpoints.Remove(lineNumber);

                IImage? image = GetBreakpointIndicatorBy(lineNumber);

                if (image is not null)
                {
                    DrawBreakpointIndicator(image, context, visualLine);
                }
            }
            base.Render(context);
        }

        /// <summary>
        /// A line with a breakpoint that can still be set gets BreakpointImage. A settable line
        /// without one gets PreviewBreakpointImage when hovered and CanInsertBreakpointImage
        /// otherwise. Any unsettable line gets null and nothing is drawn.
        /// </summary>
        private IImage? GetBreakpointIndicatorBy(int lineNumber)
        {
            if (HasBreakpoint(lineNumber))
            {
                if (CanSetBreakpoint(lineNumber))
                {
                    return BreakpointImage;
                }
            }
            else if (CanSetBreakpoint(lineNumber))
            {
                if (_pointerOverLine == lineNumber)
                {
                    return PreviewBreakpointImage;
                }
                else
                {
                    return CanInsertBreakpointImage;
                }
            }

            return null;
        }

        private void DrawBreakpointIndicator(IImage image, DrawingContext context, VisualLine visualLine)
        {
            // The image is centered in the margin's width and on the line's middle, moved into
            // viewport coordinates by subtracting the scroll offset and raised one pixel. Example:
            // VisualTop 40, VerticalOffset 20 and Height 16 give a center of 27, so a 10-high
            // image starts at 22.
            var (centerLeft, centerTop) =
            (
                Bounds.Width / 2 - image.Size.Width / 2,
                visualLine.VisualTop - TextView.VerticalOffset + visualLine.Height / 2 - 1
            );

            var destinationRect = new Rect(new Point(centerLeft, centerTop - image.Size.Height / 2),
                image.Size);

            context.DrawImage(image, destinationRect);
        }

        private int GetLineNumberBy(PointerEventArgs e) => GetVisualLineBy(e)?.FirstDocumentLine.LineNumber ?? -1;

        private void ToggleBreakpoint(int lineNumber)
        {
            // If Remove returns true, the breakpoint existed and is gone, even on an unsettable
            // line; otherwise one is added only if the line can take it.
            if (!_viewModel.Breakpoints.Remove(lineNumber) && CanSetBreakpoint(lineNumber))
                _viewModel.Breakpoints.Add(lineNumber);
        }

        private bool CanSetBreakpoint(int lineNumber)
            => TextView.GetVisualLine(lineNumber).VisualLength > 0
               && _viewModel.IsOnlineModeEnabled;

        private bool HasBreakpoint(int lineNumber) => _viewModel.Breakpoints.Contains(lineNumber);

        private VisualLine? GetVisualLineBy(PointerEventArgs eventArgs)
        {
            // Pointer Y relative to the text view plus the scroll offset gives a visual-top
            // position; below the last line no visual line is found and null results.
            double verticalOffset =
                eventArgs.GetPosition(TextView).Y + TextView.VerticalOffset;
            return TextView.GetVisualLineFromVisualTop(verticalOffset);
        }
    }
}
