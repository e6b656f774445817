/*
 * Draws a marker image beside the line where the debugger is paused and scrolls that line to the
 * middle of the view. Between OnLoaded and OnUnloaded it listens to the view model's CurrentLine
 * changes. Before a change it redraws the old line; after a change it redraws the new line and
 * scrolls to it. A scroll asked for before a TextView or a current line exists is recorded in
 * _needToScrollWhenLoaded, and OnLoaded performs it later.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Interactivity;
using static FunctionalProgramming.Prelude;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Rendering;
using Avalonia.Media.Imaging;
using StEditor.Infrastructure.Adapters.ViewModels;
using FunctionalProgramming;

namespace StEditor.Infrastructure.Adapters.Margins;

internal sealed class DebuggerLocationMargin : AbstractMargin
{
    /// <summary>
    /// Set when ScrollToLocation could not run yet; OnLoaded retries the scroll if a current line
    /// exists, then clears the flag.
    /// </summary>
    private bool _needToScrollWhenLoaded;
    private readonly DebuggerLocationViewModel _viewModel;

    public static readonly StyledProperty<IImage?> DebuggerLocationImageProperty =
        AvaloniaProperty.Register<BreakpointMargin, IImage?>(nameof(DebuggerLocationImage));

    public IImage? DebuggerLocationImage
    {
        get => GetValue(DebuggerLocationImageProperty);
        set => SetValue(DebuggerLocationImageProperty, value);
    }

    public DebuggerLocationMargin(DebuggerLocationViewModel viewModel)
    {
        _viewModel = viewModel;
    }

    internal void ScrollToLocation()
    {
        // Centres the current line by taking the line's visual top minus half the viewport's spare
        // height, then clamping that to the scrollable range. Example: a line top of 500, viewport
        // 300, line height 20 and document height 800 give 500 − 140 = 360, which lies inside
        // 0..500. Lines of zero or below are ignored, and a missing line or TextView defers the
        // scroll.
        _viewModel.CurrentLine
            .Where(_ => TextView is not null)
            .Match(
                line =>
                    Some()
                        .Where(_ => line > 0)
                        .Tap(_ =>
                            TextView!.MakeVisible(new Rect(0,
                                Math.Clamp(
                                        TextView!.GetVisualTopByDocumentLine(line) -
                                        (TextView!.Bounds.Height - TextView.DefaultLineHeight) / 2,
                                        0,
                                        Math.Max(0,
                                            TextView.DocumentHeight - TextView.Bounds.Height)),
                                    TextView.DefaultLineHeight,
                                    TextView.Bounds.Height)
                            )),
                () => { _needToScrollWhenLoaded = true; });
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        Some()
            .Tap(_ => base.OnLoaded(e))
            .Tap(_ =>
            {
                _viewModel.PropertyChanging += OnDebuggerLocationLineChanging;
            })
            .Tap(_ =>
            {
                _viewModel.PropertyChanged += OnDebuggerLocationLineChanged;
            })
            .Bind(_ => _viewModel.CurrentLine)
            .Where(_ => _needToScrollWhenLoaded)
            .Tap(_ =>
            {
                ScrollToLocation();
            })
            .Tap(_ =>
            {
                _needToScrollWhenLoaded = false;
            });

    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        Some()
            .Tap(_ => base.OnUnloaded(e))
            .Tap(_ =>
            {
                _viewModel.PropertyChanging -= OnDebuggerLocationLineChanging;
            })
            .Tap(_ =>
            {
                _viewModel.PropertyChanged -= OnDebuggerLocationLineChanged;
            });
    }

    /// <summary>
    /// Asks for a width of one line height and no height of its own, and for nothing while there is
    /// no TextView.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (TextView is null)
        {
            return new Size();
        }

        return new Size(TextView.DefaultLineHeight, 0);
    }

    public override void Render(DrawingContext context)
    {
        // Nothing is drawn until the visual lines are valid; the transparent fill paints the whole
        // margin even where no marker appears.
        Some(TextView)
            .Where(textView => textView.VisualLinesValid)
            .Tap(_ => context.DrawRectangle(Brushes.Transparent, null!, Bounds))
            .Tap(textView =>
            {
                textView.VisualLines.ForEach(visualLine =>
                {
                    // The marker is centred on the matching line, and VisualTop is moved into
                    // viewport space by subtracting VerticalOffset. Example: VisualTop 400, offset
                    // 360, line height 20 and a 16-pixel image give y = 40 + 10 − 8 = 42.
                    Some(_viewModel.CurrentLine)
                        .Where(lineNumber => visualLine.FirstDocumentLine.LineNumber == lineNumber)
                        .Map(_ => (x: Bounds.Width / 2 - DebuggerLocationImage!.Size.Width / 2,
                            y: (visualLine.VisualTop - TextView!.VerticalOffset) + visualLine.Height / 2 -
                               DebuggerLocationImage!.Size.Height / 2))
                        .Tap(tuple => context.DrawImage(DebuggerLocationImage!, new Rect(
                            new Point(tuple.x, tuple.y),
                            DebuggerLocationImage!.Size
                        )));
                });
            })
            .MatchAll(() => base.Render(context));
    }

    /// <summary>
    /// Runs before CurrentLine changes, so the line losing the marker is redrawn and its marker is
    /// erased.
    /// </summary>
    private void OnDebuggerLocationLineChanging(object? sender, System.ComponentModel.PropertyChangingEventArgs e)
    {
        RedrawDebuggerLocationLine(sender, e.PropertyName);
    }

    private void OnDebuggerLocationLineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        Some()
            .Tap(_ =>
            {
                RedrawDebuggerLocationLine(sender, e.PropertyName);
            })
            .Tap(_ =>
            {
                ScrollToLocation();
            });
    }

    /// <summary>
    /// Acts only on CurrentLine changes from a DebuggerLocationViewModel with a positive line, and
    /// redraws just that document line so Render repaints it.
    /// </summary>
    private void RedrawDebuggerLocationLine(object? sender, string? propertyName)
    {
        (sender as DebuggerLocationViewModel).AsOption()
            .Where(vm => propertyName == nameof(vm.CurrentLine))
            .Bind(vm => vm.CurrentLine)
            .Where(int.IsPositive)
            .Tap(lineNumber => TextView!.Redraw(TextView.Document.GetLineByNumber(lineNumber)));
    }
}
